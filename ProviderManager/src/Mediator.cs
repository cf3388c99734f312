/*
 * Process-wide singleton between the HTTP transactions and the request handler. Each Notify method
 * raises its event and returns the handler's result, with a fallback when nothing is subscribed.
 */
using System;
using Intel.Ita;
using ProviderManager.BelriRixCS;

namespace ProviderManager
{
    /// <summary>
    /// Hands the requests of the secure payment endpoints to the handler of its events, and
    /// connects the endpoints with ITA.
    /// </summary>
    internal class Mediator : IMediator, INotifier
    {
        /// <summary>
        /// Created during type initialisation; GetInstance always returns this one instance.
        /// </summary>
        private static readonly Mediator s_Instance = new Mediator();

        private ItaService m_Ita;
        private BelriRixServicer m_Servicer;

        public static Mediator GetInstance()
        {
            return s_Instance;
        }

        public event RequestMatchEventHandler OnRequestMatchRequest;

        public event GetAssertionEventHandler OnGetAssertionRequest;

        public event CancelRequestEventHandler OnCancelRequest;

        public event GetDeviceInfoRequestEventHandler OnGetDeviceInfoRequest;

        public void ConnectWithITA()
        {
            // Each call creates a fresh ItaService and servicer and drops the references to the
            // previous ones.
            m_Ita = new ItaService();
            m_Servicer = new BelriRixServicer();
            m_Servicer.Start(m_Ita);
        }

        public void DisconnectITA()
        {
            m_Servicer?.Stop();
        }

        public RequestStatusCode NotifyRequestMatchRequest(RequestMatchData requestData, out String sessionId)
        {
            sessionId = null;
            RequestMatchEventHandler handler = OnRequestMatchRequest;
            // With no subscriber, the result is UnknownError and sessionId stays null. The event
            // is copied first, so an unsubscribe cannot null it between the check and the call.
            return handler != null ? handler(requestData, out sessionId) : RequestStatusCode.UnknownError;
        }

        public void NotifyCancelRequest(uint sessionId)
        {
            OnCancelRequest?.Invoke(sessionId);
        }

        public byte[] NotifyGetAssertionRequest(uint session)
        {
            // Null when nothing is subscribed; with several subscribers, only the last one's
            // result comes back.
            return OnGetAssertionRequest?.Invoke(session);
        }

        public DeviceCapsData NotifyGetDeviceInfoRequest()
        {
            return OnGetDeviceInfoRequest?.Invoke();
        }
    }
}
