using System;

namespace PlatformCaps
{
    public partial class CapsDetector
    {
        private int me_fw_major_version;
        private int me_fw_minor_version;

       public CapsDetector()
        {
            me_fw_major_version = 0;
            me_fw_minor_version = 0;
        }
    public Boolean IOCCapableForInstall(Boolean BelriRixFeatureEnabled, Boolean FidoFeatureEnabled)
    {
        try
        {
            int sgx_status = EnableSGX();
            int me_status = MECapable();

            // EnableSGX and MECapable are read only through their return codes. Enabled or
            // NeedsReboot from the first, and Supported from the second, count as success.
            bool sgx_enabled = (sgx_status == (int)EnabledRes.Enabled) || (sgx_status == (int)EnabledRes.NeedsReboot);
            bool me_capable = me_status == (int)PlatformCaps.MECapable.Supported;

            // If at least Secure payment is enable, then make sure of AMT and MEv11 SKU by default
            if (BelriRixFeatureEnabled && ((!sgx_enabled) || (!me_capable)))
            {
                return false;
            }

            // If FIDO is enabled, make sure at least one of the two checks succeeded
            if (FidoFeatureEnabled && (!sgx_enabled) && (!me_capable))
            {
                return false;
            }

            // With neither feature requested, installing is refused.
            if (!BelriRixFeatureEnabled && !FidoFeatureEnabled)
                return false;

            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
}
