using System.Collections.Generic;
using Biometrics;

namespace ProviderManager.BelriRixCS
{
    /// <summary>
    /// A match request as the browser sends it.
    /// </summary>
    class RequestMatchData
    {
        public string WebUrl { get; set; }
        public string Challenge { get; set; }
        public BioFactorTypes factorType { get; set; }
    }

    /// <summary>
    /// The biometric units of this device and the applet's device and security information.
    /// </summary>
    class DeviceCapsData
    {
        public string DeviceInfo { get; set; }
        public string SecurityInfo { get; set; }
        public List<BiometricUnitCaps> BiometricUnits { get; set; } = new List<BiometricUnitCaps>();
    }

    class BiometricUnitCaps
    {
        public BioFactorTypes factorType { get; set; }
        public bool isSecure { get; set; }
        public bool isEnrolled { get; set; }
        public bool isEnabled { get; set; }
    }

    class AssertionData
    {
        public string assertion { get; set; }
    }
}
