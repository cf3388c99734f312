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
    public Boolean IOCCapableForInstall(Boolean BelriRixFeatureEnbled, Boolean FidoFeatureEnabled)
    {
        try
        {
            int amt_enabled = EnableSGX();
            int me_enabled = MECapable();

            // EnableSGX and MECapable are read only through their return codes. 0 or 1 from the
            // first, and 0 from the second, count as success.
            bool me_capable = ((amt_enabled == 0) || (amt_enabled == 1)) ? true : false;
            bool amt_sku = (me_enabled == 0) ? true : false;

            // If at least Secure payment is enable, then make sure of AMT and MEv11 SKU by default
            if (BelriRixFeatureEnbled && ((!me_capable) || (!amt_sku)))
            {
                return false;
            }

            // If FIDO is enabled, make sure at least one of the two checks succeeded
            if (FidoFeatureEnabled && (!me_capable) && (!amt_sku))
            {
                return false;
            }

            // With neither feature requested, installing is refused.
            if (!BelriRixFeatureEnbled && !FidoFeatureEnabled)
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
