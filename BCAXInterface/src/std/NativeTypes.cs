/*
 * Opaque native value types as seen from managed code. NativeObject and PabeException each keep
 * one pointer-sized field within their declared sizes. They hand copying to BcaEngine, and for
 * NativeObject destruction as well.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace std
{
    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 24)]
    internal struct NativeObject
    {
        private long _mptr;

        [SpecialName]
        public static unsafe void CopyFromNative(NativeObject* target, NativeObject* source)
        {
            BcaEngine.CopyNativeObject(target, source);
        }

        [SpecialName]
        public static unsafe void DestroyNative(NativeObject* native)
        {
            BcaEngine.DestroyNativeObject(native);
        }
    }
}

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 32)]
public struct PabeException
{
    /// <summary>
    /// Unlike NativeObject, this struct has only a copy helper and no destroy helper.
    /// </summary>
    private long _mptr;

    [SpecialName]
    public static unsafe void CopyFromNative(PabeException* target, PabeException* source)
    {
        BcaEngine.CopyPabeException(target, source);
    }
}
