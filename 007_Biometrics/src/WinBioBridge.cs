using System;
using log4net;

namespace Biometrics
{
    public class WinBioBridge : IDisposable
    {
        private ILog mLog;

        public WinBioBridge()
        {
            // Output appears only where the log4net configuration enables the "Biometrics" logger.
            mLog = LogManager.GetLogger("Biometrics");
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
