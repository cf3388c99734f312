/*
 * Declares request-handler delegates and an interface that exposes them as events, plus calls to
 * connect to and disconnect from the ITA.
 */
using System;


namespace ProviderManager
{
    /// <summary>
    /// The handler returns a status code and reports the session id through its out parameter.
    /// </summary>
    internal delegate RequestStatusCode RequestMatchEventHandler(BelriRixCS.RequestMatchData data, out String sessionId);

    internal delegate void CancelRequestEventHandler(UInt32 sessionId);

    internal delegate Byte[] GetAssertionEventHandler(UInt32 sessionId);

    internal delegate BelriRixCS.DeviceCapsData GetDeviceInfoRequestEventHandler();


    internal interface IMediator
    {

        event RequestMatchEventHandler OnRequestMatchRequest;

        event GetAssertionEventHandler OnGetAssertionRequest;

        event CancelRequestEventHandler OnCancelRequest;

        event GetDeviceInfoRequestEventHandler OnGetDeviceInfoRequest;

        void ConnectWithITA();

        void DisconnectITA();

    }
}
