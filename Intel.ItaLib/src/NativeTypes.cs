/// <summary>
/// Declares value types that reserve a set number of bytes for native data that the managed code
/// never looks inside. Each takes its size from the StructLayout Size argument and holds one
/// private field that nothing reads, which sets its alignment. NativeCppClass marks each as a
/// native C++ type. Where the shown code uses them, it does so only through pointers, as with
/// CpObject and CsObject in the wrapper's native calls and callbacks.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size=35)]
[System.Runtime.CompilerServices.UnsafeValueType]
[System.Runtime.CompilerServices.NativeCppClass]
internal struct OpaqueBlock35
{
  private long _data;
}

/// <summary>
/// Same declared size as OpaqueBlock36B, but with a long field and the UnsafeValueType mark; the
/// two are distinct types and cannot be used in place of each other.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size=36)]
[System.Runtime.CompilerServices.UnsafeValueType]
[System.Runtime.CompilerServices.NativeCppClass]
internal struct OpaqueBlock36A
{
  private long _data;
}

/// <summary>
/// The declared Size of 37 exceeds the 8-byte field, and the remaining bytes pad the block out to
/// its full native size.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size=37)]
[System.Runtime.CompilerServices.UnsafeValueType]
[System.Runtime.CompilerServices.NativeCppClass]
internal struct OpaqueBlock37
{
  private long _data;
}

/// <summary>
/// UnsafeValueType marks the struct as containing an unmanaged buffer that might overflow.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size=38)]
[System.Runtime.CompilerServices.UnsafeValueType]
[System.Runtime.CompilerServices.NativeCppClass]
internal struct OpaqueBlock38
{
  private long _data;
}

[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size=39)]
[System.Runtime.CompilerServices.UnsafeValueType]
[System.Runtime.CompilerServices.NativeCppClass]
internal struct OpaqueBlock39
{
  private long _data;
}

[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size=40)]
[System.Runtime.CompilerServices.UnsafeValueType]
[System.Runtime.CompilerServices.NativeCppClass]
internal struct OpaqueBlock40
{
  private long _data;
}

[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size=41)]
[System.Runtime.CompilerServices.UnsafeValueType]
[System.Runtime.CompilerServices.NativeCppClass]
internal struct OpaqueBlock41
{
  private long _data;
}

/// <summary>
/// The attribute order differs from its neighbours but has no effect, because the attributes
/// themselves are the same.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size=42)]
[System.Runtime.CompilerServices.NativeCppClass]
[System.Runtime.CompilerServices.UnsafeValueType]
internal struct OpaqueBlock42
{
  private long _data;
}

[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size=43)]
[System.Runtime.CompilerServices.UnsafeValueType]
[System.Runtime.CompilerServices.NativeCppClass]
internal struct OpaqueBlock43
{
  private long _data;
}

/// <summary>
/// This is the first of three 44-byte types. 44A has a long field and UnsafeValueType, while 44B
/// and 44C have an int field, and none of them can stand for another.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size=44)]
[System.Runtime.CompilerServices.NativeCppClass]
[System.Runtime.CompilerServices.UnsafeValueType]
internal struct OpaqueBlock44A
{
  private long _data;
}

[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size=47)]
[System.Runtime.CompilerServices.NativeCppClass]
[System.Runtime.CompilerServices.UnsafeValueType]
internal struct OpaqueBlock47
{
  private long _data;
}

[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size=49)]
[System.Runtime.CompilerServices.NativeCppClass]
[System.Runtime.CompilerServices.UnsafeValueType]
internal struct OpaqueBlock49
{
  private long _data;
}

[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size=50)]
[System.Runtime.CompilerServices.UnsafeValueType]
[System.Runtime.CompilerServices.NativeCppClass]
internal struct OpaqueBlock50
{
  private long _data;
}

[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size=51)]
[System.Runtime.CompilerServices.NativeCppClass]
[System.Runtime.CompilerServices.UnsafeValueType]
internal struct OpaqueBlock51
{
  private long _data;
}

[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size=52)]
[System.Runtime.CompilerServices.NativeCppClass]
[System.Runtime.CompilerServices.UnsafeValueType]
internal struct OpaqueBlock52A
{
  private long _data;
}

/// <summary>
/// The int field gives this block 4-byte alignment, unlike the 8 bytes of the long-field blocks
/// above.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size=20)]
[System.Runtime.CompilerServices.NativeCppClass]
internal struct OpaqueBlock20A
{
  private int _data;
}

[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size=44)]
[System.Runtime.CompilerServices.NativeCppClass]
internal struct OpaqueBlock44B
{
  private int _data;
}

/// <summary>
/// Identical in layout to OpaqueBlock20A, yet a separate type.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size=20)]
[System.Runtime.CompilerServices.NativeCppClass]
internal struct OpaqueBlock20B
{
  private int _data;
}

[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size=28)]
[System.Runtime.CompilerServices.NativeCppClass]
internal struct OpaqueBlock28
{
  private int _data;
}

[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size=36)]
[System.Runtime.CompilerServices.NativeCppClass]
internal struct OpaqueBlock36B
{
  private int _data;
}

[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size=44)]
[System.Runtime.CompilerServices.NativeCppClass]
internal struct OpaqueBlock44C
{
  private int _data;
}

[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size=52)]
[System.Runtime.CompilerServices.NativeCppClass]
internal struct OpaqueBlock52B
{
  private int _data;
}

/// <summary>
/// At 12 bytes, this is the smallest of the numbered blocks, with room for three ints behind its
/// one declared field.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size=12)]
[System.Runtime.CompilerServices.NativeCppClass]
internal struct OpaqueBlock12
{
  private int _data;
}

/// <summary>
/// CsLibWrapper keeps a pointer to one of these from the native Initialize call and passes it to
/// each outbound call; the managed side never reads its 96 bytes.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size=96)]
[System.Runtime.CompilerServices.NativeCppClass]
internal struct CpObject
{
  private long _data;
}

/// <summary>
/// Public, unlike the others, because the public callback delegates in CsLibWrapper take CsObject
/// pointers, and C# requires parameter types to be at least as accessible as the delegate.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size=64)]
[System.Runtime.CompilerServices.NativeCppClass]
public struct CsObject
{
  private long _data;
}

/// <summary>
/// The nested EHParameters type does not add to the 64 bytes, because a nested type is not a field.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size=64)]
[System.Runtime.CompilerServices.NativeCppClass]
internal struct EHExceptionRecord
{
  private long _data;

  /// <summary>
  /// CLSCompliant(false) marks this public nested type as falling outside the Common Language
  /// Specification.
  /// </summary>
  [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size=32)]
  [System.Runtime.CompilerServices.NativeCppClass]
  [System.CLSCompliant(false)]
  public struct EHParameters
  {
    private long _data;
  }
}

/// <summary>
/// This and the next two types are 4-byte blocks holding a single int each.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size=4)]
[System.Runtime.CompilerServices.NativeCppClass]
internal struct DeviceContextHandle
{
  private int _data;
}

[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size=4)]
[System.Runtime.CompilerServices.NativeCppClass]
internal struct HINSTANCE__
{
  private int _data;
}

[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size=4)]
[System.Runtime.CompilerServices.NativeCppClass]
internal struct WindowHandle
{
  private int _data;
}

/// <summary>
/// ICLRRuntimeHost, ICorRuntimeHost and IUnknown are each 8 bytes with one long field, so the field
/// fills the whole block.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size=8)]
[System.Runtime.CompilerServices.NativeCppClass]
internal struct ICLRRuntimeHost
{
  private long _data;
}

[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size=8)]
[System.Runtime.CompilerServices.NativeCppClass]
internal struct ICorRuntimeHost
{
  private long _data;
}

[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size=8)]
[System.Runtime.CompilerServices.NativeCppClass]
internal struct IUnknown
{
  private long _data;
}

/// <summary>
/// _Collvec and _Ctypevec reserve 16 and 32 bytes, with a long field for 8-byte alignment.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size=16)]
[System.Runtime.CompilerServices.NativeCppClass]
internal struct _Collvec
{
  private long _data;
}

[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size=32)]
[System.Runtime.CompilerServices.NativeCppClass]
internal struct _Ctypevec
{
  private long _data;
}

/// <summary>
/// _Cvtvec pairs a 44-byte size with an int field and UnsafeValueType, a combination no other
/// 44-byte block here has.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size=44)]
[System.Runtime.CompilerServices.NativeCppClass]
[System.Runtime.CompilerServices.UnsafeValueType]
internal struct _Cvtvec
{
  private int _data;
}

/// <summary>
/// _EVENT_DATA_DESCRIPTOR and _EVENT_DESCRIPTOR share size, field and attributes but remain
/// separate types.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size=16)]
[System.Runtime.CompilerServices.NativeCppClass]
[System.Runtime.CompilerServices.UnsafeValueType]
internal struct _EVENT_DATA_DESCRIPTOR
{
  private long _data;
}

[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size=16)]
[System.Runtime.CompilerServices.UnsafeValueType]
[System.Runtime.CompilerServices.NativeCppClass]
internal struct _EVENT_DESCRIPTOR
{
  private long _data;
}

[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size=16)]
[System.Runtime.CompilerServices.NativeCppClass]
internal struct _EXCEPTION_POINTERS
{
  private long _data;
}

/// <summary>
/// Sixteen bytes like its neighbours, but the int field gives it 4-byte alignment.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size=16)]
[System.Runtime.CompilerServices.UnsafeValueType]
[System.Runtime.CompilerServices.NativeCppClass]
internal struct _GUID
{
  private int _data;
}

/// <summary>
/// Eight bytes are declared over a 4-byte int field, so half the block is padding.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size=8)]
[System.Runtime.CompilerServices.NativeCppClass]
internal struct _Mbstatet
{
  private int _data;
}
