// Run: csharp -r:PlatformCaps/bin/Debug/net48/PlatformCaps.dll examples/platformcaps.csx
using Microsoft.Win32;
using PlatformCaps;

Registry.LocalMachine.CreateSubKey("SOFTWARE\\Intel\\Online Connect").Close();
var config = new ConfigDetector();
print("Fido: " + config.IsFidoEnabled() + ", BelriRix: " + config.IsBelriRixEnabled());
// 0x80000000 replaces the stored bits: start from Fido alone, then add BelriRix uncommitted.
var stored = config.SetFeatureConfig(0x80000001, true) && config.SetFeatureConfig(0x2, false);
print("after setting BelriRix, uncommitted: " + config.IsBelriRixEnabled());
config.RevertFeatureConfig();
print("after revert: " + config.IsBelriRixEnabled());
config.Dispose();
print("IOCCapableForInstall(true, false): " + new CapsDetector().IOCCapableForInstall(true, false));
