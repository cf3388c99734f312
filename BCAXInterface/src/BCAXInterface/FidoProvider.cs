/*
 * Pairs a managed FidoProvider with a FidoProviderHandle that owns the native provider's shared
 * pointer. Disposal destroys the native provider first and then releases the handle, even if the
 * destroy step throws, so the handle outlives the DestroyProvider call.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using Intel.Pabe.Factor;

internal unsafe partial class FidoProviderHandle : IDisposable
{
    /// <summary>
    /// op_MemberSelection reads the first pointer-sized word of this shared pointer as the native
    /// FidoProvider*.
    /// </summary>
    private std.NativeFidoProviderPtr* m_sharedptr;

    [SpecialName]
    public Intel.Pabe.Factor.FidoProvider* op_MemberSelection()
    {
        return *(Intel.Pabe.Factor.FidoProvider**)m_sharedptr;
    }

    [HandleProcessCorruptedStateExceptions]
    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
    {
        if (disposing)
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
}

namespace BCAXInterface
{
    public partial class FidoProvider  : IFactorProvider, IDisposable
    {
        private readonly FidoProviderHandle m_FidoProvider;
        private bool m_Disposed;

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                // The finally block makes sure the handle is released even when DestroyProvider
                // throws, and it runs after DestroyProvider, which still reaches the native object
                // through the handle.
                try
                {
                    DestroyProvider();
                }
                finally
                {
                    m_FidoProvider.Dispose();
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

}
