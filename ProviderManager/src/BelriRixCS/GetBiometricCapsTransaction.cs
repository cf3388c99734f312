/*
 * Answers a capabilities request with the DeviceCapsData built by the Mediator's handler,
 * serialized as JSON.
 */
using System.Net;
using log4net;
using Newtonsoft.Json;

namespace ProviderManager.BelriRixCS
{
    class GetBiometricCapsTransaction : BelriRixHttpTransaction
    {
        public GetBiometricCapsTransaction()
        {
            m_Log = LogManager.GetLogger(typeof(GetBiometricCapsTransaction));
        }

        public override void ProcessBelriRixHttpRequest(Intel.Ita.HttpRequest<string> request)
        {
            m_Log.Info("Received GetBiometricCaps Request");
            DeviceCapsData data = Mediator.GetInstance().NotifyGetDeviceInfoRequest();
            // Null comes only from the Mediator when no handler is subscribed to its device-info
            // event.
            if (data == null)
            {
                SendErrorResponse(HttpStatusCode.InternalServerError, "Device capabilities unavailable");
                return;
            }
            SendJsonResponse(JsonConvert.SerializeObject(data));
        }
    }
}
