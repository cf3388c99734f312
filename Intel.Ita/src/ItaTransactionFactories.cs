namespace Intel.Ita
{
    #region Transaction Factory Types
    // Factories
    public enum WampEncoding
    {
        /// <summary>
        /// Only Json is ever created or carried end to end.
        /// </summary>
        Json,
        MsgPack
    };
    

    /// <summary>
    /// One transaction is created per request, so implementations return a new instance each time.
    /// </summary>
    public interface IAuthTransactionFactory
    {
        IAuthTransaction GetAuthTransaction();
    }

    /// <summary>
    /// What an authentication transaction factory hands out; the service takes it as an
    /// AuthTransaction&lt;string&gt;.
    /// </summary>
    public interface IAuthTransaction
    {
    }

    /// <summary>
    /// What an HTTP transaction factory hands out; the service takes it as an
    /// HttpTransaction&lt;string&gt;.
    /// </summary>
    public interface IHttpTransaction
    {
    }

    public interface IHttpTransactionFactory
    {
        IHttpTransaction GetHttpTransaction();
    }

    /// <summary>
    /// The service calls this once per new WAMP session, always passing Json.
    /// </summary>
    public interface IWampSessionFactory
    {
        WampSession GetWampSession(WampEncoding encoding);
    }
    #endregion
}
