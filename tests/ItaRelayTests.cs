/*
 * Drives one shared ItaService over loopback HTTP on a fixed port and over raw TCP lines for WAMP
 * sessions, with small echo handlers so each reply shows what the relay passed in. Endpoints are
 * registered per test and removed in finally blocks, because the static service and the static
 * EchoSession.Closed list are shared by every test. CsLibWrapper's static calls and events are
 * used where a test raises a native callback or drops and restores the connection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Intel.Ita;
using Intel.ItaLib;
using Xunit;

/// <summary>
/// Answers 200 with verb, resource and body joined by single spaces, so a GET with no body ends in
/// a trailing space, as in "GET svc/items?x=1 ".
/// </summary>
public class EchoTransaction : HttpTransaction<string>
{
    public override void ProcessHttpRequest(HttpRequest<string> request)
    {
        var response = new HttpResponse<string> { StatusCode = 200, Content = request.Verb + " " + request.Uri + " " + request.Content };
        response.Headers.Add(new KeyValuePair<string, string>("X-Echo", "yes"));
        OnSendHttpResponse(response);
    }
}

public class KeyCheck : AuthTransaction<string>
{
    public override void ProcessAuthRequest(AuthRequest<string> request)
    {
        // A request passes only if some X-Key header trims to "good"; otherwise the 401 body names
        // request.Uri, which the auth test expects to be the auth endpoint "auth/test" rather than
        // the data resource.
        bool good = request.Headers.Any(h => h.Key == "X-Key" && h.Value.Trim() == "good");
        OnSendAuthResponse(new AuthResponse<string> { StatusCode = (ushort)(good ? 200 : 401), Content = good ? "" : "refused " + request.Uri });
    }
}

public class EchoSession : WampSession
{
    /// <summary>
    /// Static and shared by every session and test, so it is locked on each access and cleared
    /// before a test checks it.
    /// </summary>
    public static readonly List<string> Closed = new List<string>();

    public EchoSession(WampEncoding encoding) : base(encoding) { }

    public override void ReceiveMessage(IWampMessage msg)
    {
        OnSendMessage(new WampMessageJson("echo: " + ((WampMessageJson)msg).Json));
    }

    public override void CloseSession(string reason)
    {
        lock (Closed) Closed.Add(reason);
    }
}

// Raises the relay's callbacks as the native library does.
public class RelayCallbacks : CsLibWrapper
{
    /// <summary>
    /// Returns what the relay's init handler returns for the endpoint; the bare-endpoint test
    /// expects 0 when no session factory is registered.
    /// </summary>
    public static int WampInit(string endpoint) { return raise_OnWampConnectionInit(99, 0, 0, endpoint); }
}

public class ItaRelayTests
{
    public static readonly ItaService Ita = new ItaService();
    static readonly HttpClient Client = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:50770/") };

    /// <summary>
    /// Blocks on the response and joins status code and body with a space, so an empty 404 reads
    /// "404 ".
    /// </summary>
    static string Get(string resource, string key = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, resource);
        if (key != null) request.Headers.Add("X-Key", key);
        var response = Client.SendAsync(request).Result;
        return (int)response.StatusCode + " " + response.Content.ReadAsStringAsync().Result;
    }

    /// <summary>
    /// Every endpoint gets the echo transaction factory; unregistering in finally frees the path
    /// even when run throws, so the same name can be registered again.
    /// </summary>
    static void WithEndpoint(string endpoint, string auth, Action run, IWampSessionFactory sessions = null)
    {
        Ita.RegisterEndpoint(endpoint, auth, new HttpTransactionFactory<EchoTransaction>(), sessions);
        try { run(); }
        finally { Ita.UnregisterEndpoint(endpoint); }
    }

    [Fact]
    public void RequestsRouteByTheirFirstTwoLevelsWithoutTheQueryAndKeepTheFullResource()
    {
        WithEndpoint("svc/items", null, () =>
        {
            // The endpoint matches on the first two path levels with the query removed, while the
            // echoed resource keeps deeper levels and the query; "svc/itemsx" and "other/items"
            // differ in a level and get 404.
            Assert.Equal("200 GET svc/items/42/x?y=1 ", Get("svc/items/42/x?y=1"));
            Assert.Equal("200 GET svc/items?x=1 ", Get("svc/items?x=1"));
            var post = Client.PostAsync("svc/items", new StringContent("body")).Result;
            Assert.Equal("POST svc/items body", post.Content.ReadAsStringAsync().Result);
            Assert.Equal("yes", post.Headers.GetValues("X-Echo").Single());
            Assert.Equal("404 ", Get("svc/itemsx"));
            Assert.Equal("404 ", Get("other/items"));
        });
    }

    [Fact]
    public void TheAuthenticationPathLetsARequestThroughOrAnswersForIt()
    {
        Ita.RegisterAuthEndpoint("auth/test", new AuthTransactionFactory<KeyCheck>());
        try
        {
            // The data endpoint names the auth endpoint registered just above, so that one must
            // exist first and is removed last, in the outer finally.
            WithEndpoint("secure/data", "auth/test", () =>
            {
                Assert.Equal("200 GET secure/data/1 ", Get("secure/data/1", "good"));
                Assert.Equal("401 refused auth/test", Get("secure/data/1", "bad"));
            });
        }
        finally { Ita.UnregisterAuthEndpoint("auth/test"); }
    }

    [Fact]
    public void AnUnregisteredEndpointIsNotServedAndCanBeRegisteredAgain()
    {
        WithEndpoint("again/one", null, () => Assert.StartsWith("200", Get("again/one")));
        Assert.Equal("404 ", Get("again/one"));
        WithEndpoint("again/one", null, () => Assert.StartsWith("200", Get("again/one")));
        Assert.Throws<EndpointAlreadyRegistered>(() => WithEndpoint("svc/dup", null, () => Ita.RegisterEndpoint("svc/dup", null)));
    }

    [Fact]
    public void AnEndpointWithoutFactoriesAnswers404AndOpensNoWampSession()
    {
        Ita.RegisterEndpoint("bare/one", null);
        try
        {
            Assert.Equal("404 ", Get("bare/one"));
            Assert.Equal(0, RelayCallbacks.WampInit("bare/one"));
        }
        finally { Ita.UnregisterEndpoint("bare/one"); }
    }

    [Fact]
    public void AnAbandonedServiceIsCollected()
    {
        Assert.Equal(Intel.Ita.ConnectionState.Connected, Ita.ConnectionState);
        var abandoned = new WeakReference(null);
        // The service is created on another thread and only weakly held; after the thread ends, a
        // full collection with finalizers run must find nothing else keeping it reachable.
        var thread = new Thread(() => abandoned.Target = new ItaService());
        thread.Start();
        thread.Join();
        GC.Collect();
        GC.WaitForPendingFinalizers();
        Assert.False(abandoned.IsAlive);
    }

    [Fact]
    public void WampIdsStayRandomWhenDrawnOnSeveralThreads()
    {
        Parallel.For(0, 4, t => { for (int i = 0; i < 200000; i++) Helpers.GenerateRandomWampId(); });
        Assert.Equal(100, Enumerable.Range(0, 100).Select(i => Helpers.GenerateRandomWampId()).Distinct().Count());
    }

    [Fact]
    public void ARegistrationLeftHalfDoneIsRepeatedWhole()
    {
        Ita.RegisterAuthEndpoint("auth/belririxment", new AuthTransactionFactory<KeyCheck>());
        var servicer = new ProviderManager.BelriRixCS.BelriRixServicer();
        servicer.Start(Ita);
        try
        {
            // Polls up to 100 times at 100 ms, about ten seconds, until the servicer's endpoint
            // stops answering 404.
            for (int i = 0; i < 100 && Get("belririxment/getbiometriccaps").StartsWith("404"); i++) Thread.Sleep(100);
            Assert.Equal("500 Device capabilities unavailable", Get("belririxment/getbiometriccaps"));
        }
        finally { servicer.Stop(); }
    }

    static TcpClient OpenWamp(string endpoint, out StreamReader reader, out StreamWriter writer)
    {
        var client = new TcpClient("127.0.0.1", 50771);
        reader = new StreamReader(client.GetStream());
        // AutoFlush sends each line at once; the first line names the endpoint and later lines
        // carry messages, each ending in a bare newline.
        writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\n" };
        writer.WriteLine(endpoint);
        return client;
    }

    [Fact]
    public void AWampSessionIsOpenedAnsweredAndFinalized()
    {
        var finalized = new ManualResetEventSlim();
        WrapperDelegateWampConnectionFinalize onFinalize = (id, details, reason) => { finalized.Set(); return 0; };
        WithEndpoint("wamp/echo", null, () =>
        {
            CsLibWrapper.OnWampConnectionFinalize += onFinalize;
            StreamReader reader; StreamWriter writer;
            using (OpenWamp("wamp/echo/sub", out reader, out writer))
            {
                writer.WriteLine("[1,\"hello\"]");
                Assert.Equal("echo: [1,\"hello\"]", reader.ReadLine());
            }
            // Disposing the client closes the socket; the finalize callback must then fire within
            // five seconds.
            Assert.True(finalized.Wait(5000));
            lock (EchoSession.Closed) EchoSession.Closed.Clear();
            // Restarting the connection after the session was finalized must not close that
            // session again, so Closed stays empty.
            CsLibWrapper.FinalizeIta();
            CsLibWrapper.InitializeIta();
            Assert.Empty(EchoSession.Closed);
        }, new WampSessionFactory<EchoSession>());
        CsLibWrapper.OnWampConnectionFinalize -= onFinalize;
    }

    [Fact]
    public void TheConnectionDroppingClosesTheWampSessions()
    {
        WithEndpoint("wamp/drop", null, () =>
        {
            StreamReader reader; StreamWriter writer;
            using (OpenWamp("wamp/drop", out reader, out writer))
            {
                writer.WriteLine("ping");
                Assert.Equal("echo: ping", reader.ReadLine());
                lock (EchoSession.Closed) EchoSession.Closed.Clear();
                // Dropping the connection while a session is open must mark the service
                // NotConnected, close the session with "Connection closed" and end the client's
                // stream; InitializeIta in finally restores the connection for later tests.
                CsLibWrapper.FinalizeIta();
                try
                {
                    Assert.Equal(Intel.Ita.ConnectionState.NotConnected, Ita.ConnectionState);
                    Assert.Contains("Connection closed", EchoSession.Closed);
                    Assert.Null(reader.ReadLine());
                }
                finally { CsLibWrapper.InitializeIta(); }
            }
            Assert.Equal(Intel.Ita.ConnectionState.Connected, Ita.ConnectionState);
        }, new WampSessionFactory<EchoSession>());
    }
}
