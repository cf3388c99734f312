/*
 * Sends null-terminated wide strings to the debug output of a named log4net logger, and implements
 * the dispose pattern with an empty cleanup hook.
 */
using System;
using System.Runtime.InteropServices;
using log4net;

namespace Win32Bridge
{
    public class Identity : IDisposable
    {
        private ILog mLog;

        public Identity()
        {
            mLog = LogManager.GetLogger("Win32Bridge");
        }

        unsafe void DebugLog(char* wstr)
        {
            // Copies characters up to the first null, so wstr must point to valid, null-terminated
            // memory.
            string str = new string(wstr);
            mLog.Debug(str);
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    };
}
