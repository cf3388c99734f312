using System;
using System.Collections.Generic;

namespace Intel.Ita
{
    #region Authentication Structures

    /// <summary>
    /// Abstract HTTP request template
    /// </summary>
    public abstract class AuthRequest
    {
        /// <summary>
        /// Request verb, resource and headers come from the native callback; Headers is built by
        /// splitting the raw header string on CR/LF and keeping only lines that contain a colon.
        /// </summary>
        public string Verb;
        /// <summary>
        /// Holds the full resource string as received, including any sub-path or query string;
        /// lookups use only the registered key.
        /// </summary>
        public string Uri;
        /// <summary>
        /// Never null when filled by the service, but may be empty if no header line contained a
        /// colon.
        /// </summary>
        public List<KeyValuePair<string, string>> Headers;
    }

    /// <summary>
    /// Strongly typed HTTP request.  Leverage's developer C# language support for collections and strings
    /// to reduce HTTP authentication processing effort.
    /// </summary>
    /// <typeparam name="TEncoding">Request encoding type; e.g. string for ANSI encoded text or List<Byte> for binary</typeparam>
    public class AuthRequest<TEncoding> : AuthRequest
    {
        /// <summary>
        /// Only string content is produced by the service, so a transaction derived with any other
        /// TRequestEncoding is never handed a request.
        /// </summary>
        public TEncoding Content;
    }

    /// <summary>
    /// Abstract HTTP response template
    /// </summary>
    public abstract class AuthResponse
    {
        /// <summary>
        /// Passed through unchanged as the HTTP status to the native send call.
        /// </summary>
        public UInt16 StatusCode;
        /// <summary>
        /// Initialized so a handler can add headers without allocating; each pair is written as
        /// "Key: Value\n".
        /// </summary>
        public List<KeyValuePair<string, string>> Headers = new List<KeyValuePair<string, string>>();
    }

    /// <summary>
    /// Strongly typed HTTP response.  Leverage's developer C# language support for collections and strings
    /// to reduce HTTP authentication processing effort.
    /// </summary>
    /// <typeparam name="TEncoding">Response encoding type; e.g. string for ANSI encoded text or List<Byte> for binary</typeparam>
    public class AuthResponse<TEncoding> : AuthResponse
    {
        /// <summary>
        /// The service only accepts AuthResponse&lt;string&gt;; any other content type makes the
        /// response acceptor throw.
        /// </summary>
        public TEncoding Content;
    }
    #endregion
    #region AuthTransaction

    /// <summary>
    /// AuthTransaction Abstract Base Class
    ///     Serves as an abstract base class used by ItaAuth to create custom AuthTransaction Instances.
    /// </summary>
    public abstract class AuthTransaction<TRequestEncoding> : IAuthTransaction
    {
        /// <summary>
        /// Type definitions.  These are the message types that cross the API boundary.  AuthTransaction<T> is the
        /// abstract base class that that custom Authentication requests inherit from.
        /// </summary>
        public delegate void AuthResponseHandler(AuthResponse response);

        /// <summary>
        /// Event delegate members.  These enable registration of completion
        /// handlers for the asynchronous portions of the authentication request.
        /// </summary>
        public event AuthResponseHandler SendAuthResponse;

        /// <summary>
        /// To be called by derived class when response has been generated.
        /// </summary>
        /// <param name="response">Authentication response structure.  This structure
        ///     specifies the HTTP status code, response headers and response content
        ///     to be returned to the authentication source.</param>
        protected void OnSendAuthResponse(AuthResponse response)
        {
            // With no subscriber the response is silently dropped, so derived classes must not
            // call this before the service has attached its acceptor.
            if (SendAuthResponse != null)
            {
                // May run on whatever thread the derived class completes on, so asynchronous
                // completion is allowed.
                SendAuthResponse(response);
            }
        }

        /// <summary>
        /// To be implemented by derived class.  Upon invocation, the AuthTransaction instance
        /// will parse the authentication request (see request structure above) and either
        /// return success/failure, synchronously, or asynchronously for requests
        /// laced with blocking operations.
        /// </summary>
        /// <param name="request">Authentication request structure.  This structure
        ///     contains the HTTP method (Verb); the resource token (Uri); query string
        ///     (if provisioned), the headers that were passed in the request and
        ///     the content of the message.</param>
        public abstract void ProcessAuthRequest(AuthRequest<TRequestEncoding> request);
    }

    /// <summary>
    /// AuthTransactionFactory - Class template that inherits IAuthTransactionFactory interface.
    /// This class abstracts away the need to promote shared pointers across the DLL boundary.
    /// </summary>
    /// <typeparam name="TCustomAuthTransaction">Generic customer/client derivation of AuthTransaction
    ///     class</typeparam>
    public class AuthTransactionFactory<TCustomAuthTransaction> : IAuthTransactionFactory
    {
        /// <summary>
        /// Simply returns contained type
        /// </summary>
        /// <returns>new AuthTransaction instance of type TCustomAuthTransaction</returns>
        public IAuthTransaction GetAuthTransaction()
        {
            // Needs a public parameterless constructor, and TCustomAuthTransaction must implement
            // IAuthTransaction or the cast throws at run time; a new instance is made for every
            // request.
            return (IAuthTransaction)Activator.CreateInstance<TCustomAuthTransaction>();
        }
    }
    #endregion
}
