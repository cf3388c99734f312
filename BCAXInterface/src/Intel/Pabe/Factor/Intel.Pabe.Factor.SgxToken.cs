using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using log4net;
using std;



namespace Intel.Pabe.Factor
{
    /// <summary>
    /// Opaque 8-byte mirror of a native token; copying and destruction must go through the native
    /// helpers.
    /// </summary>
    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct SgxToken
    {
        [SpecialName]
        public static unsafe void CopyFromNative(SgxToken* A_0, SgxToken* A_1)
        {
            BcaEngine.CopySgxToken(A_0, A_1);
        }

        [SpecialName]
        public static unsafe void DestroyNative(SgxToken* A_0)
        {
            BcaEngine.DestroySgxToken(A_0);
        }

        private long _mptr;
    }

}
