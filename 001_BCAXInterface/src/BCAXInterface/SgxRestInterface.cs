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
        SgxRestInterface() { }

        private static log4net.ILog mLog = null;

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
        /// Returns null when the backend response is empty; otherwise the JSON is deserialized as
        /// SecretKeyInfo and returned boxed.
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
}
