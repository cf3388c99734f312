/*
 * Managed view of an 8-byte native SGX token. Copying and destroying go through BcaEngine, because
 * managed code holds only the token's single pointer-sized field.
 */
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using log4net;
using std;



namespace Intel.Pabe.Factor
{
    [NativeCppClass]
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct SgxToken
    {
        [SpecialName]
        public static unsafe void CopyFromNative(SgxToken* target, SgxToken* source)
        {
            BcaEngine.CopySgxToken(target, source);
        }

        [SpecialName]
        public static unsafe void DestroyNative(SgxToken* token)
        {
            BcaEngine.DestroySgxToken(token);
        }

        private long _mptr;
    }

}
