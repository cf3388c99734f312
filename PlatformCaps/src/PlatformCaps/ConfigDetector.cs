/*
 * Keeps a set of feature flags as a DWORD value under an HKLM subkey and answers whether single
 * features are on. Every query reads the stored value, falls back to FidoBit when none of the four
 * feature bits is set, and folds in a request word through modifyFeatureBits, so callers can ask
 * what the flags would be after a change without writing anything. SetFeatureConfig reopens the
 * key writable, can save the prior value as a backup, then stores the folded result.
 * CommitFeatureConfig drops that backup and RevertFeatureConfig writes it back. The instance owns
 * the key and Dispose closes it.
 */
using System;
using Microsoft.Win32;


namespace PlatformCaps
{
    public class ConfigDetector : IDisposable
    {
        /// <summary>
        /// Null when the subkey is absent at construction; getFeatureRegistry and isFeatureRegistry
        /// check for that, and the writers rely on their catch blocks.
        /// </summary>
        private RegistryKey m_registryKey;
        private string m_featureRegistry;
        private string m_featureRegistryBackup;
        private string m_regSubKey;
        /// <summary>
        /// True only once setWritableRegistry has replaced the read-only key with one opened for
        /// writing.
        /// </summary>
        private Boolean m_registryWritable;

        public ConfigDetector()
        {
            m_featureRegistry = "IocEnableFeatures";
            m_featureRegistryBackup = "IocEnableFeaturesBackup";
            m_regSubKey = "SOFTWARE\\Intel\\Online Connect";
            m_registryWritable = false;
            // OpenSubKey returns null when the subkey does not exist; the key starts read-only, so
            // any write first needs setWritableRegistry.
            m_registryKey = Registry.LocalMachine.OpenSubKey(m_regSubKey,m_registryWritable);
        }

        void closeRegistryKey()
        {
            if (m_registryKey != null)
            {
                m_registryKey.Close();
            }
        }
        
        public Boolean IsBelriRixEnabled(UInt32 fm_bits)
        {
            // The request is applied only to the local copy, so this reports the outcome of a
            // change without storing it.
            UInt32 f_Bits = getFeatureRegistry();

            // BelriRix is bit 1, so 0x3 gives true and 0x1 gives false.
            return (modifyFeatureBits(f_Bits, fm_bits) & BelriRixBit) != 0;
        }

        /// <summary>
        /// A zero request adds and clears nothing, so this reports the stored flags as they are,
        /// after the fallback and the final FidoBit check.
        /// </summary>
        public Boolean IsBelriRixEnabled()
        {
            UInt32 f_Bits = getFeatureRegistry();

            return (modifyFeatureBits(f_Bits, 0) & BelriRixBit) != 0;
        }

        public Boolean IsFidoEnabled(UInt32 fm_Bits)
        {
            UInt32 f_Bits = getFeatureRegistry();

            return (modifyFeatureBits(f_Bits, fm_Bits) & FidoBit) != 0;
        }

        public Boolean IsFidoEnabled()
        {
            UInt32 f_Bits = getFeatureRegistry();

            return (modifyFeatureBits(f_Bits, 0) & FidoBit) != 0;
        }

        /// <summary>
        /// True only when FidoBit is set and ConnectMicrosoftBit is clear: 0x1 gives true, 0x101
        /// gives false.
        /// </summary>
        public Boolean IsFidoU2fEnabled(UInt32 fm_Bits)
        {
            UInt32 f_Bits = getFeatureRegistry();

            return (modifyFeatureBits(f_Bits, fm_Bits) & (ConnectMicrosoftBit | FidoBit)) == FidoBit;
        }

        public Boolean IsFidoU2fEnabled()
        {
            UInt32 f_Bits = getFeatureRegistry();

            return (modifyFeatureBits(f_Bits, 0) & (ConnectMicrosoftBit | FidoBit)) == FidoBit;
        }

        /// <summary>
        /// True only when FidoBit is set and FacialRecognitionBit is clear: 0x1 gives true, 0x201
        /// gives false.
        /// </summary>
        public Boolean IsFidoSilentEnabled(UInt32 fm_Bits)
        {
            UInt32 f_Bits = getFeatureRegistry();

            return (modifyFeatureBits(f_Bits, fm_Bits) & (FacialRecognitionBit | FidoBit)) == FidoBit;
        }

        public Boolean IsFidoSilentEnabled()
        {
            UInt32 f_Bits = getFeatureRegistry();

            return (modifyFeatureBits(f_Bits, 0) & (FacialRecognitionBit | FidoBit)) == FidoBit;
        }

        public Boolean IsFeatureConfigValid(UInt32 fm_Bits, Boolean forceValue)
        {
            UInt32 f_Bits;

            // A non-zero request touching none of 0x60000303 (the feature and OOBE bits) is
            // rejected. A request with only ModifierBit set passes, and a modifying set
            // with that value clears every flag.
            if (fm_Bits != 0 && (fm_Bits & 0x60000303) == 0)
                return false;

            // RegistryStatus is compared with 0, so RegistrySuccess must stay 0; a missing value
            // or a null key returns true without comparing anything.
            if (isFeatureRegistry() != 0)
                return true;

            f_Bits = getFeatureRegistry();
            // With stored 0x3, request 0x1 leaves 0x3 and passes; request 0x100 gives 0x103, which
            // passes only when forceValue is true.
            return (modifyFeatureBits(f_Bits, fm_Bits) == f_Bits) || forceValue;
        }

        public Boolean SetFeatureConfig(UInt32 fm_Bits, Boolean commitNow)
        {
            UInt32 f_Bits;
            // Must run before any SetValue; if the writable open fails, the key stays read-only
            // and setFeatureRegistry later returns false.
            setWritableRegistry();

            RegistryStatus ret = isFeatureRegistry();
            // RegistryErr means the key itself is null, so nothing can be written.
            if (ret == RegistryStatus.RegistryErr)
                return false;
            else if (ret == RegistryStatus.RegistryNotFound)
                f_Bits = FidoBit;
            else
            {
                // The backup holds the value after the FidoBit fallback, not necessarily the raw
                // stored DWORD.
                f_Bits = getFeatureRegistry();
                // If we are not looking to commit immediatly, sotore a backup copy
                if (!commitNow)
                {
                    /// Store the read value in backup registry
                    try
                    {
                        // A failed backup write is ignored and the new value is still stored, so a
                        // later RevertFeatureConfig may find no backup.
                        m_registryKey.SetValue(m_featureRegistryBackup, f_Bits, RegistryValueKind.DWord);
                    }
                    catch (Exception)
                    {
                        ;
                    }
                }
            }

            // On the not-found path no backup is written and the request is folded onto FidoBit.
            f_Bits = modifyFeatureBits(f_Bits, fm_Bits);

            // True only when the value was stored.
            return setFeatureRegistry(f_Bits);
        }

        public void CommitFeatureConfig()
        {
            setWritableRegistry();

            try
            {
                // Removing the backup makes a later RevertFeatureConfig a no-op; failures, such as
                // no backup being present, are ignored.
                m_registryKey.DeleteValue(m_featureRegistryBackup);
            }
            catch (Exception)
            {
                ;
            }

            return;
        }

        public void RevertFeatureConfig()
        {
            setWritableRegistry();

            try
            {
                // GetValueKind throws when the backup value is absent, so the catch returns with
                // the feature value unchanged.
                if (m_registryKey.GetValueKind(m_featureRegistryBackup) == RegistryValueKind.DWord)
                {
                    UInt32 f_Bits = (UInt32)Convert.ToInt32(m_registryKey.GetValue(m_featureRegistryBackup));
                    m_registryKey.SetValue(m_featureRegistry, f_Bits, RegistryValueKind.DWord);
                }
                // The backup is removed after restoring, so a second revert finds nothing to
                // restore.
                m_registryKey.DeleteValue(m_featureRegistryBackup);
            }
            catch (Exception)
            {
                return;
            }
        }

        UInt32 getFeatureRegistry()
        {
            // Starting at 0 means a null key, a missing value or a non-DWORD value all take the
            // FidoBit fallback below.
            UInt32 f_Bits = 0;

            try
            {
                if (m_registryKey != null && m_registryKey.GetValueKind(m_featureRegistry) == RegistryValueKind.DWord)
                {
                    f_Bits = (UInt32)Convert.ToInt32(m_registryKey.GetValue(m_featureRegistry));
                }
            }
            catch (Exception)
            {
                ;
            }

            /* If none of the feature bits (771 = 256+512+2+1) is set,
            * fall back to the default value FidoBit */
            f_Bits = ((f_Bits & 0x00000303) > 0) ? f_Bits : FidoBit;

            return f_Bits;
        }

        /// <summary>
        /// Returns false on any exception, for example when the key is null or was opened
        /// read-only.
        /// </summary>
        Boolean setFeatureRegistry(UInt32 f_Bits)
        {
            try
            {
                m_registryKey.SetValue(m_featureRegistry, f_Bits, RegistryValueKind.DWord);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// RegistrySuccess must remain 0, since IsFeatureConfigValid compares the status with that
        /// literal.
        /// </summary>
        enum RegistryStatus
        {
            RegistrySuccess = 0,
            RegistryNotFound,
            RegistryErr
        };

        /// <summary>
        /// A non-DWORD value and any exception are both reported as RegistryNotFound, not as an
        /// error.
        /// </summary>
        RegistryStatus isFeatureRegistry()
        {
            if (m_registryKey == null)
                return RegistryStatus.RegistryErr;
            try
            {
                if (m_registryKey.GetValueKind(m_featureRegistry) == RegistryValueKind.DWord)
                {
                    UInt32 f_Bits = (UInt32)Convert.ToInt32(m_registryKey.GetValue(m_featureRegistry));
                    return RegistryStatus.RegistrySuccess;
                }
            }
            catch (Exception)
            {
                return RegistryStatus.RegistryNotFound;
            }
            return RegistryStatus.RegistryNotFound;
        }

        /// <summary>
        /// Folds a request (fm_Bits) into stored flags. Example: stored 0x1, request 0x100 gives
        /// 0x101. With ModifierBit set, the stored flags are replaced, e.g. 0x80000002
        /// gives 0x2. The OOBE bits clear the matching feature bit and never reach the result.
        /// </summary>
        UInt32 modifyFeatureBits(UInt32 f_Bits, UInt32 fm_Bits)
        {
            /* Remove conflicting bits first */
            if ((fm_Bits & (FacialRecognitionOOBEBit | FacialRecognitionBit)) == (FacialRecognitionOOBEBit | FacialRecognitionBit))
                fm_Bits = fm_Bits & (~FacialRecognitionOOBEBit);
            // When both a feature bit and its OOBE bit are requested, the feature bit wins and the
            // OOBE bit is dropped.
            if ((fm_Bits & (ConnectMicrosoftOOBEBit | ConnectMicrosoftBit)) == (ConnectMicrosoftOOBEBit | ConnectMicrosoftBit))
                fm_Bits = fm_Bits & (~ConnectMicrosoftOOBEBit);

            /* Master Fido bit must always be enabled if enabling
            * any other Fido bit */
            if (((fm_Bits & (ConnectMicrosoftBit | FacialRecognitionBit)) != 0) && ((fm_Bits & FidoBit) == 0))
                fm_Bits = fm_Bits | FidoBit;

            // ModifierBit replaces the stored flags with the request's four feature bits; OOBE
            // bits are ignored on this path.
            if ((fm_Bits & ModifierBit) != 0)
                f_Bits = fm_Bits & (ConnectMicrosoftBit | FacialRecognitionBit | BelriRixBit | FidoBit);
            else
            {
                // Without ModifierBit, requested feature bits are OR'd in and the OOBE bits then
                // clear their feature: stored 0x301 with request 0x40000000 gives 0x201.
                if ((fm_Bits & BelriRixBit) != 0)
                    f_Bits = f_Bits | BelriRixBit;
                if ((fm_Bits & FidoBit) != 0)
                    f_Bits = f_Bits | FidoBit;
                if ((fm_Bits & ConnectMicrosoftBit) != 0)
                    f_Bits = f_Bits | ConnectMicrosoftBit;
                if ((fm_Bits & FacialRecognitionBit) != 0)
                    f_Bits = f_Bits | FacialRecognitionBit;
                if ((fm_Bits & ConnectMicrosoftOOBEBit) != 0)
                    f_Bits = f_Bits & (~ConnectMicrosoftBit);
                if ((fm_Bits & FacialRecognitionOOBEBit) != 0)
                    f_Bits = f_Bits & (~FacialRecognitionBit);
            }

            /* Keep Master Fido bit correctly set */
            if (((f_Bits & (ConnectMicrosoftBit | FacialRecognitionBit)) != 0) && ((f_Bits & FidoBit) == 0))
                f_Bits = f_Bits & (~(ConnectMicrosoftBit | FacialRecognitionBit));
            // Here ConnectMicrosoftBit and FacialRecognitionBit remain only alongside FidoBit:
            // stored 0x102 with request 0x2 lacks FidoBit, so the result is 0x2.
            return f_Bits;
        }

        // Reopens the registry key with write access, unless it already is writable.
        void setWritableRegistry()
        {
                RegistryKey uacRegKey = null;

            if (!m_registryWritable)
            {
                try
                {
                    // Opening for writing can fail on access rights; on null or an exception the
                    // old key and flag are kept, so the next call tries again.
                    uacRegKey = Registry.LocalMachine.OpenSubKey(m_regSubKey, true);
                    if (uacRegKey != null)
                    {
                        if (m_registryKey != null)
                        {
                            // The previous read-only key is closed before its reference is
                            // replaced.
                            m_registryKey.Close();
                        }
                        m_registryKey = uacRegKey;
                        m_registryWritable = true;
                    }
                }
                catch (Exception)
                {
                    ;
                }
            }
        }
        /// <summary>
        /// Only the disposing path closes the key; Dispose(false) releases nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (m_registryKey != null) { 
                    m_registryKey.Close();
                }
            }
        }
        #region IDisposable Members
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        /// <summary>
        /// The four stored feature bits together make the 0x303 mask used by getFeatureRegistry.
        /// </summary>
        private const UInt32 FidoBit = 0x00000001;
        private const UInt32 BelriRixBit = 0x00000002;
        private const UInt32 ConnectMicrosoftBit = 0x00000100;
        private const UInt32 FacialRecognitionBit = 0x00000200;
        //  ModifierBit and the OOBE bits are 
        //  only used with the SetFeatureConfig function. Once
        //  Stored into Feature registry this bits disapper
        private const UInt32 FacialRecognitionOOBEBit = 0x20000000;
        private const UInt32 ConnectMicrosoftOOBEBit = 0x40000000;
        private const UInt32 ModifierBit = 0x80000000;

     }
}
