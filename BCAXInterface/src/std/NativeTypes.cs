using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace std
{
    /// <summary>
    /// A 24-byte opaque native object; a plain struct copy would skip the native copy logic.
    /// </summary>
    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 24)]
    internal struct NativeObject
    {
        private long _mptr;

        [SpecialName]
        public static unsafe void CopyFromNative(NativeObject* A_0, NativeObject* A_1)
        {
            BcaEngine.CopyNativeObject(A_0, A_1);
        }

        [SpecialName]
        public static unsafe void DestroyNative(NativeObject* A_0)
        {
            BcaEngine.DestroyNativeObject(A_0);
        }
    }
}

/// <summary>
/// Only the byte size is mirrored, so fields must not be read directly from managed code.
/// </summary>
[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 32)]
public struct PabeException
{
    private long _mptr;

    [SpecialName]
    public static unsafe void CopyFromNative(PabeException* A_0, PabeException* A_1)
    {
        BcaEngine.CopyPabeException(A_0, A_1);
    }
}
