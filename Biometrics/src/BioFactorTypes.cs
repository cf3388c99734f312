namespace Biometrics
{
    /// <summary>
    /// FT_NOT_SET is the zero value, so a request without a factor reads as not set.
    /// </summary>
    public enum BioFactorTypes
    {
        FT_NOT_SET = 0,
        IRIS,
        FINGERPRINT,
        FACE,
        VOICE,
        UNKNOWN_FACTOR
    }
}
