/*
 * Wraps the native transaction-authorisation provider and routes authorisation results back to
 * managed events. The constructor allocates a native AuthResultListener bound to this object, and
 * AuthorizeTransaction hands that listener to BcaEngine. The internal SendAuthResult and
 * SendAuthResultError raise OnAuthResult and OnAuthResultError. Disposal destroys the native
 * provider, then the listener, then the provider handle, and each step still runs if an earlier
 * one throws.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using Intel.Pabe.Factor;

internal unsafe partial class TransAuthProviderHandle : IDisposable
{
    /// <summary>
    /// op_MemberSelection reads the first pointer-sized word of this shared pointer as the native
    /// TransAuthProvider*.
    /// </summary>
    private std.NativeTransAuthProviderPtr* m_sharedptr;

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

    [SpecialName]
    public Intel.Pabe.Factor.TransAuthProvider* op_MemberSelection()
    {
        return *(Intel.Pabe.Factor.TransAuthProvider**)m_sharedptr;
    }
}

/// <summary>
/// Owns a native AuthResultListener allocated in TransAuthProvider's constructor. Disposing or
/// finalizing destroys the listener through BcaEngine and frees its block with the same size used
/// for the allocation.
/// </summary>
internal unsafe class AuthResultListenerHandle : IDisposable
{
    private BCAXInterface.AuthResultListener* m_ptr;

    private void DestroyHandle()
    {
        BCAXInterface.AuthResultListener* listener = m_ptr;
        // The null check, together with clearing m_ptr afterwards, makes a second Dispose, or a
        // finalize after a Dispose, do nothing.
        if (listener != null)
        {
            BcaEngine.DestroyAuthResultListener((AuthResultListenerBase*)listener);
            BcaEngine.delete((void*)listener, 8UL);
        }
        m_ptr = null;
    }

    /// <summary>
    /// Takes the same steps as DestroyHandle, because releasing the listener needs no managed
    /// objects.
    /// </summary>
    private void FinalizeHandle()
    {
        BCAXInterface.AuthResultListener* listener = m_ptr;
        if (listener != null)
        {
            BcaEngine.DestroyAuthResultListener((AuthResultListenerBase*)listener);
            BcaEngine.delete((void*)listener, 8UL);
        }
        m_ptr = null;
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

    /// <summary>
    /// Takes ownership of the pointer, which is freed when this handle is disposed.
    /// </summary>
    public AuthResultListenerHandle(BCAXInterface.AuthResultListener* ptr)
    {
        m_ptr = ptr;
    }

    /// <summary>
    /// Returns the pointer without handing over ownership. After disposal it returns null.
    /// </summary>
    public BCAXInterface.AuthResultListener* Get()
    {
        return m_ptr;
    }
}

namespace BCAXInterface
{
    public partial class TransAuthProvider : IFactorProvider, IDisposable
    {
        public delegate void AuthResultEvent(AuthResult result);

        public delegate void EventError(PabeWrapperException Ex);

        private readonly TransAuthProviderHandle m_tranprovider;

        /// <summary>
        /// Kept for the provider's whole lifetime, so the native listener given to
        /// AuthorizeTransaction stays alive until Dispose.
        /// </summary>
        private readonly AuthResultListenerHandle m_authResultListener;
        private bool m_Disposed;

        internal unsafe TransAuthProvider(TransAuthProviderHandle provider)
        {
            m_tranprovider = provider;
            // Raw allocation of the listener's size, after which Construct sets the listener up in
            // place, bound to this provider. The handle takes ownership only once Construct
            // returns.
            AuthResultListener* listener = (AuthResultListener*)BcaEngine.@new(8UL);
            AuthResultListener.Construct(listener, this);
            m_authResultListener = new AuthResultListenerHandle(listener);
        }

        internal override unsafe std.NativeFactorProvider* GetNativeInstance(std.NativeFactorProvider* p0)
        {
            return (std.NativeFactorProvider*)m_tranprovider.op_MemberSelection();
        }

        /// <summary>
        /// Starts the authorisation of a challenge with a sealed SGX token and returns the engine's
        /// session id. The result, or the error, arrives later through OnAuthResult or
        /// OnAuthResultError.
        /// </summary>
        public unsafe UInt32 AuthorizeTransaction(byte[] token, byte[] challenge)
        {
            // The same listener is passed for every call, so results of all transactions on this
            // provider come back through the same pair of events.
            return BcaEngine.AuthorizeTransaction(m_tranprovider.op_MemberSelection(), token, challenge, (AuthResultListenerBase*)m_authResultListener.Get());
        }

        public unsafe void CancelTransaction(UInt32 session)
        {
            BcaEngine.CancelTransaction(m_tranprovider.op_MemberSelection(), session);
        }

        private unsafe void DestroyProvider()
        {
            // m_Disposed makes the native destroy run at most once, even if Dispose is called
            // again.
            if (!m_Disposed)
            {
                m_Disposed = true;
                BcaEngine.DestroyProvider(m_tranprovider.op_MemberSelection());
            }
        }

        /// <summary>
        /// Internal entry points that raise the public events from outside this class.
        /// </summary>
        internal void SendAuthResult(AuthResult result)
        {
            raise_OnAuthResult(result);
        }

        internal void SendAuthResultError(PabeWrapperException Ex)
        {
            raise_OnAuthResultError(Ex);
        }

        // specify event and event handler for capturing and sending of authresult.
        public event AuthResultEvent OnAuthResult;

        [SpecialName]
        public void raise_OnAuthResult(AuthResult result)
        {
            // Copying the delegate first means a handler removed on another thread between the
            // check and the call can't turn into a call on null.
            AuthResultEvent handler = OnAuthResult;
            if (handler != null)
                handler(result);
        }

        // specify event and event handler for capturing and sending of authresult exception.
        public event EventError OnAuthResultError;

        [SpecialName]
        public void raise_OnAuthResultError(PabeWrapperException Ex)
        {
            EventError handler = OnAuthResultError;
            if (handler != null)
                handler(Ex);
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                // DestroyProvider runs first, while the handle still yields a valid pointer. The
                // nested finally blocks then release the listener and the provider handle even if
                // an earlier step throws.
                try
                {
                    DestroyProvider();
                }
                finally
                {
                    try
                    {
                        m_authResultListener.Dispose();
                    }
                    finally
                    {
                        m_tranprovider.Dispose();
                    }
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
