/*
 * Cancels pending platform biometric work for the stored session handle, logging a warning with
 * that handle first.
 */
using log4net;

namespace Biometrics
{
    public class IdentifyFinger
    {
        private ILog mLog;

        private uint mSessionHandle;

        public void Cancel()
        {
            mLog.WarnFormat("Biometrics::IdentifyFinger::Cancel WinBioCancel: Session Handle: {0}", mSessionHandle);
            WinBio.WinBioCancel(mSessionHandle);
        }
    }
}
