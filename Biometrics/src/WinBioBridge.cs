/*
 * Enumerates the platform's biometric units and wraps each reported schema in a CBiometricUnit,
 * logging to the "Biometrics" logger when enumeration fails.
 */
using System;
using System.Collections.Generic;
using log4net;

namespace Biometrics
{
    public class WinBioBridge : IDisposable
    {
        private ILog mLog;

        public WinBioBridge()
        {
            mLog = LogManager.GetLogger("Biometrics");
        }

        /// <summary>
        /// The biometric units that the platform reports; none when it can't enumerate them.
        /// </summary>
        public List<CBiometricUnit> GetBiometricUnits()
        {
            List<CBiometricUnit> units = new List<CBiometricUnit>();
            WINBIO_UNIT_SCHEMA[] schemas;
            int hr = WinBio.WinBioEnumBiometricUnits(out schemas);
            // Any nonzero result counts as failure. The code logs it as eight hex digits and
            // returns the empty list, so callers can't tell failure from having no units.
            if (hr != 0)
            {
                mLog.ErrorFormat("WinBioEnumBiometricUnits failed: 0x{0:X8}", hr);
                return units;
            }
            foreach (WINBIO_UNIT_SCHEMA schema in schemas)
            {
                units.Add(new CBiometricUnit(schema));
            }
            return units;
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
