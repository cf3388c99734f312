/*
 * Wraps a native factor manager for managed callers. The constructor asks BcaEngine for a native
 * manager and keeps it in a FactorManagerHandle. The getters read the raw pointer through that
 * handle and pass it back to BcaEngine to create SGX and transaction-authorisation providers, each
 * wrapped in its own handle and managed class. Disposing a FactorManager disposes only its own
 * handle, so the providers it handed out are disposed separately. Logging goes through one log4net
 * logger, created on first use and shared by all instances.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using log4net;

internal unsafe partial class FactorManagerHandle : IDisposable
{
    /// <summary>
    /// The native shared pointer; op_MemberSelection reads its first pointer-sized word as the
    /// FactorManager*.
    /// </summary>
    private std.NativeFactorManagerPtr* m_sharedptr;

    [SpecialName]
    public Intel.Pabe.Factor.FactorManager* op_MemberSelection()
    {
        return *(Intel.Pabe.Factor.FactorManager**)m_sharedptr;
    }

    [HandleProcessCorruptedStateExceptions]
    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
    {
        // Explicit Dispose tears down through DestroyHandle, while the finalizer path, with
        // disposing false, uses FinalizeHandle instead.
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
        // The handle has just been released, so finalization is suppressed to keep it from being
        // released a second time.
        GC.SuppressFinalize(this);
    }
}

namespace BCAXInterface
{
    public class FactorManager : IDisposable
    {
        private readonly FactorManagerHandle m_manager;

        private static log4net.ILog mLog = null;

        public unsafe FactorManager()
        {
            m_manager = new FactorManagerHandle(BcaEngine.CreateFactorManager());
        }

        public unsafe SgxProvider GetDefaultSgxProvider()
        {
            LogEvent("Creating the default SGX provider", System.Diagnostics.EventLogEntryType.Information);
            return new SgxProvider(new SgxProviderHandle(BcaEngine.GetDefaultSgxProvider(m_manager.op_MemberSelection())));
        }

        public unsafe TransAuthProvider GetTransAuthProvider()
        {
            return new TransAuthProvider(new TransAuthProviderHandle(BcaEngine.GetTransAuthProvider(m_manager.op_MemberSelection())));
        }

        private void UpdateCertificate()
        {
        }

        /// <summary>
        /// Error maps to Error and Warning to Warn, and every other type, Information included,
        /// goes to Debug. The message from GetDefaultSgxProvider therefore appears only at Debug
        /// level.
        /// </summary>
        private void LogEvent(String logMessage, System.Diagnostics.EventLogEntryType eventType)
        {
            if (mLog == null)
            {
                mLog = log4net.LogManager.GetLogger("FactorManager");
            }

            if (eventType == System.Diagnostics.EventLogEntryType.Error)
                mLog.Error(logMessage);
            else if (eventType == System.Diagnostics.EventLogEntryType.Warning)
                mLog.Warn(logMessage);
            else
            
                mLog.Debug(logMessage);
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                // With disposing false nothing is released here, and the handle is left to its own
                // finalization.
                m_manager.Dispose();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

    }
}
