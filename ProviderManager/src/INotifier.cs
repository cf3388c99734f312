using System;


namespace ProviderManager
{
    /// <summary>
    /// Request Status Code
    /// </summary>
    enum RequestStatusCode
    {
        /// <summary>
        /// Zero means success. The later members take consecutive values, so inserting a member
        /// shifts every value after it.
        /// </summary>
        Success = 0,
        Conflict,
        InvalidFactorType,
        InvalidWebOrigin,
        UserCancel,
        UnknownError
    }



    /// <summary>
    /// The provider status enumeration contains different statuses that providers may be in.
    /// </summary>
    enum ProviderStatus
    {
        UserCancel = 1,
        SystemCancel = 2,
        TimeOut = 3,
        InvalidAssertion = 4,
        TryAgain = 5,
        InvalidRequest = 6,
        NotProvisioned = 7,
    };



    /// <summary>
    /// Forwards each incoming request and returns the handler's result to the caller.
    /// </summary>
    internal interface INotifier
    {
        RequestStatusCode NotifyRequestMatchRequest(BelriRixCS.RequestMatchData requestData, out String sessionId);

        void NotifyCancelRequest(uint sessionId);

        byte[] NotifyGetAssertionRequest(uint session);

        BelriRixCS.DeviceCapsData NotifyGetDeviceInfoRequest();
    }
}
