using System;
using System.Collections.Generic;

namespace Intel.Ita
{
    #region Http Structures

    /// <summary>
    /// Abstract HTTP request template
    /// </summary>
    public abstract class HttpRequest
    {
        /// <summary>
        /// Request verb, resource and headers as parsed from the native callback.
        /// </summary>
        public string Verb;
        /// <summary>
        /// The full incoming resource, not the trimmed route used to find the factory.
        /// </summary>
        public string Uri;
        /// <summary>
        /// Parsed from the raw header string; lines without a colon are dropped, and the value
        /// keeps any leading space after the colon.
        /// </summary>
        public List<KeyValuePair<string, string>> Headers;
    }

    /// <summary>
    /// Strongly typed HTTP request.  Leverage's developer C# language support for collections and strings
    /// to reduce HTTP request processing effort.
    /// </summary>
    /// <typeparam name="TEncoding">Request encoding type; e.g. string for ANSI encoded text or List<Byte> for binary</typeparam>
    public class HttpRequest<TEncoding> : HttpRequest
    {
        /// <summary>
        /// The service only builds HttpRequest&lt;string&gt;, so only HttpTransaction&lt;string&gt;
        /// derivations are served.
        /// </summary>
        public TEncoding Content;
    }

    /// <summary>
    /// Abstract HTTP response template
    /// </summary>
    public abstract class HttpResponse
    {
        /// <summary>
        /// UInt16 fits every HTTP status code and is forwarded as-is.
        /// </summary>
        public UInt16 StatusCode;
        /// <summary>
        /// Pre-allocated so handlers can append headers directly; each pair is serialized as "Key:
        /// Value\n".
        /// </summary>
        public List<KeyValuePair<string, string>> Headers = new List<KeyValuePair<string, string>>();
    }

    /// <summary>
    /// Strongly typed HTTP response.  Leverage's developer C# language support for collections and strings
    /// to reduce HTTP request processing effort.
    /// </summary>
    /// <typeparam name="TEncoding">Response encoding type; e.g. string for ANSI encoded text or List<Byte> for binary</typeparam>
    public class HttpResponse<TEncoding> : HttpResponse
    {
        /// <summary>
        /// Must be HttpResponse&lt;string&gt;; the service's acceptor throws on any other response
        /// type.
        /// </summary>
        public TEncoding Content;
    }

    #endregion

    #region HttpTransaction Factory, Base classes and Interfaces

    /// <summary>
    /// HttpTransaction Abstract Base Class
    ///     Serves as an abstract base class used by ItaHttp to create custom HttpTransaction Instances.
    /// </summary>
    public abstract class HttpTransaction<TRequestEncoding> : IHttpTransaction
    {
        /// <summary>
        /// Type definitions.  These are the message types that cross the API boundary.  HttpTransaction<T> is the
        /// abstract base class that that custom HTTP requests inherit from.
        /// </summary>
        public delegate void HttpResponseHandler(HttpResponse response);

        /// <summary>
        /// Event delegate members.  These enable registration of completion
        /// handlers for the asynchronous portions of the HttpTransaction.
        /// </summary>
        public event HttpResponseHandler SendHttpResponse;

        /// <summary>
        /// Invoked when response has been generated.
        /// </summary>
        /// <param name="response">Http response structure.  This structure
        ///     specifies the HTTP status code, response headers and response content
        ///     to be returned to the HTTP source.</param>
        protected void OnSendHttpResponse(HttpResponse response)
        {
            // A response with no subscribed acceptor is discarded and never reaches the client.
            if (SendHttpResponse != null)
            {
                // Synchronous call into the acceptor, which sends straight to the native layer.
                SendHttpResponse(response);
            }
        }

        /// <summary>
        /// To be implemented by derived class.  Upon invocation, the HttpTransaction instance
        /// will parse the Http request (see request structure) and either
        /// return success/failure, synchronously, or asynchronously for requests
        /// laced with blocking operations.
        /// </summary>
        /// <param name="request">Http request structure.  This structure
        ///     contains the HTTP method (Verb); the resource token (Uri); query string
        ///     (if provisioned), the headers that were passed in the request and
        ///     the content of the message.</param>
        public abstract void ProcessHttpRequest(HttpRequest<TRequestEncoding> request);
    }

    /// <summary>
    /// HttpTransactionFactory - Class template that inherits IHttpTransactionFactory interface.
    /// This class abstracts away the need to promote shared pointers across the DLL boundary.
    /// </summary>
    /// <typeparam name="TCustomHttpTransaction">Generic customer/client derivation of HttpTransaction
    ///     class</typeparam>
    public class HttpTransactionFactory<TCustomHttpTransaction> : IHttpTransactionFactory
    {
        /// <summary>
        /// Simply returns contained type
        /// </summary>
        /// <returns>new HttpTransaction instance of type TCustomHttpTransaction</returns>
        public IHttpTransaction GetHttpTransaction()
        {
            // Requires a public parameterless constructor; the cast fails at run time if the type
            // does not implement IHttpTransaction. A fresh transaction is created per request.
            return (IHttpTransaction)Activator.CreateInstance<TCustomHttpTransaction>();
        }
    }
    #endregion
}
