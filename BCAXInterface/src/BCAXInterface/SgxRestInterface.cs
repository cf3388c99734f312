/*
 * Performs the blocking HTTP GET requests used during provisioning. GetDataFromBackEnd asks for
 * JSON and logs any failure, turning it into an empty string. GetSecretInfo parses a non-empty
 * body into a SecretKeyInfo. Callers test for "" or null instead of catching network exceptions,
 * although a body that doesn't parse still throws.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Script.Serialization;
using System.Xml.Serialization;
using log4net;


namespace BCAXInterface
{
    partial class SgxRestInterface
    {
        /// <summary>
        /// The private constructor keeps outside code from creating instances, and all the members
        /// are static.
        /// </summary>
        SgxRestInterface() { }

        private static log4net.ILog mLog = null;

        /// <summary>
        /// Uses the same mapping as FactorManager.LogEvent: any type other than Error or Warning,
        /// Information included, is logged at Debug.
        /// </summary>
        private static void LogEvent(String logMessage, System.Diagnostics.EventLogEntryType eventType)
        {
            if (mLog == null)
            {
                mLog = log4net.LogManager.GetLogger("SgxRestInterface");
            }

            if (eventType == System.Diagnostics.EventLogEntryType.Error)
                mLog.Error(logMessage);
            else if (eventType == System.Diagnostics.EventLogEntryType.Warning)
                mLog.Warn(logMessage);
            else

                mLog.Debug(logMessage);
        }

        /// <summary>
        /// Returns the body of a successful GET, or "" when the backend can't be reached or refuses.
        /// </summary>
        internal static string GetDataFromBackEnd(string server_url)
        {
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    // .Result blocks the calling thread until the response arrives. Network errors
                    // surface as an AggregateException, which the catch below logs.
                    HttpResponseMessage response = client.GetAsync(server_url).Result;
                    if (response.IsSuccessStatusCode)
                    {
                        return response.Content.ReadAsStringAsync().Result;
                    }
                    // A non-success status is logged with its numeric code, for example 404, and
                    // then falls through to return "".
                    LogEvent("Backend refused " + server_url + ": " + (int)response.StatusCode, System.Diagnostics.EventLogEntryType.Warning);
                }
            }
            catch (Exception e)
            {
                LogEvent("Backend call failed for " + server_url + ": " + e.Message, System.Diagnostics.EventLogEntryType.Error);
            }
            return "";
        }

        /// <summary>
        /// Returns a boxed SecretKeyInfo, or null when the backend gave no body. A body that
        /// doesn't parse as SecretKeyInfo throws from Deserialize.
        /// </summary>
        public static ValueType GetSecretInfo(string server_url)
        {
            JavaScriptSerializer json_serializer = new JavaScriptSerializer();
            string response = GetDataFromBackEnd(server_url);

            if (response != "")
            {
                return json_serializer.Deserialize<SecretKeyInfo>(response);
            }

            return null;
        }
    }

    /// <summary>
    /// One provider's secret as the backend hands it out: the web URL it serves, its token id, the
    /// secret (base64) and its certificate (base64 DER).
    /// </summary>
    public struct SecretKeyInfo
    {
        public string WebUrl { get; set; }
        public string TokenId { get; set; }
        public string Secret { get; set; }
        public string Certificate { get; set; }
    }
}
