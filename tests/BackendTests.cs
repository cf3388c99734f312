/*
 * Runs a backend process on a free local port for each test and talks to it over HTTP with JSON
 * messages that carry a session state and base64 data. Exchange plays the applet side of a
 * four-step handshake to obtain the backend's CA certificate. The provisioning test then checks
 * that the default SGX provider receives one blob per configured web URL, each holding a
 * certificate issued by that CA.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web.Script.Serialization;
using BCAXInterface;
using Xunit;

public class BackendTests : IDisposable
{
    /// <summary>
    /// FreePort is read before the constructor runs, so the backend and every request use the same
    /// port.
    /// </summary>
    readonly int port = ProgramProcess.FreePort();
    readonly ProgramProcess backend;
    readonly HttpClient client = new HttpClient();
    readonly JavaScriptSerializer json = new JavaScriptSerializer();

    public BackendTests()
    {
        backend = ProgramProcess.Backend(port, "https://shop.example", "https://bank.example");
    }

    public void Dispose()
    {
        backend.Dispose();
    }

    HttpResponseMessage Post(object sigma)
    {
        return client.PostAsync("http://127.0.0.1:" + port + "/", new StringContent(json.Serialize(sigma), Encoding.UTF8, "application/json")).Result;
    }

    System.Collections.Generic.Dictionary<string, object> Answer(HttpResponseMessage response)
    {
        Assert.True(response.IsSuccessStatusCode);
        return json.Deserialize<System.Collections.Generic.Dictionary<string, object>>(response.Content.ReadAsStringAsync().Result);
    }

    // The applet's side of the exchange; returns the CA certificate (M4).
    X509Certificate2 Exchange()
    {
        // S1 is 16 random bytes taken from a new Guid. The reply to state 1 must be state 2,
        // carrying S2 and the session id that the state 3 post repeats.
        byte[] s1 = Guid.NewGuid().ToByteArray();
        var second = Answer(Post(new { sessionstate = 1, data = Convert.ToBase64String(s1) }));
        Assert.Equal(2, second["sessionstate"]);
        // M3 is SHA-256 over S1 followed by S2. The state 4 reply carries the CA certificate in
        // DER form.
        byte[] m3 = SHA256.Create().ComputeHash(s1.Concat(Convert.FromBase64String((string)second["data"])).ToArray());
        var fourth = Answer(Post(new { sessionid = second["sessionid"], sessionstate = 3, data = Convert.ToBase64String(m3) }));
        Assert.Equal(4, fourth["sessionstate"]);
        return new X509Certificate2(Convert.FromBase64String((string)fourth["data"]));
    }

    [Fact]
    public void ProvisioningGivesOneBlobPerWebUrlWhoseCertificateTheCaIssued()
    {
        // The raw data of the subject key identifier extension is a DER octet string: tag 4, a
        // length, then the key identifier.
        byte[] caKeyId = Exchange().Extensions["2.5.29.14"].RawData;
        string rest = "http://127.0.0.1:" + port, providers = rest + "/SPECloudService/v2/biorka/providers";
        using (var manager = new FactorManager())
        using (var provider = manager.GetDefaultSgxProvider())
        {
            provider.Provision(rest, providers, Convert.ToBase64String(caKeyId));
            Assert.Equal(new[] { "https://bank.example", "https://shop.example" }, provider.BlobList.Select(b => b.Url).OrderBy(u => u));
            foreach (var blob in provider.BlobList)
            {
                Assert.True(provider.IsTokenValid(blob.Token));
                Assert.False(string.IsNullOrEmpty(blob.TokenId));
                // The authority key identifier is a sequence; dropping its first two bytes (tag
                // and length) leaves a context tag, a length and the key identifier. Replacing
                // that tag with 4 makes it byte-equal to the CA's subject key identifier, provided
                // it holds only the key identifier.
                byte[] authorityKeyId = new X509Certificate2(Convert.FromBase64String(blob.Certificate)).Extensions["2.5.29.35"].RawData.Skip(2).ToArray();
                authorityKeyId[0] = 4;
                Assert.Equal(caKeyId, authorityKeyId);
            }

            // Provisioning again with a key identifier that is not the CA's leaves the same
            // provider's list empty, so blobs from the earlier run are not kept.
            provider.Provision(rest, providers, Convert.ToBase64String(new byte[22]));
            Assert.Empty(provider.BlobList);
        }
    }
}
