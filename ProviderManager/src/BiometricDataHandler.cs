/*
 * Declares a callback taking a session id, assertion bytes and a flag.
 */
namespace ProviderManager
{
    internal delegate void BiometricDataHandler(uint sessionId, byte[] assertionData, bool isTokenException);
}
