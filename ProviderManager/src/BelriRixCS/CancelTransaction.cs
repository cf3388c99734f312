/*
 * Handles a cancel request: a missing or invalid session id gets 400, otherwise the Mediator
 * passes the id on to cancel its match.
 */
using System.Net;
using log4net;
using Newtonsoft.Json;

namespace ProviderManager.BelriRixCS
{
    class CancelTransaction : BelriRixHttpTransaction
    {
        public CancelTransaction()
        {
            m_Log = LogManager.GetLogger(typeof(CancelTransaction));
        }

        public override void ProcessBelriRixHttpRequest(Intel.Ita.HttpRequest<string> request)
        {
            m_Log.Info("Received Cancel Request");
            uint sessionId;
            if (!TryGetSessionId(request, out sessionId))
            {
                SendErrorResponse(HttpStatusCode.BadRequest, "Missing or invalid session");
                return;
            }

            Mediator.GetInstance().NotifyCancelRequest(sessionId);
            // The id is echoed back whether or not a transaction with it still existed.
            SendJsonResponse(JsonConvert.SerializeObject(new { cancelled = sessionId }));
        }
    }
}
