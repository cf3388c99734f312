/*
 * Answers an assertion request: reads the session id (400 when missing or invalid), asks the
 * Mediator's handler for that session's assertion and returns the bytes base64-encoded in
 * AssertionData.
 */
using System;
using System.Net;
using log4net;
using Newtonsoft.Json;

namespace ProviderManager.BelriRixCS
{
    /// <summary>
    /// Answers the session URI that RequestMatchTransaction hands out with the session's assertion.
    /// </summary>
    class GetAssertionTransaction : BelriRixHttpTransaction
    {
        public GetAssertionTransaction()
        {
            m_Log = LogManager.GetLogger(typeof(GetAssertionTransaction));
        }

        public override void ProcessBelriRixHttpRequest(Intel.Ita.HttpRequest<string> request)
        {
            m_Log.Info("Received GetAssertion Request");
            uint sessionId;
            if (!TryGetSessionId(request, out sessionId))
            {
                SendErrorResponse(HttpStatusCode.BadRequest, "Missing or invalid session");
                return;
            }

            // This call can block, because the handler waits up to 30 seconds for a pending match,
            // and each assertion is handed out only once.
            byte[] assertion = Mediator.GetInstance().NotifyGetAssertionRequest(sessionId);
            // Null covers a failed, unknown or already collected session, and the case where no
            // handler is subscribed.
            if (assertion == null)
            {
                m_Log.Warn("No assertion for session " + sessionId);
                SendErrorResponse(HttpStatusCode.NotFound, "No assertion for this session");
                return;
            }
            SendJsonResponse(JsonConvert.SerializeObject(new AssertionData { assertion = Convert.ToBase64String(assertion) }));
        }
    }
}
