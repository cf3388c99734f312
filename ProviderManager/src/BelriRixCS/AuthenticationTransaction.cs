using Intel.Ita;
using log4net;

namespace ProviderManager.BelriRixCS
{
    /// <summary>
    /// The authentication path of the secure payment endpoints: lets every request through with
    /// the CORS headers of an OPTIONS answer.
    /// </summary>
    class AuthenticationTransaction : AuthTransaction<string>
    {
        private static readonly ILog m_Log = LogManager.GetLogger(typeof(AuthenticationTransaction));

        public override void ProcessAuthRequest(AuthRequest<string> request)
        {
            m_Log.DebugFormat("Authentication request for {0} {1}", request.Verb, request.Uri);
            AuthResponse<string> response = new AuthResponse<string>() { Content = "" };
            response.StatusCode = 200;
            BelriRixHttpTransaction.AddOptionsHeaders(response.Headers);
            OnSendAuthResponse(response);
        }
    }
}
