using Intel.Ita;
using log4net;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;

namespace ProviderManager.BelriRixCS
{
    abstract class BelriRixHttpTransaction : HttpTransaction<string>
    {
        protected static bool m_RequestMatchInProgress = false;
        protected static Task m_TransactionTask = null;

        public abstract void ProcessBelriRixHttpRequest(HttpRequest<string> request);

        public override void ProcessHttpRequest(Intel.Ita.HttpRequest<string> request)
        {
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
            HttpResponse<string> response = new HttpResponse<string>() { Content  = ""};
            response.StatusCode = (ushort)HttpStatusCode.OK;
            response.Headers.Add(new KeyValuePair<string, string>("Access-Control-Allow-Origin", "*"));
            response.Headers.Add(new KeyValuePair<string, string>("Access-Control-Allow-Headers", "x-jwstoken, Content-Type"));
            response.Headers.Add(new KeyValuePair<string, string>("Access-Control-Allow-Methods", "POST, GET, OPTIONS"));
            response.Headers.Add(new KeyValuePair<string, string>("Access-Control-Allow-Headers", "X-PINGOTHER"));
            response.Headers.Add(new KeyValuePair<string, string>("Access-Control-Max-Age", "100"));
            response.Headers.Add(new KeyValuePair<string, string>("Content-Type", "text/plain"));
            response.Headers.Add(new KeyValuePair<string, string>("Content-Length", "0"));

            OnSendHttpResponse(response);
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
        protected log4net.ILog m_Log = log4net.LogManager.GetLogger(typeof(BelriRixHttpTransaction));
    }
}
