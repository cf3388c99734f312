/*
 * Ties native shared pointers and the engine's listener to managed lifetimes. Each of the three
 * handle classes owns one shared-pointer block and passes it to BcaEngine.ReleaseShared, which
 * frees the owned object and then the block. The finalizer reaches the same release through
 * Dispose(false). AuthResultListener lives in native memory and reaches its managed
 * TransAuthProvider through a GCHandle, so engine callbacks turn into managed events.
 */
using System;
using System.Runtime.InteropServices;

// The parts of the native handles that own their shared pointers: each releases its pointer once,
// on Dispose or, failing that, when it is finalized.
internal unsafe partial class FactorManagerHandle
{
    public FactorManagerHandle(std.NativeFactorManagerPtr* sharedptr)
    {
        // The handle takes ownership: this object releases the block, so the caller must not
        // release it too.
        m_sharedptr = sharedptr;
    }

    ~FactorManagerHandle()
    {
        Dispose(false);
    }

    private void DestroyHandle()
    {
        if (m_sharedptr != null)
            BcaEngine.ReleaseShared(m_sharedptr);
        // Clearing the pointer means a second DestroyHandle, from Dispose and then the finalizer,
        // does nothing instead of freeing the block twice.
        m_sharedptr = null;
    }

    private void FinalizeHandle()
    {
        DestroyHandle();
    }
}

internal unsafe partial class SgxProviderHandle
{
    public SgxProviderHandle(std.NativeSgxProviderPtr* sharedptr)
    {
        m_sharedptr = sharedptr;
    }

    ~SgxProviderHandle()
    {
        Dispose(false);
    }

    private void DestroyHandle()
    {
        if (m_sharedptr != null)
            BcaEngine.ReleaseShared(m_sharedptr);
        m_sharedptr = null;
    }

    private void FinalizeHandle()
    {
        DestroyHandle();
    }
}

internal unsafe partial class TransAuthProviderHandle
{
    public TransAuthProviderHandle(std.NativeTransAuthProviderPtr* sharedptr)
    {
        m_sharedptr = sharedptr;
    }

    ~TransAuthProviderHandle()
    {
        Dispose(false);
    }

    private void DestroyHandle()
    {
        if (m_sharedptr != null)
            BcaEngine.ReleaseShared(m_sharedptr);
        m_sharedptr = null;
    }

    private void FinalizeHandle()
    {
        DestroyHandle();
    }
}

namespace BCAXInterface
{
    /// <summary>
    /// The 8-byte native listener that the engine reports to: it holds a handle to its
    /// TransAuthProvider and hands results to SendAuthResult and errors to SendAuthResultError.
    /// </summary>
    internal unsafe struct AuthResultListener
    {
        private IntPtr m_provider;

        internal static void Construct(AuthResultListener* self, TransAuthProvider provider)
        {
            // A normal GCHandle keeps the provider reachable while only native memory refers to
            // it, until Destroy frees the handle.
            self->m_provider = GCHandle.ToIntPtr(GCHandle.Alloc(provider));
        }

        internal static void Destroy(AuthResultListener* self)
        {
            if (self->m_provider != IntPtr.Zero)
                GCHandle.FromIntPtr(self->m_provider).Free();
            // Zeroing makes a repeated Destroy skip the Free and makes Provider return null, so
            // later callbacks are dropped.
            self->m_provider = IntPtr.Zero;
        }

        private static TransAuthProvider Provider(AuthResultListener* self)
        {
            return self->m_provider == IntPtr.Zero ? null : (TransAuthProvider)GCHandle.FromIntPtr(self->m_provider).Target;
        }

        internal static void OnAuthResult(AuthResultListener* self, AuthResult result)
        {
            Provider(self)?.SendAuthResult(result);
        }

        internal static void OnAuthResultError(AuthResultListener* self, UInt32 error, string message)
        {
            Provider(self)?.SendAuthResultError(new PabeWrapperException(error, message));
        }
    }
}
