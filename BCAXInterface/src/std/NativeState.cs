/*
 * Opaque 64-byte native state block. Its release is handed to BcaEngine as a NativeBlock, and
 * managed code holds only its pointer-sized field.
 */
using std;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace std
{
    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 64)]
    [UnsafeValueType]
    internal struct NativeState
    {
        [SpecialName]
        public static unsafe void ReleaseNative(NativeState* state)
        {
            BcaEngine.ReleaseNativeBlock((NativeBlock*)state);
        }

        private long _mptr;
    }

}
