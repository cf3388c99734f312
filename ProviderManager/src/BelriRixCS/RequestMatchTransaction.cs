/*
 * Handles a request-match call. The JSON body is parsed into RequestMatchData and checked, and the
 * request is refused if the shared transaction task is still running. The Mediator call then runs
 * on a background task. Validation errors get their answer at once, on the calling thread. For an
 * accepted request, the answer (a session URI or an error) is sent later from the background task.
 * The session URI is the assertion endpoint followed by "?" and the session id, the form that
 * TryGetSessionId reads back.
 */
using System;
using System.Net;
using log4net;
using Newtonsoft.Json;
using System.Threading.Tasks;
using Intel.Ita;
using ProviderManager.BelriRixCS;
using Biometrics;

namespace ProviderManager.BelriRixCS
{
    class RequestMatchTransaction : BelriRixHttpTransaction
    {
        public override void ProcessBelriRixHttpRequest(Intel.Ita.HttpRequest<string> request)
        {
            m_Log.Info("Received RequestMatch Request");

            try
            {
                //extract data from Request
                RequestMatchData data = JsonConvert.DeserializeObject<RequestMatchData>(request.Content);
                // If the body is empty or the JSON literal null, data is null, and this access
                // throws; the general catch below then answers 400.
                if (string.IsNullOrEmpty(data.WebUrl))
                {
                    m_Log.Error("AssertionRequest: webUrl is missing");
                    SendErrorResponse(HttpStatusCode.BadRequest, "Missing webUrl");
                    return;
                }
                else if (string.IsNullOrEmpty(data.Challenge))
                {
                    m_Log.Error("AssertionRequest: Request Challenge is missing");
                    SendErrorResponse(HttpStatusCode.BadRequest, "Missing Challenge");
                    return;
                }
                else if (data.factorType == BioFactorTypes.FT_NOT_SET)
                {
                    m_Log.Error("AssertionRequest: factorType is missing or Invalid");
                    SendErrorResponse(HttpStatusCode.BadRequest, "factorType is Missing or Invalid");
                    return;
                }
                else if (m_TransactionTask != null && !m_TransactionTask.IsCompleted)
                {
                    m_Log.Error("Conflict: Transaction Task Not Completed!");
                    SendErrorResponse(HttpStatusCode.Conflict, "Transaction pending");
                    return;
                }

                // The flag is set before the task starts. ProcessRequestMatchRequest catches every
                // exception, so the lambda always reaches the line that clears it.
                m_RequestMatchInProgress = true;
                // This method returns right after starting the task, so for an accepted request
                // the HTTP response is sent from the task.
                m_TransactionTask = Task.Run(new Action(() => {
                    ProcessRequestMatchRequest(data);
                    m_RequestMatchInProgress = false;
                }));

            }
            catch (JsonSerializationException ex)
            {
                m_Log.Error("Request Match JSON Failure: ", ex);
                // Both catch blocks answer with the same 400 message. Any JSON parse error that is
                // not a JsonSerializationException reaches the general catch.
                SendErrorResponse(HttpStatusCode.BadRequest, "Invalid Web URL, Challenge or Factor");
            }
            catch (Exception ex)
            {
                m_Log.Error("Request Match Transaction Failure: ", ex);
                SendErrorResponse(HttpStatusCode.BadRequest, "Invalid Web URL, Challenge or Factor");
            }
        }

        private void ProcessRequestMatchRequest(RequestMatchData data)
        {
            try
            {
                // The initial value is only there for the out argument; the Mediator call
                // overwrites it.
                string sessionId = String.Empty;

                //Notify Mediator
                RequestStatusCode op = Mediator.GetInstance().NotifyRequestMatchRequest(data, out sessionId);
                m_Log.DebugFormat("NotifyRequestMatchRequest returned status = {0}  SessionId = {1}", op, sessionId);

                if (op == RequestStatusCode.Success)
                {
                    // A Success status with no session id is still answered as a bad request.
                    if (string.IsNullOrEmpty(sessionId))
                    {
                        m_Log.Error("Invalid Web URL, Challenge or Factor");
                        SendErrorResponse(HttpStatusCode.BadRequest, "Invalid Web URL, Challenge or Factor");
                    }
                    else
                    {
                        // Build the session URI
                        SessionData sd = new SessionData();
                        // For example, a session id of "17" gives GETASSERTION_EP followed by
                        // "?17".
                        sd.sessionuri = BelriRixServicer.GETASSERTION_EP + "?" + sessionId;

                        // serialize the data to be sent to browser
                        var jsonData = JsonConvert.SerializeObject(sd);

                        //Send Session URI to the browser
                        SendJsonResponse(jsonData);

                        m_Log.Info("RequestMatch Request Successfully Completed");
                    }
                }
                else if (op == RequestStatusCode.Conflict)
                {
                    m_Log.Warn("Conflict: transaction in process!");
                    // A Conflict reported by the Mediator is answered with HTTP 409.
                    SendErrorResponse(HttpStatusCode.Conflict, "Assertion is pending");
                }
                else if(op == RequestStatusCode.InvalidFactorType || op == RequestStatusCode.InvalidWebOrigin)
                {
                    m_Log.Error("Invalid Web URL, Challenge or Factor");
                    SendErrorResponse(HttpStatusCode.BadRequest, "Invalid Web URL, Challenge or Factor");
                }
                else
                {
                    // Any status not handled above is answered with 400.
                    m_Log.Error("AssertionRequest: Invalid Web URL, Challenge or Factor");
                    SendErrorResponse(HttpStatusCode.BadRequest, "Invalid Web URL, Challenge or Factor");
                }
            }
            catch (Exception ex)
            {
                // An exception here is only logged; this catch sends no response.
                m_Log.Error("Request Match: unexpected exception ", ex);
            }
        }

        public RequestMatchTransaction()
        {
            // Replaces the base-class logger so that log lines carry this type's name.
            m_Log = LogManager.GetLogger(typeof(RequestMatchTransaction));
        }
    }

    // Session data to be returned to UI
    class SessionData
    {
        /// <summary>
        /// The lower-case property name becomes the JSON key "sessionuri", because Json.NET uses
        /// property names as keys by default.
        /// </summary>
        public string sessionuri { get; set; }
    }
}
