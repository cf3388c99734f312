using System;
using System.Collections.Generic;
using System.Linq;

using Intel.ItaLib;

namespace Intel.Ita
{
    #region Exception classes
    
    // Thrown when attempting to Register an Endpoint which has already been registered
    public class EndpointAlreadyRegistered : SystemException
    {
        /// <summary>
        /// All three exception types derive from SystemException and carry only a message and an
        /// inner exception.
        /// </summary>
        public EndpointAlreadyRegistered() { }

        public EndpointAlreadyRegistered(string message)
            : base(message) { }

        public EndpointAlreadyRegistered(string message, Exception innerException)
            : base(message, innerException) { }

        protected EndpointAlreadyRegistered(System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
            : base(info, context) { }
    }

    // Thrown when registering an Endpoint fails
    public class EndpointRegistrationFailedException : SystemException
    {
        public EndpointRegistrationFailedException() { }

        public EndpointRegistrationFailedException(string message)
            : base(message) { }

        public EndpointRegistrationFailedException(string message, Exception innerException)
            : base(message, innerException) { }

        protected EndpointRegistrationFailedException(System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
            : base(info, context) { }
    }

    // Thrown when Endpoint registration is unavailable
    public class EndpointRegistrationUnavailableException : SystemException
    {
        public EndpointRegistrationUnavailableException() { }

        public EndpointRegistrationUnavailableException(string message)
            : base(message) { }

        public EndpointRegistrationUnavailableException(string message, Exception innerException)
            : base(message, innerException) { }

        protected EndpointRegistrationUnavailableException(System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
            : base(info, context) { }
    }
    #endregion

    /// <summary>
    /// Values are cast directly from the native connection state, so they must keep the native
    /// numbering (0 and 1).
    /// </summary>
    public enum ConnectionState
    {
        NotConnected = 0,
        Connected = 1
    }

    /// <summary>
    /// Any number of instances can exist. Native initialization and the callback wiring are shared
    /// statically and set up only when the first instance is created.
    /// </summary>
    public class ItaService
    {
        #region Public methods and properties

        // These methods/properties provide several different ways to register
        // endpoints with ITA
        public void RegisterEndpoint(string endpoint, string authEndpoint, IHttpTransactionFactory transactionFactory = null, IWampSessionFactory sessionFactory = null)
        {
            // A duplicate is refused before the native registration can change its auth path.
            lock (mRegistrations)
            {
                if (mRegistrations.ContainsKey(endpoint))
                {
                    throw new EndpointAlreadyRegistered();
                }
            }

            // First do the underlying ITA register
            try
            {
                // A nonzero return from the native library means failure.
                if (CsLibWrapper.RegisterCapability(endpoint) != 0)
                {
                    throw new EndpointRegistrationFailedException();
                }
                // Binds the endpoint to its authentication path; the auth endpoint itself must be
                // registered separately with RegisterAuthEndpoint.
                if (CsLibWrapper.RegisterAuthenticationPath(endpoint, authEndpoint) != 0)
                {
                    throw new EndpointRegistrationFailedException();
                }
            }
            catch (Exception)
            {
                // Every failure, including the explicit throws above, ends up as a parameterless
                // EndpointRegistrationFailedException and loses the inner cause.
                throw new EndpointRegistrationFailedException();
            }

            // Now add the I2aService instance to the registered endpoints and factories
            lock (mRegistrations)
            {
                // Checked again, as another thread may have registered the endpoint meanwhile.
                if (mRegistrations.ContainsKey(endpoint))
                {
                    throw new EndpointAlreadyRegistered();
                }
                // The key is the exact string used later for routing; HTTP requests match on the
                // first two path levels after the route is trimmed.
                mRegistrations.Add(endpoint, this);
            }

            lock (mHttpTransactionFactories)
            {
                // A null factory is stored as given, and a request routed here would then fail
                // with NullReferenceException.
                mHttpTransactionFactories.Add(endpoint, transactionFactory);
            }

            lock (mWampSessionFactories)
            {
                // Dictionary.Add throws if this instance already holds the key, even when
                // mRegistrations accepted it.
                mWampSessionFactories.Add(endpoint, sessionFactory);
            }
        }

        public void UnregisterEndpoint(string endpoint)
        {
            CsLibWrapper.UnregisterCapability(endpoint);
            Unregister(endpoint);
            lock (mHttpTransactionFactories)
            {
                mHttpTransactionFactories.Remove(endpoint);
            }
            lock (mWampSessionFactories)
            {
                mWampSessionFactories.Remove(endpoint);
            }
        }

        // Drops the endpoint from the shared registrations when this instance holds it.
        private void Unregister(string endpoint)
        {
            lock (mRegistrations)
            {
                ItaService owner;
                if (mRegistrations.TryGetValue(endpoint, out owner) && owner == this)
                {
                    mRegistrations.Remove(endpoint);
                }
            }
        }


        // These methods/properties provide several different ways to register
        // endpoints with ITA
        public void RegisterAuthEndpoint(string authEndpoint, IAuthTransactionFactory authTransactionFactory)
        {
            lock (mRegistrations)
            {
                if (mRegistrations.ContainsKey(authEndpoint))
                {
                    throw new EndpointAlreadyRegistered("Authentication endpoint already registered");
                }
            }

            // First do the underlying ITA register
            try
            {
                // Native return codes other than 0 mean failure, and the cause is kept as the
                // inner exception.
                if (CsLibWrapper.RegisterCapability(authEndpoint) != 0)
                {
                    throw new EndpointRegistrationFailedException();
                }
            }
            catch (Exception ex)
            {
                throw new EndpointRegistrationFailedException("Failure in RegisterCapability", ex);
            }

            // Now add the I2aService instance to the registered endpoints and factories
            lock (mRegistrations)
            {
                // The auth endpoint shares its key space with the regular endpoints, so the same
                // string cannot serve both roles.
                if (mRegistrations.ContainsKey(authEndpoint))
                {
                    throw new EndpointAlreadyRegistered("Authentication endpoint already registered");
                }
                // Auth requests are routed by exact match on the full resource, with no trimming.
                mRegistrations.Add(authEndpoint, this);
            }

            lock (mHttpTransactionFactories)
            {
                // The lock is taken on the HTTP map while the auth map is being modified.
                mAuthTransactionFactories.Add(authEndpoint, authTransactionFactory);
            }
        }

        public void UnregisterAuthEndpoint(string authEndpoint)
        {
            CsLibWrapper.UnregisterCapability(authEndpoint);
            Unregister(authEndpoint);
            lock (mHttpTransactionFactories)
            {
                mAuthTransactionFactories.Remove(authEndpoint);
            }
        }

        /// <summary>
        /// Receives the state already cast to this namespace's ConnectionState.
        /// </summary>
        public delegate void ConnectionStateChangeHandler(ConnectionState State);

        public event ConnectionStateChangeHandler OnConnectionStateChange;
        /// <summary>
        /// Read from the native library on every access; nothing is cached.
        /// </summary>
        public ConnectionState ConnectionState 
        { 
            get 
            { 
                // Assumes the native value is 0 or 1; any other value casts to an unnamed enum
                // value.
                return (ConnectionState)CsLibWrapper.GetConnectionState(); 
            }
        }
        #endregion

        #region Private methods and properties

        /// <summary>
        /// Construction order matters: the library is initialized and every static callback is
        /// attached only for the first live instance.
        /// </summary>
        public ItaService()
        {
            lock (mInstances)
            {
                if (ItaService.mInstances.Count == 0)
                {
                    // Runs before any callback is attached.
                    CsLibWrapper.InitializeIta();
                    CsLibWrapper.OnConnStateChange += InternalStaticConnectionStateChange;
                    CsLibWrapper.OnProcessHttpRequest += InternalStaticProcessHttpRequest;
                    CsLibWrapper.OnProcessAuthTokenRequest += InternalStaticProcessAuthenticationRequest;
                    CsLibWrapper.OnWampConnectionInit += InternalStaticProcessWampConnectionInit;
                    CsLibWrapper.OnWampMsgReceive += InternalStaticProcessWampMsgReceive;
                    CsLibWrapper.OnWampConnectionFinalize += InternalStaticProcessWampConnectionFinalize;
                } 
                // Added under the same lock, so a concurrent second constructor always sees a
                // count of at least 1. The list holds it weakly, so an abandoned instance is
                // finalized.
                mSelf = new WeakReference(this);
                ItaService.mInstances.Add(mSelf);
            }
        }

        /// <summary>
        /// Runs on the finalizer thread at a time the garbage collector chooses.
        /// </summary>
        ~ItaService()
        {
            lock (mInstances)
            {
                ItaService.mInstances.Remove(mSelf);
                // Only the last instance tears down the library and detaches the handlers that
                // the first instance attached, so a later first instance attaches them once.
                if (ItaService.mInstances.Count == 0)
                {
                    CsLibWrapper.FinalizeIta();
                    CsLibWrapper.OnConnStateChange -= InternalStaticConnectionStateChange;
                    CsLibWrapper.OnProcessHttpRequest -= InternalStaticProcessHttpRequest;
                    CsLibWrapper.OnProcessAuthTokenRequest -= InternalStaticProcessAuthenticationRequest;
                    CsLibWrapper.OnWampConnectionInit -= InternalStaticProcessWampConnectionInit;
                    CsLibWrapper.OnWampMsgReceive -= InternalStaticProcessWampMsgReceive;
                    CsLibWrapper.OnWampConnectionFinalize -= InternalStaticProcessWampConnectionFinalize;
                }
            }
        }

        /**********************************************************************
         * ItaService Class level items (ie: shared amongst all ItaService class
         * instances).  All class level methods are either delegate callbacks
         * expected by the Ita layer or internal helper methods for the other
         * static methods and callback handlers.
         *********************************************************************/
        private void InternalConnectionStateChange(ConnectionState state)
        {
            // The instance-level helper that raises OnConnectionStateChange.
            if (OnConnectionStateChange != null)
            {
                OnConnectionStateChange(state);
            }
        }

        private static void InternalStaticConnectionStateChange(Intel.ItaLib.ConnectionState state)
        {
            List<ItaService> connCallbackInstances;

            // Copy the instances list so we don't hold onto the lock while
            // sending messages to the app
            lock (mInstances)
            {
                // Takes a snapshot so handlers can create or drop instances without deadlocking on
                // mInstances.
                connCallbackInstances = ItaService.mInstances.Select(instance => instance.Target as ItaService).Where(instance => instance != null).ToList();
            }

            foreach (ItaService I2a in connCallbackInstances)
            {
                // Each instance gets the same state value, cast by number from the native enum.
                if (I2a.OnConnectionStateChange != null)
                {
                    I2a.OnConnectionStateChange((ConnectionState)state);
                }
            }

            // If ITA connection is lost, close all existing wamp sessions
            if ((ConnectionState)state == ConnectionState.NotConnected)
            {
                // A copy taken under the lock is enumerated. Closed sessions are not removed from
                // the maps here.
                List<WampSession> sessions;
                lock (mWampSessions)
                {
                    sessions = new List<WampSession>(mWampSessions.Values);
                }
                foreach (WampSession session in sessions)
                {
                    session.CloseSession("Connection closed");
                }
            }
        }

        // Turns a string with an arbitrary number of newline separated key/value pairs into 
        // a list of KeyValuePair<string, string>  Used to convert the Headers string parameter
        // of http request callbacks from the Ita layer.
        private static List<KeyValuePair<string, string>> HeadersFromString(string headers)
        {
            // Parses "Name: Value" lines from the raw header string.
            var headerList = new List<KeyValuePair<string, string>>();
            var linefeed = new[] { '\r', '\n' };
            // Splitting on CR and LF separately turns each CRLF into an empty entry; empty entries
            // have no colon and are dropped.
            foreach (var line in headers.Split(linefeed))
            {
                var splitChar = new[] { ':' };
                // the headers are <name>: <value> pairs.  Split name/value first
                var fields = line.Split(splitChar, 2);

                // make sure we got both a name and value since we'll drop empty
                // strings and the final carriage return/line feed combo
                if (fields.Length == 2)
                {
                    // Neither the name nor the value is trimmed, so the value keeps its leading
                    // space.
                    headerList.Add(new KeyValuePair<string, string>(fields[0], fields[1]));
                }
            }

            return headerList;
        }

        /// <summary>
        /// Returns the first two '/'-separated segments, e.g. "a/b/c" gives "a/b"; input without a
        /// '/' throws.
        /// </summary>
        private static string getDestinationFromUri(string Uri)
        {
            string[] split = Uri.Split(new char[] { '/' });
            if (split.Count() < 2)
            {
                throw new SystemException("Invalid URI Received");
            }

            return split[0] + "/" + split[1];
        }

        // Used in for authentication requests
        private static int InternalStaticProcessAuthenticationRequest(ulong RequestId, string VerbIn, string ResourceIn, string HeadersIn, string ContentIn)
        {
            // Auth lookups use the full resource string with no trimming.
            Dictionary<string, ItaService> copyRegistrations;

            // Copy the registrations map rather than hold onto the lock while
            // sending messages to the app
            lock (mRegistrations)
            {
                // The copy is taken so the application is called without holding the registrations
                // lock.
                copyRegistrations = new Dictionary<string, ItaService>(ItaService.mRegistrations);
            }
            // An unregistered resource is ignored and still returns 0, so the native side gets no
            // response.
            if (copyRegistrations.ContainsKey(ResourceIn))
            {
                // The key exists in mRegistrations, but if it was registered through
                // RegisterEndpoint rather than RegisterAuthEndpoint it is missing from the auth
                // factory map, and the lookup there throws.
                copyRegistrations[ResourceIn].InternalProcessAuthenticationRequest(RequestId, VerbIn, ResourceIn, HeadersIn, ContentIn);
            }
            
            // Always reports success to the native layer, even when no handler ran.
            return 0;
        }

        // Used in internal stage for http requests
        private static void InternalStaticProcessHttpRequest(ulong RequestId, string VerbIn, string ResourceIn, string HeadersIn, string ContentIn)
        {
            Dictionary<string, ItaService> copyRegistrations;

            // Copy the registrations map rather than hold onto the lock while
            // sending messages to the app
            lock (mRegistrations)
            {
                copyRegistrations = new Dictionary<string, ItaService>(ItaService.mRegistrations);
            }

            // thin the route
            String resourceRoute = ResourceIn;

            // Search for the end of the first routing level.  If another '/' follows it,
            // strip everything from that '/' on.  This is required to support multi-level
            // request RESTful endpoints.
            //
            // Search for '/' after index 0
            int foundIndex = resourceRoute.IndexOf(@"/");

            // Continue if found subsequent '/'
            if (foundIndex > 0)
            {
                // Measures the length of the second segment, e.g. for "svc/items/42" foundIndex=3
                // and strlen=5.
                int strlen = resourceRoute.Substring(foundIndex + 1).IndexOf("/");
                if (strlen > 0)
                {
                    // terminate target key substring
                    resourceRoute = resourceRoute.Substring(0, foundIndex + 1 + strlen);
                }
            }

            // Now check for query character '?'
            foundIndex = resourceRoute.IndexOf("?");

            // Continue if found '?'
            if (foundIndex > 0)
            {
                // Removes a query string, e.g. "svc/items?x=1" becomes "svc/items". This runs
                // after path trimming, so a '?' that was inside a removed level has already gone.
                resourceRoute = resourceRoute.Substring(0, foundIndex);
            }

            // An unmatched route gets no response at all.
            if (copyRegistrations.ContainsKey(resourceRoute))
            {
                // The trimmed route selects the factory, while the handler is given the untrimmed
                // resource.
                copyRegistrations[resourceRoute].InternalProcessHttpRequest(RequestId, VerbIn, ResourceIn, HeadersIn, ContentIn, resourceRoute);
            }
        }

        /// <summary>
        /// Captures the native request id so a response can be matched to its request, including
        /// one sent asynchronously.
        /// </summary>
        private class InternalSendHttpResponseAcceptor
        {
            private UInt64 mRequestId;

            public InternalSendHttpResponseAcceptor(UInt64 requestId)
            {
                mRequestId = requestId;
            }

            public void SendHttpResponse(HttpResponse response)
            {
                // Only string-content responses can be sent; any other type throws on the thread
                // that sent the response.
                if (response as HttpResponse<string> != null)
                {
                    var strResponse = response as HttpResponse<string>;
                    CsLibWrapper.SendHttpResponse(mRequestId, strResponse.StatusCode, Helpers.HeadersToString(strResponse.Headers), strResponse.Content);
                }
                else
                {
                    throw new SystemException("Unexpected Http Response Type");
                }
            }
        }

        // Internal method to process http requests.  Requests come relatively continously, so avoid locking things
        // up and/or taking too long, etc.  Makes an internal call to obtain the HttpTransaction with the user's code
        // and dispatches the request.
        private void InternalProcessHttpRequest(UInt64 RequestId, string VerbIn, string ResourceIn, string HeadersIn, string ContentIn, string CroppedUri)
        {
            // A route without an HTTP factory, or one whose transaction is not
            // HttpTransaction<string>, is answered 404.
            IHttpTransactionFactory factory;
            mHttpTransactionFactories.TryGetValue(CroppedUri, out factory);
            var session = factory?.GetHttpTransaction() as HttpTransaction<string>;
            if (session == null)
            {
                CsLibWrapper.SendHttpResponse(RequestId, 404, String.Empty, String.Empty);
                return;
            }
            var responseAcceptor = new InternalSendHttpResponseAcceptor(RequestId);
            // Subscribed before processing begins, so a synchronous response is not lost.
            session.SendHttpResponse += responseAcceptor.SendHttpResponse;

            var request = new HttpRequest<string>();

            request.Content = ContentIn;
            request.Verb = VerbIn;
            request.Headers = HeadersFromString(HeadersIn);
            request.Uri = ResourceIn;

            // May respond during this call or later; nothing here waits for the response.
            session.ProcessHttpRequest(request);
        }
    
        /// <summary>
        /// Holds the request id for a response that may be sent asynchronously.
        /// </summary>
        private class InternalSendAuthResponseAcceptor
        {
            private UInt64 mRequestId;

            public InternalSendAuthResponseAcceptor(UInt64 requestId)
            {
                mRequestId = requestId;
            }

            public void SendAuthResponse(AuthResponse response)
            {
                // Only AuthResponse<string> is sent; any other type throws.
                if (response as AuthResponse<string> != null)
                {
                    var strResponse = response as AuthResponse<string>;
                    CsLibWrapper.SendAuthenticationResponse(mRequestId, strResponse.StatusCode, Helpers.HeadersToString(strResponse.Headers), strResponse.Content);
                }
                else
                {
                    throw new SystemException("Unexpected Auth Response Type");
                }
            }
        }

        // Internal method to process authentication requests.  Requests come relatively continously, so avoid locking things
        // up and/or taking too long, etc.  Makes an internal call to obtain the AuthTransaction with the user's code
        // and dispatches the request.
        private void InternalProcessAuthenticationRequest(UInt64 RequestId, string VerbIn, string ResourceIn, string HeadersIn, string ContentIn)
        {
            // A resource present in mRegistrations but absent from the auth map throws
            // KeyNotFoundException here.
            var session = mAuthTransactionFactories[ResourceIn].GetAuthTransaction() as AuthTransaction<string>;
            var responseAcceptor = new InternalSendAuthResponseAcceptor(RequestId);
            // The acceptor is attached before ProcessAuthRequest, so an immediate response still
            // reaches the native layer.
            session.SendAuthResponse += responseAcceptor.SendAuthResponse;

            var request = new AuthRequest<string>();

            request.Content = ContentIn;
            request.Verb = VerbIn;
            request.Headers = HeadersFromString(HeadersIn);
            request.Uri = ResourceIn;

            session.ProcessAuthRequest(request);
        }

        /// <summary>
        /// Per-session id generator and sender.
        /// </summary>
        private class InternalWampCallbacks
        {
            private UInt64 mBaseId;
            private UInt64 mNextEventId;
            private WampEncoding mEncoding;
            private UInt64 mSessionId;

            public InternalWampCallbacks(UInt64 BaseId, WampEncoding Encoding, UInt64 SessionId)
            {
                this.mBaseId = BaseId;
                this.mEncoding = Encoding;
                this.mSessionId = SessionId;
                // Event ids start one above the base id, e.g. base 1000 gives 1001, 1002 and so
                // on.
                mNextEventId = mBaseId + 1;
            }

            public void SendMessage(IWampMessage msg)
            {
                var jsonMsg = msg as WampMessageJson;
                if (jsonMsg != null)
                {
                    CsLibWrapper.SendWampMessage(mSessionId, jsonMsg.Json);
                }
                else
                {
                    throw new SystemException("Unexpected Message Type");
                }
            }

            public UInt64 GenerateEventId()
            {
                // Locking makes the increment atomic across threads.
                lock (this)
                {
                    return mNextEventId++;
                }
            }
        }

        /// <summary>
        /// Always creates sessions with Json encoding; the native Encoding and BaseId arguments are
        /// not used.
        /// </summary>
        private int InternalProcessWampConnectionInit(UInt64 SessionId, uint Encoding, UInt64 BaseId, string Entity)
        {
            WampEncoding encoding = WampEncoding.Json;
            bool foundSession;
            lock (mWampSessions)
            {
                // Checked under the lock, but the lock is released before Add, so two inits racing
                // on the same id make Add throw.
                foundSession = mWampSessions.ContainsKey(SessionId);
            }

            // Not sure what error to return here, but this "shouldn't" happen anyway, so don't
            // worry about it too much.
            if (foundSession)
            {
                // A duplicate session id keeps the existing session and reports success.
                return 0;
            }

            // Entity is the exact registered key; an endpoint without a session factory opens no
            // session.
            IWampSessionFactory factory;
            if (!mWampSessionFactories.TryGetValue(Entity, out factory) || factory == null)
            {
                return 1;
            }
            WampSession session = factory.GetWampSession(encoding);
            // Must be wired before the session goes into the maps and can receive messages,
            // because OnSendMessage throws when nothing has subscribed.
            session.ProcessSendMessage += ItaService.InternalStaticProcessWampMsgSend;

            lock (mWampSessions)
            {
                mWampSessions.Add(SessionId, session);
                // The reverse map lets outgoing messages find their native session id.
                mWampSessionsReverse.Add(session, SessionId);
            }
            return 0;
        }

        private static int InternalStaticProcessWampConnectionFinalize(UInt64 SessionId, string Details, string Reason)
        {
            // The session leaves both maps when its connection finalizes.
            lock (mWampSessions)
            {
                WampSession session;
                if (mWampSessions.TryGetValue(SessionId, out session))
                {
                    mWampSessions.Remove(SessionId);
                    mWampSessionsReverse.Remove(session);
                }
            }
            return 0;
        }

        private static int InternalStaticProcessWampMsgReceive(UInt64 SessionId, uint Length, string Message)
        {
            WampSession session;
            lock (mWampSessions)
            {
                // Messages for an unknown session are discarded and report success.
                if (!mWampSessions.TryGetValue(SessionId, out session))
                {
                    return 0;
                }
            }
            var jsonMsg = new WampMessageJson(Message);
            // Called outside the lock so a handler can send messages without deadlocking.
            session.ReceiveMessage(jsonMsg);
            return 0;
        }

        private static void InternalStaticProcessWampMsgSend(WampSession session, IWampMessage msg)
        {
            UInt64 SessionId = 0;
            lock (mWampSessions)
            {
                // A session that is not in the reverse map cannot send, and its message is
                // dropped.
                if (!mWampSessionsReverse.TryGetValue(session, out SessionId))
                {
                    return;
                }
            }

            var jsonMsg = msg as WampMessageJson;
            // Non-JSON messages are dropped silently, unlike the InternalWampCallbacks send path,
            // which throws.
            if (jsonMsg == null)
            {
                return;
            }

            CsLibWrapper.SendWampMessage(SessionId, jsonMsg.Json);
                        
        }

        private static int InternalStaticProcessWampConnectionInit(UInt64 SessionId, uint Encoding, UInt64 BaseId, string Endpoint)
        {
            Dictionary<string, ItaService> copyOfRegistrations;

            lock (mRegistrations)
            {
                copyOfRegistrations = new Dictionary<string, ItaService>(ItaService.mRegistrations);
            }

            // Parse the resource route from long resource uri
            var resourceRoute = Endpoint;
            // Matches either the exact key or a key followed by '/'. When two registered keys both
            // match, e.g. "a" and "a/b" for "a/b/c", the longer one is taken.
            var Entity = copyOfRegistrations.Keys.Where(key => resourceRoute == key || resourceRoute.StartsWith(key + "/")).OrderByDescending(key => key.Length).FirstOrDefault();
            if (Entity != null)
            {
                // Passes the matched key rather than the full URI, so the factory lookup uses the
                // registered endpoint.
                copyOfRegistrations[Entity].InternalProcessWampConnectionInit(SessionId, Encoding, BaseId, Entity);
            }

            // Always returns 0, even when no endpoint matched.
            return 0;
        }
        // Global state kept at the class level.
        private static Dictionary<UInt64, WampSession> mWampSessions = new Dictionary<UInt64, WampSession>();
        /// <summary>
        /// Keyed by session reference using the session's default equality; a session type that
        /// overrides Equals or GetHashCode changes how it is found.
        /// </summary>
        private static Dictionary<WampSession, UInt64> mWampSessionsReverse = new Dictionary<WampSession, UInt64>();
        /// <summary>
        /// Static and shared across instances, so an endpoint key is unique process-wide.
        /// </summary>
        private static Dictionary<string, ItaService> mRegistrations = new Dictionary<string, ItaService>();

        // List of instances of this class type.  Use it to dispatch class level
        // events to all instances
        private static List<WeakReference> mInstances = new List<WeakReference>();

        // This instance's entry in mInstances.
        private WeakReference mSelf;

        /**********************************************************************
         * Instance level items.  All instance methods are either factory classes
         * to encapsulate registrations from the app
         *********************************************************************/

        // Maps endpoints to transaction factories for the endpoints.  There is
        // probably no real need to have a separate authentication transaction map
        // as the authentication and http endpoint types must be known at registration 
        // time.
        private Dictionary<string, IHttpTransactionFactory> mHttpTransactionFactories = new Dictionary<string, IHttpTransactionFactory>();
        /// <summary>
        /// Keys here are auth endpoints, a subset of this instance's mRegistrations keys.
        /// </summary>
        private Dictionary<string, IAuthTransactionFactory> mAuthTransactionFactories = new Dictionary<string, IAuthTransactionFactory>();
        /// <summary>
        /// Keys may hold null values when the endpoint was registered without a session factory.
        /// </summary>
        private Dictionary<string, IWampSessionFactory> mWampSessionFactories = new Dictionary<string, IWampSessionFactory>();
        #endregion
    }
}
