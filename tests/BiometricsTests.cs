/*
 * Checks that WinBioBridge turns each comma-separated raw type in WINBIO_UNITS into a factor, in
 * order, with every unit enrolled, secure and enabled.
 */
using System;
using System.Linq;
using Biometrics;
using Xunit;

public class BiometricsTests
{
    [Fact]
    public void UnitsReportTheirFactorFromTheRawPlatformType()
    {
        // Environment variables are process-wide, so the finally block clears this one even when
        // an assertion fails, keeping it out of other tests.
        Environment.SetEnvironmentVariable("WINBIO_UNITS", "16,8,2,4,10");
        try
        {
            using (var bridge = new WinBioBridge())
            {
                var units = bridge.GetBiometricUnits();
                Assert.Equal(new[] { BioFactorTypes.IRIS, BioFactorTypes.FINGERPRINT, BioFactorTypes.FACE, BioFactorTypes.VOICE, BioFactorTypes.UNKNOWN_FACTOR },
                    units.Select(u => u.getFactorType()).ToArray());
                Assert.All(units, u => Assert.True(u.isEnrolled() && u.isSecure() && u.isEnabled()));
            }
        }
        finally { Environment.SetEnvironmentVariable("WINBIO_UNITS", null); }
    }
}
