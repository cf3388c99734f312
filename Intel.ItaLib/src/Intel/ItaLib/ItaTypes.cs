using System;

namespace Intel.ItaLib
{
    /// <summary>
    /// Connection state as the managed side sees it; Intel.Ita casts it by number, so the values
    /// are the native ones.
    /// </summary>
    public enum ConnectionState
    {
        ITA_DISCONNECTED = 0,
        ITA_CONNECTED = 1
    }

    /// <summary>
    /// Connection state as the native library reports it.
    /// </summary>
    public enum CpConnectionState
    {
        ITA_DISCONNECTED = 0,
        ITA_CONNECTED = 1
    }

    public delegate void WrapperDelegateProcessHttpRequest(UInt64 RequestId, string Verb, string Resource, string Headers, string Content);
    public delegate int WrapperDelegateProcessAuthTokenRequest(UInt64 RequestId, string Verb, string Resource, string Headers, string Content);
    public delegate int WrapperDelegateWampConnectionInit(UInt64 SessionId, UInt32 Encoding, UInt64 BaseId, string Endpoint);
    public delegate int WrapperDelegateWampConnectionFinalize(UInt64 SessionId, string Details, string Reason);
    public delegate int WrapperDelegateWampMsgReceive(UInt64 SessionId, UInt32 MessageLength, string Message);
    public delegate void WrapperDelegateConnectionStateChange(ConnectionState State);
}
