using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using Intel.Pabe.Factor;

internal unsafe partial class SgxProviderHandle : IDisposable
{
    /// <summary>
    /// Points at a native shared-pointer slot; the provider address is read from its first word.
    /// </summary>
    private std.NativeSgxProviderPtr* m_sharedptr;

    [HandleProcessCorruptedStateExceptions]
    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool A_0)
    {
        // True means an explicit Dispose call; false means the finalizer path.
        if (A_0)
        {
            DestroyHandle();
        }
        else
        {
            FinalizeHandle();
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    [SpecialName]
    public Intel.Pabe.Factor.SgxProvider* op_MemberSelection()
    {
        // Reads the raw provider pointer out of the shared pointer without changing its ownership.
        return *(Intel.Pabe.Factor.SgxProvider**)m_sharedptr;
    }
}

namespace BCAXInterface
{
    public partial class SgxProvider : IFactorProvider, IDisposable
    {
        private readonly SgxProviderHandle m_provider;

        // this is populated after sgx session has been provisioned.
        internal SgxPersistentStateBlob m_token;

        public List<SgxPersistentStateBlob> BlobList;

        public void Placeholder()
        {
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool A_0)
        {
            if (A_0)
            {
                // Only an explicit Dispose releases the native handle; the finalizer path does
                // nothing here.
                m_provider.Dispose();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

    }
}
