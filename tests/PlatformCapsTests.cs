/*
 * Exercises ConfigDetector against the real machine registry value and its backup under one key,
 * and CapsDetector through two environment variables. Each ConfigDetectorTests instance records
 * the registry state in its constructor and puts it back in Dispose, while Store resets the value
 * before each case.
 */
using System;
using Microsoft.Win32;
using PlatformCaps;
using Xunit;

public class ConfigDetectorTests : IDisposable
{
    const string SubKey = "SOFTWARE\\Intel\\Online Connect";
    readonly object savedValue, savedBackup;
    readonly string createdKey;

    public ConfigDetectorTests()
    {
        // Records the shallowest missing level of the key chain, so Dispose can delete everything
        // the tests created from there down.
        foreach (var path in new[] { "SOFTWARE", "SOFTWARE\\Intel", SubKey })
            using (var key = Registry.LocalMachine.OpenSubKey(path))
                if (key == null && createdKey == null) createdKey = path;
        using (var key = Registry.LocalMachine.OpenSubKey(SubKey))
        {
            savedValue = key?.GetValue("IocEnableFeatures");
            savedBackup = key?.GetValue("IocEnableFeaturesBackup");
        }
    }

    public void Dispose()
    {
        // If any level was missing, deleting the tree removes both values too, so nothing needs
        // restoring.
        if (createdKey != null)
        {
            Registry.LocalMachine.DeleteSubKeyTree(createdKey, false);
            return;
        }
        using (var key = Registry.LocalMachine.CreateSubKey(SubKey))
        {
            Restore(key, "IocEnableFeatures", savedValue);
            Restore(key, "IocEnableFeaturesBackup", savedBackup);
        }
    }

    static void Restore(RegistryKey key, string name, object value)
    {
        // A null saved value means the value did not exist, so it is deleted rather than written
        // back.
        if (value == null) key.DeleteValue(name, false); else key.SetValue(name, value, RegistryValueKind.DWord);
    }

    static void Store(uint? bits)
    {
        using (var key = Registry.LocalMachine.CreateSubKey(SubKey))
        {
            // Clearing the backup makes every case start without one; the unchecked cast keeps all
            // 32 bits of values above int.MaxValue in the signed DWORD.
            key.DeleteValue("IocEnableFeaturesBackup", false);
            if (bits == null) key.DeleteValue("IocEnableFeatures", false);
            else key.SetValue("IocEnableFeatures", unchecked((int)bits.Value), RegistryValueKind.DWord);
        }
    }

    static object Read(string name)
    {
        using (var key = Registry.LocalMachine.OpenSubKey(SubKey))
            return key.GetValue(name);
    }

    [Fact]
    public void SetWithoutCommitKeepsBackupThatRevertRestoresAndCommitDrops()
    {
        Store(1);
        using (var detector = new ConfigDetector())
        {
            Assert.True(detector.SetFeatureConfig(0x2, false));
            Assert.True(detector.IsBelriRixEnabled());
            // Without a commit the backup holds the old 1, and RevertFeatureConfig restores it and
            // deletes the backup.
            Assert.Equal(1, Read("IocEnableFeaturesBackup"));
            detector.RevertFeatureConfig();
        }
        Assert.Equal(1, Read("IocEnableFeatures"));
        Assert.Null(Read("IocEnableFeaturesBackup"));

        using (var detector = new ConfigDetector())
        {
            detector.SetFeatureConfig(0x2, false);
            // After a commit the backup is gone, so the revert that follows leaves the new value
            // 3, that is 1 with 0x2 added.
            detector.CommitFeatureConfig();
            detector.RevertFeatureConfig();
        }
        Assert.Equal(3, Read("IocEnableFeatures"));
        Assert.Null(Read("IocEnableFeaturesBackup"));
    }

    [Fact]
    public void SetWithCommitNowKeepsNoBackupMissingValueStartsFromFidoAndAFailedWriteIsFalse()
    {
        Store(null);
        // With no stored value, setting 0x2 yields 3, so the missing value counts as 1.
        using (var detector = new ConfigDetector())
            detector.SetFeatureConfig(0x2, true);
        Assert.Equal(3, Read("IocEnableFeatures"));
        Assert.Null(Read("IocEnableFeaturesBackup"));

        Store(1);
        using (var detector = new ConfigDetector())
        {
            // The key is deleted after the detector was made, so the write fails and
            // SetFeatureConfig reports false instead of throwing.
            Registry.LocalMachine.DeleteSubKeyTree(SubKey);
            Assert.False(detector.SetFeatureConfig(0x2, true));
        }
    }

    [Fact]
    public void FeatureConfigIsValidOnlyWhenItChangesNothingOrIsForced()
    {
        Store(null);
        using (var detector = new ConfigDetector())
        {
            // With no stored value 0x2 passes and 0x4 does not; with 1 stored, 0 and 0x1 pass and
            // 0x2 passes only when forced.
            Assert.False(detector.IsFeatureConfigValid(0x4, false));
            Assert.True(detector.IsFeatureConfigValid(0x2, false));
        }
        Store(1);
        using (var detector = new ConfigDetector())
        {
            Assert.True(detector.IsFeatureConfigValid(0, false));
            Assert.True(detector.IsFeatureConfigValid(0x1, false));
            Assert.False(detector.IsFeatureConfigValid(0x2, false));
            Assert.True(detector.IsFeatureConfigValid(0x2, true));
        }
    }

    [Fact]
    public void OobeBitsClearTheirFeatureModifierReplacesTheFlagsAndASubFeatureSetsFido()
    {
        Store(0x301);
        using (var detector = new ConfigDetector())
        {
            // With 0x301 stored both checks are false by default, yet each turns true when given
            // its own flag as argument.
            Assert.False(detector.IsFidoU2fEnabled());
            Assert.False(detector.IsFidoSilentEnabled());
            Assert.True(detector.IsFidoU2fEnabled(0x40000000));
            Assert.True(detector.IsFidoSilentEnabled(0x20000000));
            Assert.False(detector.IsFidoEnabled(0x80000002));
            Assert.True(detector.IsBelriRixEnabled(0x80000002));
            // Setting 0x40000000 turns 0x301 into 0x201, 0x80000100 then turns it into 0x101, and
            // 0x100 on a stored 0x2 gives 0x103.
            detector.SetFeatureConfig(0x40000000, true);
        }
        Assert.Equal(0x201, Read("IocEnableFeatures"));

        using (var detector = new ConfigDetector())
            detector.SetFeatureConfig(0x80000100, true);
        Assert.Equal(0x101, Read("IocEnableFeatures"));

        Store(0x2);
        using (var detector = new ConfigDetector())
            detector.SetFeatureConfig(0x100, true);
        Assert.Equal(0x103, Read("IocEnableFeatures"));
    }

    [Fact]
    public void NoFeatureBitFallsBackToFido()
    {
        Store(0x4);
        using (var detector = new ConfigDetector())
        {
            // 0x4 alone counts as no feature bit, so the Fido checks are true and
            // IsBelriRixEnabled false.
            Assert.True(detector.IsFidoEnabled());
            Assert.False(detector.IsBelriRixEnabled());
            Assert.True(detector.IsFidoU2fEnabled());
        }
    }
}

public class CapsDetectorTests : IDisposable
{
    public void Dispose()
    {
        Environment.SetEnvironmentVariable("PLATFORMCAPS_SGX", null);
        Environment.SetEnvironmentVariable("PLATFORMCAPS_ME", null);
    }

    /// <summary>
    /// Null removes a variable, so rows with null test the detector's defaults; a new CapsDetector
    /// is made for each row.
    /// </summary>
    static bool Capable(string sgx, string me, bool belriRix, bool fido)
    {
        Environment.SetEnvironmentVariable("PLATFORMCAPS_SGX", sgx);
        Environment.SetEnvironmentVariable("PLATFORMCAPS_ME", me);
        return new CapsDetector().IOCCapableForInstall(belriRix, fido);
    }

    [Fact]
    public void IocCapableForInstallFollowsSgxAndMeResults()
    {
        // For example SGX "2" with ME "0" refuses a BelriRix-only install but allows a Fido-only
        // one, and with ME "1" a Fido-only install is refused too.
        Assert.True(Capable(null, null, true, true));
        Assert.False(Capable(null, null, false, false));
        Assert.True(Capable("1", "0", true, false));
        Assert.False(Capable("2", "0", true, false));
        Assert.True(Capable("2", "0", false, true));
        Assert.False(Capable("0", "1", true, false));
        Assert.True(Capable("0", "1", false, true));
        Assert.False(Capable("2", "1", false, true));
    }
}
