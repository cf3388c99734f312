/*
 * Runs the payment service as a child process from a temporary copy of its build output, with its
 * configured ports rewritten to free loopback ports, next to a backend process, and shares one
 * PaymentService across all ProviderManagerTests through xUnit's class fixture. Tests call its
 * HTTP endpoints and read the blob files it writes to the machine's blob directory. The restart
 * test leaves the service running again so later tests still find it up.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

// The secure payment service started as README says, against the backend replacement, on free
// loopback ports. The blob directory of the machine is set aside while it runs.
public sealed class PaymentService : IDisposable
{
    public static readonly string BlobDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BelriRix");
    /// <summary>
    /// The machine's blob directory is moved to saved for the run; directory is a fresh temporary
    /// folder for the copied program.
    /// </summary>
    readonly string saved = BlobDirectory + ".saved-by-tests", directory = Path.Combine(Path.GetTempPath(), "pm-" + Guid.NewGuid().ToString("N"));
    readonly int backendPort = ProgramProcess.FreePort(), httpPort = ProgramProcess.FreePort(), wampPort = ProgramProcess.FreePort();
    readonly ProgramProcess backend;
    public ProgramProcess Service;
    public readonly HttpClient Client = new HttpClient();
    public string Endpoints { get { return "http://127.0.0.1:" + httpPort + "/belririxment/"; } }

    public PaymentService()
    {
        // Moved aside before anything starts, so the service provisions into an empty directory
        // and the machine's blobs come back in Dispose.
        if (Directory.Exists(BlobDirectory)) Directory.Move(BlobDirectory, saved);
        // Tests request matches for these two web addresses, and Secret looks up their tokens.
        backend = ProgramProcess.Backend(backendPort, "https://shop.example", "https://bank.example");
        Directory.CreateDirectory(directory);
        foreach (string file in Directory.GetFiles(Path.Combine(ProgramProcess.Root, "ProviderManager/bin/Debug/net48")))
            File.Copy(file, Path.Combine(directory, Path.GetFileName(file)));
        string config = Path.Combine(directory, "ProviderManager.exe.config");
        // The copied config must contain these three literal port numbers; each is replaced by the
        // free port chosen for it.
        File.WriteAllText(config, File.ReadAllText(config).Replace("50780", backendPort.ToString()).Replace("50760", httpPort.ToString()).Replace("50761", wampPort.ToString()));
        Start();
    }

    public void Start()
    {
        Service = new ProgramProcess("mono", "ProviderManager.exe", httpPort, directory, "LANG", "en_US.UTF-8", "BCAENGINE_MATCH_DELAY_MS", "1500");
        // Start itself waits only for the HTTP port; this then waits up to 30 seconds for
        // SgxBlob.json, and half a second more.
        for (int i = 0; i < 300 && !File.Exists(Path.Combine(BlobDirectory, "SgxBlob.json")); i++) Thread.Sleep(100);
        Thread.Sleep(500);
    }

    public void Dispose()
    {
        // Both processes stop before their files go, and the blobs the run wrote are deleted
        // before the saved directory is moved back into place.
        Service.Dispose();
        backend.Dispose();
        Directory.Delete(directory, true);
        if (Directory.Exists(BlobDirectory)) Directory.Delete(BlobDirectory, true);
        if (Directory.Exists(saved)) Directory.Move(saved, BlobDirectory);
    }

    /// <summary>
    /// Finds the TokenId of the blob whose Url equals webUrl, throwing if none does, and asks the
    /// backend for that token's secret.
    /// </summary>
    public string Secret(string webUrl)
    {
        var blobs = JObject.Parse(File.ReadAllText(Path.Combine(BlobDirectory, "SgxBlob.json")))["SgxBlobList"];
        string tokenId = (string)blobs.First(b => (string)b["Url"] == webUrl)["TokenId"];
        return (string)JObject.Parse(Client.GetStringAsync("http://127.0.0.1:" + backendPort + "/SPECloudService/v2/biorka/secretinfo/" + tokenId).Result)["Secret"];
    }

    /// <summary>
    /// Same "status body" format as the other test helpers, relative to the payment endpoints.
    /// </summary>
    public string Send(HttpMethod method, string resource, string content = null)
    {
        var request = new HttpRequestMessage(method, Endpoints + resource);
        if (content != null) request.Content = new StringContent(content);
        var response = Client.SendAsync(request).Result;
        return (int)response.StatusCode + " " + response.Content.ReadAsStringAsync().Result;
    }
}

public class ProviderManagerTests : IClassFixture<PaymentService>
{
    readonly PaymentService service;

    public ProviderManagerTests(PaymentService service)
    {
        this.service = service;
    }

    string RequestMatch(string json)
    {
        return service.Send(HttpMethod.Post, "requestmatch", json);
    }

    static string Session(string answer)
    {
        Assert.StartsWith("200 ", answer);
        // Skips the four characters of "200 " and keeps the query of sessionuri, which later calls
        // append after "?".
        return ((string)JObject.Parse(answer.Substring(4))["sessionuri"]).Split('?')[1];
    }

    [Fact]
    public void OptionsAnswersWithTheCorsHeaders()
    {
        var response = service.Client.SendAsync(new HttpRequestMessage(new HttpMethod("OPTIONS"), service.Endpoints + "requestmatch")).Result;
        Assert.Equal(200, (int)response.StatusCode);
        Assert.Equal("POST, GET, OPTIONS", response.Headers.GetValues("Access-Control-Allow-Methods").Single());
    }

    [Fact]
    public void BiometricCapsListTheEnrolledFingerprintAndTheAppletsDeviceInfo()
    {
        string answer = service.Send(HttpMethod.Get, "getbiometriccaps");
        Assert.StartsWith("200 ", answer);
        var caps = JObject.Parse(answer.Substring(4));
        // The device info must be 16 characters and the only listed unit must have factorType 2
        // and be enrolled.
        Assert.Equal(16, ((string)caps["DeviceInfo"]).Length);
        Assert.Equal("3", (string)caps["SecurityInfo"]);
        Assert.Equal(2, (int)caps["BiometricUnits"].Single()["factorType"]);
        Assert.True((bool)caps["BiometricUnits"].Single()["isEnrolled"]);
    }

    [Fact]
    public void RequestMatchRefusesIncompleteOrUnservedRequests()
    {
        // Missing fields are reported in the order webUrl, Challenge, factorType; a URL not given
        // to the backend or a factor other than FINGERPRINT gets one shared message.
        Assert.Equal("400 Missing webUrl", RequestMatch("{\"Challenge\":\"c\",\"factorType\":\"FINGERPRINT\"}"));
        Assert.Equal("400 Missing Challenge", RequestMatch("{\"webUrl\":\"https://shop.example\",\"factorType\":\"FINGERPRINT\"}"));
        Assert.Equal("400 factorType is Missing or Invalid", RequestMatch("{\"webUrl\":\"https://shop.example\",\"Challenge\":\"c\"}"));
        Assert.Equal("400 Invalid Web URL, Challenge or Factor", RequestMatch("{\"webUrl\":\"https://other.example\",\"Challenge\":\"c\",\"factorType\":\"FINGERPRINT\"}"));
        Assert.Equal("400 Invalid Web URL, Challenge or Factor", RequestMatch("{\"webUrl\":\"https://shop.example\",\"Challenge\":\"c\",\"factorType\":\"FACE\"}"));
    }

    [Fact]
    public void RequestMatchThenGetAssertionGivesTheHmacOfTheChallenge()
    {
        string session = Session(RequestMatch("{\"webUrl\":\"https://shop.example\",\"Challenge\":\"pay 10\",\"factorType\":\"FINGERPRINT\"}"));
        // While the first match is pending, a second request even for another URL gets 409.
        Thread.Sleep(200);
        Assert.Equal("409 Assertion is pending", RequestMatch("{\"webUrl\":\"https://bank.example\",\"Challenge\":\"c\",\"factorType\":\"FINGERPRINT\"}"));
        string answer = service.Send(HttpMethod.Get, "getassertion?" + session);
        Assert.StartsWith("200 ", answer);
        // The assertion must equal HMAC-SHA256 of the UTF-8 challenge, keyed with the
        // base64-decoded secret the backend holds for the URL, in base64.
        byte[] expected = new HMACSHA256(Convert.FromBase64String(service.Secret("https://shop.example"))).ComputeHash(Encoding.UTF8.GetBytes("pay 10"));
        Assert.Equal(Convert.ToBase64String(expected), (string)JObject.Parse(answer.Substring(4))["assertion"]);
    }

    [Fact]
    public void ACancelledMatchHasNoAssertion()
    {
        string session = Session(RequestMatch("{\"webUrl\":\"https://bank.example\",\"Challenge\":\"c\",\"factorType\":\"FINGERPRINT\"}"));
        // After cancel the session has no assertion, and a getassertion without a session query is
        // a 400.
        Assert.StartsWith("200 ", service.Send(HttpMethod.Get, "cancel?" + session));
        Assert.Equal("404 No assertion for this session", service.Send(HttpMethod.Get, "getassertion?" + session));
        Assert.Equal("400 Missing or invalid session", service.Send(HttpMethod.Get, "getassertion"));
    }

    [Fact]
    public void ProvisionedBlobsAreAcceptedAgainAfterARestartUnlessATokenIsForeign()
    {
        string[] blobs = { Path.Combine(PaymentService.BlobDirectory, "AppletBlob.json"), Path.Combine(PaymentService.BlobDirectory, "SgxBlob.json") };
        DateTime[] written = blobs.Select(File.GetLastWriteTimeUtc).ToArray();
        service.Service.Dispose();
        service.Start();
        // Restarting must reuse both blob files unchanged, logging the loading line once for each.
        Assert.Equal(written, blobs.Select(File.GetLastWriteTimeUtc).ToArray());
        lock (service.Service.Output)
            Assert.Equal(2, service.Service.Output.ToString().Split('\n').Count(line => line.Contains("Loading from previously provisioned Blob")));
        string session = Session(RequestMatch("{\"webUrl\":\"https://shop.example\",\"Challenge\":\"c\",\"factorType\":\"FINGERPRINT\"}"));
        Assert.StartsWith("200 ", service.Send(HttpMethod.Get, "getassertion?" + session));

        // A first blob whose token the engine did not seal makes the enclave provision again.
        var stored = JObject.Parse(File.ReadAllText(blobs[1]));
        stored["SgxBlobList"][0]["Token"] = Convert.ToBase64String(new byte[64]);
        File.WriteAllText(blobs[1], stored.ToString());
        written[1] = File.GetLastWriteTimeUtc(blobs[1]);
        service.Service.Dispose();
        service.Start();
        // Waits up to ten seconds for the service to rewrite SgxBlob.json after the token was
        // replaced.
        for (int i = 0; i < 100 && File.GetLastWriteTimeUtc(blobs[1]) == written[1]; i++) Thread.Sleep(100);
        Assert.NotEqual(written[1], File.GetLastWriteTimeUtc(blobs[1]));

        // The later tests meet a service that started with provisioned blobs: Mono's network monitor,
        // detached when a provisioning run ends, can close a descriptor that a later connection reuses.
        service.Service.Dispose();
        service.Start();
    }
}
