/*
 * Base for servicers of an ITA connection. Derived classes supply RegisterEndpoints and
 * UnregisterEndpoints, and this class calls them as the connection comes and goes. Start must run
 * before Stop, which uses m_Ita.
 */
using System;
using System.Threading;
using Intel.Ita;
using log4net;

namespace CommonLib.CS
{
    /// <summary>
    /// Result of RegisterEndpoints; only RegisterErrorRetry schedules another attempt.
    /// </summary>
    enum RegisterStatus
    {
        RegisterSuccess,
        RegisterErrorRetry,
        RegisterErrorFatal
    }

    /// <summary>
    /// Registers a servicer's endpoints whenever the ITA connection is up, also when it was up
    /// before the servicer started, retries a registration that may succeed later, and marks the
    /// servicer disconnected when the connection drops.
    /// </summary>
    abstract class CapabilityServicerBase
    {
        private const int REGISTER_RETRY_DELAY = 5000;

        protected enum ConnectionState { Disconnected, Connected }

        protected ItaService m_Ita;
        protected ILog m_Log = LogManager.GetLogger(typeof(CapabilityServicerBase));
        protected readonly object m_ConnectionLock = new object();
        /// <summary>
        /// Shared with derived classes under m_ConnectionLock; this class itself only sets it to
        /// Disconnected.
        /// </summary>
        protected ConnectionState m_ConnectionState = ConnectionState.Disconnected;
        private Timer m_RetryTimer;

        protected abstract RegisterStatus RegisterEndpoints();

        protected abstract void UnregisterEndpoints();

        public void Start(ItaService ita)
        {
            m_Ita = ita;
            // Because it subscribes before reading ConnectionState, a connection made in between
            // still triggers Register.
            m_Ita.OnConnectionStateChange += OnConnectionStateChange;
            if (m_Ita.ConnectionState == Intel.Ita.ConnectionState.Connected)
            {
                Register();
            }
        }

        public void Stop()
        {
            m_Ita.OnConnectionStateChange -= OnConnectionStateChange;
            m_RetryTimer?.Dispose();
            UnregisterEndpoints();
        }

        private void OnConnectionStateChange(Intel.Ita.ConnectionState state)
        {
            if (state == Intel.Ita.ConnectionState.Connected)
            {
                Register();
                return;
            }
            lock (m_ConnectionLock)
            {
                m_ConnectionState = ConnectionState.Disconnected;
            }
        }

        private void Register()
        {
            if (RegisterEndpoints() == RegisterStatus.RegisterErrorRetry)
            {
                m_Log.WarnFormat("Endpoint registration will be retried in {0} ms", REGISTER_RETRY_DELAY);
                m_RetryTimer?.Dispose();
                // A one-shot timer (period Timeout.Infinite). A retry that fails again replaces
                // it, so attempts repeat every 5 seconds until success or a fatal error.
                m_RetryTimer = new Timer(state => Register(), null, REGISTER_RETRY_DELAY, Timeout.Infinite);
            }
        }
    }
}
