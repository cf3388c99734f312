/*
 * Registers and unregisters a group of HTTP endpoints, all under one authentication path, with the
 * m_Ita object from the base class. RegisterEndpoints registers the auth endpoint first, then four
 * transaction endpoints bound to it, each with a factory for its transaction type, and marks the
 * connection Connected. UnregisterEndpoints removes them and marks it Disconnected. Both hold
 * m_ConnectionLock, so registration and removal never interleave. A failed registration is
 * reported to the caller as retryable or fatal.
 */
using System;
using log4net;
using Intel.Ita;
using CommonLib.CS;


namespace ProviderManager.BelriRixCS
{
    class BelriRixServicer : CapabilityServicerBase
    {
        public static readonly String CANCEL_EP = "belririxment/cancel";

        public static readonly String GETASSERTION_EP = "belririxment/getassertion";

        public static readonly String GETBIOMETRICCAPS_EP = "belririxment/getbiometriccaps";

        public static readonly String REQUESTMATCH_EP = "belririxment/requestmatch";

        private static readonly String AUTHENTICATION_PATH = "auth/belririxment";

        public BelriRixServicer()
        {
            m_Log = LogManager.GetLogger(typeof(BelriRixServicer));
        }

        /// <summary>
        /// Returns success at once when the state is already Connected, so repeated calls don't
        /// register twice.
        /// </summary>
        protected override RegisterStatus RegisterEndpoints()
        {
            lock (m_ConnectionLock)
            {
                if (m_ConnectionState == ConnectionState.Connected)
                {
                    m_Log.Debug("Secure Payment Endpoints Already registered");
                    return RegisterStatus.RegisterSuccess;
                }

                m_Log.Debug("Registering Secure Payment Endpoints");
                try
                {
                    // The auth endpoint is registered before the four endpoints that name
                    // AUTHENTICATION_PATH as their authentication path.
                    m_Ita.RegisterAuthEndpoint(AUTHENTICATION_PATH, new AuthTransactionFactory<AuthenticationTransaction>());
                    m_Ita.RegisterEndpoint(GETBIOMETRICCAPS_EP, AUTHENTICATION_PATH, new HttpTransactionFactory<GetBiometricCapsTransaction>());
                    m_Ita.RegisterEndpoint(REQUESTMATCH_EP, AUTHENTICATION_PATH, new HttpTransactionFactory<RequestMatchTransaction>());
                    m_Ita.RegisterEndpoint(GETASSERTION_EP, AUTHENTICATION_PATH, new HttpTransactionFactory<GetAssertionTransaction>());
                    m_Ita.RegisterEndpoint(CANCEL_EP, AUTHENTICATION_PATH, new HttpTransactionFactory<CancelTransaction>());
                    // This line runs only after all five registrations succeed. Any exception
                    // skips it, so the state stays as it was.
                    m_ConnectionState = ConnectionState.Connected;

                    m_Log.Info("Secure Payment endpoint registration is complete");
                    return RegisterStatus.RegisterSuccess;
                }
                catch (EndpointRegistrationFailedException e)
                {
                    m_Log.Error("Endpoint Registration Failed", e);
                    return RegisterStatus.RegisterErrorRetry;
                }

                catch (EndpointAlreadyRegistered e)
                {
                    m_Log.Error("Endpoint Already Registered", e);
                    // Left over from an attempt that stopped part way: removed, so that the retry
                    // registers every endpoint.
                    UnregisterEndpoints();
                    return RegisterStatus.RegisterErrorRetry;
                }

                catch (EndpointRegistrationUnavailableException e)
                {
                    m_Log.Fatal("Endpoint Registration Failure, No endpoints can be created", e);
                    return RegisterStatus.RegisterErrorFatal;
                }
                catch (Exception e)
                {
                    m_Log.Error("Failure Registering Endpoints ", e);
                    // Any exception not caught above is treated as fatal, the same as an
                    // unavailable registration service.
                    return RegisterStatus.RegisterErrorFatal;
                }
            }
        }

        override protected void UnregisterEndpoints()
        {
            m_Log.Debug("Unregister Secure Payment Endpoints");

            // This method is also called from RegisterEndpoints while that lock is held. C# locks
            // are reentrant on the same thread, so taking it again here doesn't deadlock.
            lock (m_ConnectionLock)
            {
                // The four transaction endpoints are removed before the auth endpoint they
                // reference, the reverse of registration order.
                m_Ita.UnregisterEndpoint(GETBIOMETRICCAPS_EP);
                m_Ita.UnregisterEndpoint(GETASSERTION_EP);
                m_Ita.UnregisterEndpoint(REQUESTMATCH_EP);
                m_Ita.UnregisterEndpoint(CANCEL_EP);
                m_Ita.UnregisterAuthEndpoint(AUTHENTICATION_PATH);
                m_ConnectionState = ConnectionState.Disconnected;
            }
        }
    }
}
