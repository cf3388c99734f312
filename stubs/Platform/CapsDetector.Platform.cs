// Stand-in for the platform query half of CapsDetector: the BIOS SGX state, the management
// engine's capability and its firmware version. No hardware is asked. A capable platform is
// reported unless the environment settings PLATFORMCAPS_SGX or PLATFORMCAPS_ME hold another
// return code (the numbers of EnabledRes and MECapable below).
using System;

namespace PlatformCaps
{
    public enum EnabledRes { Enabled = 0, NeedsReboot = 1, Disabled, NotSupported }

    public enum MECapable { Supported = 0, NotSupported, JHIERROR, NotCapable }

    public partial class CapsDetector
    {
        public int EnableSGX()
        {
            return Setting("PLATFORMCAPS_SGX");
        }

        public int MECapable()
        {
            return Setting("PLATFORMCAPS_ME");
        }

        public string MEVersion()
        {
            me_fw_major_version = 11;
            me_fw_minor_version = 8;
            return me_fw_major_version + "." + me_fw_minor_version;
        }

        private static int Setting(string name)
        {
            int value;
            return int.TryParse(Environment.GetEnvironmentVariable(name), out value) ? value : 0;
        }
    }
}
