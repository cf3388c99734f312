using System;

using Intel.ItaLib;

namespace Intel.Ita
{
    #region WAMP Structures

    /// <summary>
    /// Abstract WAMP message
    /// </summary>
    public interface IWampMessage
    {
    }

    /// <summary>
    /// The only message type the service sends or delivers; incoming messages are always wrapped in
    /// this type.
    /// </summary>
    public class WampMessageJson : IWampMessage
    {
        /// <summary>
        /// Raw JSON text, passed to and from the native layer unchanged.
        /// </summary>
        public string Json { get; set; }

        public WampMessageJson(string jsonString)
        {
            Json = jsonString;
        }
    }

    /// <summary>
    /// Outgoing messages of this type are dropped by the service's send path.
    /// </summary>
    public class WampMessageMsgPack : IWampMessage
    {
        public byte[] MsgPack;
    }

    /// <summary>
    /// Abstract WAMP session
    /// </summary>
    public abstract class WampSession
    {
        /// <summary>
        /// The service subscribes with a static handler that maps the session back to its native
        /// session id.
        /// </summary>
        public delegate void SendMessageHandler(WampSession session, IWampMessage msg);
        public delegate ulong GenerateEventId();
        public delegate void SessionClose();

        /// <summary>
        /// The encoding chosen by the service, which is always Json as created.
        /// </summary>
        protected WampEncoding Encoding;

        /// <summary>
        /// This method receives and processes an incoming netowrk message
        /// </summary>
        /// <param name="msg">Data structure that represents the message</param>
        /// <returns>Void</returns>
        public abstract void ReceiveMessage(IWampMessage msg);

        /// <summary>
        /// This method closes the currently active session.
        /// </summary>
        /// <param name="reason">The human-readable reason for closing the session.</param>
        /// <returns>Void</returns>
        public abstract void CloseSession(string reason);

        /// <summary>
        /// Derived sessions need a public constructor taking exactly one WampEncoding, because the
        /// factory creates them by reflection with that argument.
        /// </summary>
        protected WampSession(WampEncoding encoding)
        {
            this.Encoding = encoding;
        }

        /// <summary>
        /// This event is called when a message from the server is ready to be sent back
        ///   to the client.
        /// </summary>
        public event SendMessageHandler ProcessSendMessage;
        /// <summary>
        /// Throws NullReferenceException if nothing has subscribed; the service subscribes
        /// immediately after the factory creates the session.
        /// </summary>
        public void OnSendMessage(IWampMessage msg)
        {
            // Runs synchronously through to the native send; a session the service cannot find in
            // its reverse map is silently dropped.
            ProcessSendMessage(this, msg);
        }

        /// <summary>
        /// This event is called by the session object to generate event ids that are unique
        ///   within the session.  Each session is assigned a contiguous id space.  If you
        ///   desire a unique id for each event in sequential order, simply add one to the 
        ///   id assigned to the base event of a session.
        /// </summary>
        public event GenerateEventId OnGenerateEventId;

        /// <summary>
        /// This event is called by the session if something occurs that implies the session
        ///   should be closed.
        /// </summary>
        public event SessionClose OnCloseSession;
    }
    #endregion

    #region WampSessionFactory
    /// <summary>
    /// WampSessionFactory - Class template that inherits IWampSessionFactory interface.
    /// This class abstracts away the need to promote shared pointers across the DLL boundary.
    /// </summary>
    /// <typeparam name="TCustomWampSession">Generic customer/client derivation of WampSession
    ///     class</typeparam>
    public class WampSessionFactory<TCustomWampSession> : IWampSessionFactory
    {
        /// <summary>
        /// Simply returns contained type
        /// </summary>
        /// <param name="encoding"></param>
        /// <returns>new WampSession instance of type TCustomWampSession</returns>
        public WampSession GetWampSession(WampEncoding encoding)
        {
            // Reflection picks a constructor taking a WampEncoding; a missing one throws
            // MissingMethodException, and a type that is not a WampSession fails the cast.
            return (WampSession)Activator.CreateInstance(typeof(TCustomWampSession), encoding);
        }
    }
    #endregion
}
