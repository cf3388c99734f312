// Stand-in for the platform's biometric framework (WinBio), compiled into Biometrics: the
// biometric units that the platform reports. By default one enrolled fingerprint unit; the
// environment setting WINBIO_UNITS lists other units as raw factor types (8 fingerprint, 2 face,
// 4 voice, 16 iris), comma separated, each enrolled.
using System;
using System.Linq;

namespace Biometrics
{
    internal struct WINBIO_UNIT_SCHEMA
    {
        public uint UnitId;
        public uint BiometricFactor;
        public bool SecureProcessing;
        public bool Enrolled;
        public string Manufacturer;
        public string Model;
    }

    internal static class WinBio
    {
        public static int WinBioEnumBiometricUnits(out WINBIO_UNIT_SCHEMA[] units)
        {
            string setting = Environment.GetEnvironmentVariable("WINBIO_UNITS") ?? "8";
            units = setting.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select((factor, i) => new WINBIO_UNIT_SCHEMA
            {
                UnitId = (uint)i + 1,
                BiometricFactor = uint.Parse(factor.Trim()),
                SecureProcessing = true,
                Enrolled = true,
                Manufacturer = "Stand-in",
                Model = "Sensor " + factor.Trim()
            }).ToArray();
            return 0;
        }
    }
}
