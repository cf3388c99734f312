/*
 * Answers HTTP requests for the BelriRix endpoints: OPTIONS preflight requests get a CORS reply
 * here, and every other verb goes to the subclass through ProcessBelriRixHttpRequest. Helpers
 * build the error, OPTIONS and JSON responses, and each one is passed to OnSendHttpResponse. Two
 * static fields are shared by all derived transactions, so a request in one subclass can see a
 * background task started by another.
 */
using Intel.Ita;
using log4net;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;

namespace ProviderManager.BelriRixCS
{
    abstract class BelriRixHttpTransaction : HttpTransaction<string>
    {
        /// <summary>
        /// RequestMatchTransaction sets this to true before it starts its background task and back
        /// to false once that task's processing returns.
        /// </summary>
        protected static bool m_RequestMatchInProgress = false;
        /// <summary>
        /// Holds the most recent background task, so a new match request can be refused with a
        /// Conflict while this one is still running.
        /// </summary>
        protected static Task m_TransactionTask = null;

        public abstract void ProcessBelriRixHttpRequest(HttpRequest<string> request);

        public override void ProcessHttpRequest(Intel.Ita.HttpRequest<string> request)
        {
            // The comparison is case-sensitive, so only an upper-case "OPTIONS" is answered here.
            if (request.Verb == "OPTIONS")
            {
                m_Log.Debug("Received OPTIONS Request");
                SendOptionsResponse();
            }
            else
            {
                ProcessBelriRixHttpRequest(request);
            }
        }

        public void SendErrorResponse(HttpStatusCode statusCode, string msg)
        {
            HttpResponse<string> response = new HttpResponse<string>();
            // The enum value becomes the numeric status, for example BadRequest becomes 400.
            response.StatusCode = (ushort)statusCode;
            response.Content = msg;
            response.Headers.Add(new KeyValuePair<string, string>("Content-Type", "text/html"));
            response.Headers.Add(new KeyValuePair<string, string>("Content-Length", response.Content.Length.ToString()));
            response.Headers.Add(new KeyValuePair<string, string>("Access-Control-Allow-Origin", "*"));
            response.Headers.Add(new KeyValuePair<string, string>("Access-Control-Allow-Headers", "x-jwstoken, Content-Type"));

            OnSendHttpResponse(response);
        }

        public void SendOptionsResponse()
        {
            // The content is empty, which matches the Content-Length of "0" that AddOptionsHeaders
            // adds.
            HttpResponse<string> response = new HttpResponse<string>() { Content  = ""};
            response.StatusCode = (ushort)HttpStatusCode.OK;
            AddOptionsHeaders(response.Headers);

            OnSendHttpResponse(response);
        }

        // The CORS headers of an OPTIONS answer; the authentication answer sends the same.
        internal static void AddOptionsHeaders(List<KeyValuePair<string, string>> headers)
        {
            headers.Add(new KeyValuePair<string, string>("Access-Control-Allow-Origin", "*"));
            headers.Add(new KeyValuePair<string, string>("Access-Control-Allow-Headers", "x-jwstoken, Content-Type"));
            headers.Add(new KeyValuePair<string, string>("Access-Control-Allow-Methods", "POST, GET, OPTIONS"));
            headers.Add(new KeyValuePair<string, string>("Access-Control-Allow-Headers", "X-PINGOTHER"));
            // A browser may cache this preflight answer for 100 seconds.
            headers.Add(new KeyValuePair<string, string>("Access-Control-Max-Age", "100"));
            headers.Add(new KeyValuePair<string, string>("Content-Type", "text/plain"));
            headers.Add(new KeyValuePair<string, string>("Content-Length", "0"));
        }

        // Reads the session id from the query of a session URI, e.g. "belririxment/getassertion?17".
        protected static bool TryGetSessionId(HttpRequest<string> request, out uint sessionId)
        {
            // On failure sessionId stays 0, because TryParse also writes 0 when it fails.
            sessionId = 0;
            int query = request.Uri.IndexOf('?');
            // For "belririxment/getassertion?17" this gives true and 17. It gives false when there
            // is no '?', when nothing follows it, or when the rest is not an unsigned number in
            // uint range, for example "?abc" or "?-1".
            return query >= 0 && uint.TryParse(request.Uri.Substring(query + 1), out sessionId);
        }

        protected void SendJsonResponse(string content)
        {
            HttpResponse<string> response = new HttpResponse<string>();
            response.Content = content;
            response.StatusCode = (ushort)HttpStatusCode.OK;
            response.Headers.Add(new KeyValuePair<string, string>("Content-Type", "application/json"));
            response.Headers.Add(new KeyValuePair<string, string>("Access-Control-Allow-Origin", "*"));
            response.Headers.Add(new KeyValuePair<string, string>("Access-Control-Max-Age", "600"));
            response.Headers.Add(new KeyValuePair<string, string>("Access-Control-Allow-Headers", "x-jwstoken, Content-Type"));
            response.Headers.Add(new KeyValuePair<string, string>("Content-Length", response.Content.Length.ToString()));

            OnSendHttpResponse(response);
        }
        /// <summary>
        /// Each instance gets its own logger, and subclasses replace it in their constructors.
        /// </summary>
        protected log4net.ILog m_Log = log4net.LogManager.GetLogger(typeof(BelriRixHttpTransaction));
    }
}
