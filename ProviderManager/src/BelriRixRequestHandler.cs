/*
 * Serves the Mediator's events using the engine's transaction authorisation. OnRequestMatch starts
 * a transaction and records it as the pending session. The engine's result or error callback
 * stores the outcome in m_Assertions and pulses m_Lock, where OnGetAssertion waits. m_Lock guards
 * both m_PendingSession and m_Assertions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using BCAXInterface;
using Biometrics;
using log4net;
using ProviderManager.BelriRixCS;

namespace ProviderManager
{
    /// <summary>
    /// Handles the Mediator's events: starts the secure match of a challenge with the enclave blob
    /// of the requesting web URL, hands out its assertion, cancels it, and reports the device's
    /// capabilities. One match is pending at a time.
    /// </summary>
    internal class BelriRixRequestHandler
    {
        /// <summary>
        /// Upper bound for OnGetAssertion's wait: 30 * 1000 ms, that is 30 seconds.
        /// </summary>
        private const int ASSERTION_WAIT = 30 * 1000;

        // The engine's error for a token that is not its own: the enclave blobs need provisioning again.
        private const uint ERROR_INVALID_DATA = 13;

        private readonly ILog m_Log = LogManager.GetLogger(typeof(BelriRixRequestHandler));
        private readonly BelririxAppletProvisioner m_AppletProvisioner;
        private readonly BelririxBcaProvisioner m_EnclaveProvisioner;
        private readonly FactorManager m_FactorManager = new FactorManager();
        private readonly TransAuthProvider m_TransAuth;
        private readonly BiometricDataHandler m_OnBiometricData;
        private readonly object m_Lock = new object();
        /// <summary>
        /// Outcome per session id; a null value records a failed match, so waiters stop waiting.
        /// </summary>
        private readonly Dictionary<uint, byte[]> m_Assertions = new Dictionary<uint, byte[]>();
        /// <summary>
        /// The one transaction started and not yet finished; while it is set, OnRequestMatch
        /// answers Conflict.
        /// </summary>
        private uint? m_PendingSession;

        public BelriRixRequestHandler(BelririxAppletProvisioner appletProvisioner, BelririxBcaProvisioner enclaveProvisioner)
        {
            m_AppletProvisioner = appletProvisioner;
            m_EnclaveProvisioner = enclaveProvisioner;
            m_OnBiometricData = OnBiometricData;
            m_TransAuth = m_FactorManager.GetTransAuthProvider();
            m_TransAuth.OnAuthResult += result => m_OnBiometricData(result.session, result.signatureData, false);
            m_TransAuth.OnAuthResultError += OnAuthResultError;

            Mediator mediator = Mediator.GetInstance();
            mediator.OnRequestMatchRequest += OnRequestMatch;
            mediator.OnGetAssertionRequest += OnGetAssertion;
            mediator.OnCancelRequest += OnCancel;
            mediator.OnGetDeviceInfoRequest += OnGetDeviceInfo;
        }

        private void OnAuthResultError(PabeWrapperException ex)
        {
            m_Log.Warn("Secure match failed: " + ex.Message);
            uint? session;
            lock (m_Lock)
            {
                // The error callback carries no session id, so the error is attributed to
                // whichever session is pending.
                session = m_PendingSession;
            }
            if (session != null)
            {
                m_OnBiometricData(session.Value, null, ex.GetError() == ERROR_INVALID_DATA);
            }
        }

        private void OnBiometricData(uint sessionId, byte[] assertionData, bool isTokenException)
        {
            lock (m_Lock)
            {
                m_Assertions[sessionId] = assertionData;
                if (m_PendingSession == sessionId)
                {
                    // Clearing only on a match keeps a late result for another session from
                    // freeing a newer pending slot.
                    m_PendingSession = null;
                }
                Monitor.PulseAll(m_Lock);
            }
            // Only a token the engine refused (error 13) starts reprovisioning, and this happens
            // outside m_Lock.
            if (isTokenException)
            {
                m_EnclaveProvisioner.StartSgxReProvisioningAsync();
            }
        }

        private RequestStatusCode OnRequestMatch(RequestMatchData data, out string sessionId)
        {
            sessionId = null;
            // The check and the start run under one lock. The engine reports from another task, so
            // OnBiometricData waits here until m_PendingSession is set.
            lock (m_Lock)
            {
                if (m_PendingSession != null)
                {
                    return RequestStatusCode.Conflict;
                }

                using (WinBioBridge bio = new WinBioBridge())
                {
                    // Example: a FINGERPRINT request on a device with only an enrolled FACE unit,
                    // or with an unenrolled fingerprint unit, gets InvalidFactorType.
                    if (!bio.GetBiometricUnits().Any(unit => unit.getFactorType() == data.factorType && unit.isEnrolled()))
                    {
                        m_Log.Warn("No enrolled unit for factor " + data.factorType);
                        return RequestStatusCode.InvalidFactorType;
                    }
                }

                if (!m_EnclaveProvisioner.LoadSgxProviderBlobFromWebUrl(data.WebUrl))
                {
                    return RequestStatusCode.InvalidWebOrigin;
                }

                // The challenge is signed as its UTF-8 bytes; the engine returns the session id at
                // once and reports the outcome later.
                uint session = m_TransAuth.AuthorizeTransaction(m_EnclaveProvisioner.SgxBlob.Token, Encoding.UTF8.GetBytes(data.Challenge));
                m_PendingSession = session;
                sessionId = session.ToString();
                return RequestStatusCode.Success;
            }
        }

        // Waits (bounded) for the session's assertion; null when it failed, was cancelled or is unknown.
        private byte[] OnGetAssertion(uint sessionId)
        {
            DateTime until = DateTime.Now.AddMilliseconds(ASSERTION_WAIT);
            lock (m_Lock)
            {
                // A loop, because PulseAll also wakes waiters of other sessions.
                while (!m_Assertions.ContainsKey(sessionId))
                {
                    TimeSpan left = until - DateTime.Now;
                    // Returns null at once when the session is not pending (unknown or already
                    // collected) or when the 30 seconds run out; Monitor.Wait returns false on
                    // timeout.
                    if (m_PendingSession != sessionId || left <= TimeSpan.Zero || !Monitor.Wait(m_Lock, left))
                    {
                        return null;
                    }
                }
                byte[] assertion = m_Assertions[sessionId];
                // Removal hands each assertion out once, so a second request for the same session
                // gets null.
                m_Assertions.Remove(sessionId);
                return assertion;
            }
        }

        private void OnCancel(uint sessionId)
        {
            m_TransAuth.CancelTransaction(sessionId);
        }

        private DeviceCapsData OnGetDeviceInfo()
        {
            DeviceCapsData data = new DeviceCapsData();
            using (WinBioBridge bio = new WinBioBridge())
            {
                foreach (CBiometricUnit unit in bio.GetBiometricUnits())
                {
                    data.BiometricUnits.Add(new BiometricUnitCaps { factorType = unit.getFactorType(), isSecure = unit.isSecure(), isEnrolled = unit.isEnrolled(), isEnabled = unit.isEnabled() });
                }
            }
            // Without applet BlobData, both fields stay null.
            data.DeviceInfo = m_AppletProvisioner.BlobData?.DeviceInfo;
            data.SecurityInfo = m_AppletProvisioner.BlobData?.SecurityInfo;
            return data;
        }
    }
}
