// Replacement for the backend server (Provisioner.BackendServer, the ISABackEndUrl setting) that
// the payment applet provisioning and SgxProvider.Provision talk to. It listens on loopback:
//   IsaBackend <port> <web URL>...
// It keeps its CA and its secret key in files beside the program (state/), so restarts keep them.
//   POST /  (SigmaInfo {sessionid, sessionstate, data})
//       state 1 carries S1: the answer is a new session id, state 2 and a random S2;
//       state 3 carries M3 = SHA-256(S1 || S2) for that session: the answer is state 4 and
//       M4 = the CA certificate (DER). An unknown session or a wrong M3 is refused (403).
//   GET /SPECloudService/v2/biorka/providers?authorityKeyId=<base64 of the CA's SKI extension>
//       the provider ids, one per web URL; any other authority key id is refused (403).
//   GET /SPECloudService/v2/biorka/secretinfo/<provider id>
//       SecretKeyInfo {WebUrl, TokenId, Secret, Certificate}: the secret is HMAC-SHA256(secret
//       key, web URL), the certificate is issued by the CA for a year.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

class IsaBackend
{
    const string ProvidersPath = "/SPECloudService/v2/biorka/providers";
    const string SecretInfoPath = "/SPECloudService/v2/biorka/secretinfo/";

    readonly X509Certificate2 m_Ca;
    readonly byte[] m_SecretKey;
    readonly string[] m_WebUrls;
    readonly ConcurrentDictionary<string, byte[]> m_Sessions = new ConcurrentDictionary<string, byte[]>();

    static void Main(string[] args)
    {
        int port = 0;
        if (args.Length < 1 || !int.TryParse(args[0], out port))
        {
            Console.Error.WriteLine("usage: IsaBackend <port> <web URL>...");
            Environment.Exit(2);
        }
        var backend = new IsaBackend(Path.Combine(AppContext.BaseDirectory, "state"), args.Skip(1).ToArray());
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        Console.WriteLine("IsaBackend listening on http://127.0.0.1:" + port + "/ for " + string.Join(", ", backend.m_WebUrls));
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            System.Threading.Tasks.Task.Run(() => backend.Serve(context));
        }
    }

    IsaBackend(string stateDir, string[] webUrls)
    {
        m_WebUrls = webUrls;
        Directory.CreateDirectory(stateDir);
        string caFile = Path.Combine(stateDir, "ca.pfx"), keyFile = Path.Combine(stateDir, "secret.key");
        if (!File.Exists(caFile))
        {
            File.WriteAllBytes(caFile, NewCa().Export(X509ContentType.Pfx));
            File.WriteAllBytes(keyFile, RandomNumberGenerator.GetBytes(32));
        }
        m_Ca = X509CertificateLoader.LoadPkcs12FromFile(caFile, null);
        m_SecretKey = File.ReadAllBytes(keyFile);
    }

    static X509Certificate2 NewCa()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=IsaBackend CA", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
    }

    string CaKeyId => Convert.ToBase64String(m_Ca.Extensions.OfType<X509SubjectKeyIdentifierExtension>().First().RawData);

    static string ProviderId(string webUrl) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(webUrl)), 0, 8).ToLowerInvariant();

    void Serve(HttpListenerContext context)
    {
        HttpListenerRequest request = context.Request;
        (int status, object body) = (404, null);
        try
        {
            string path = request.Url.AbsolutePath;
            if (request.HttpMethod == "POST" && path == "/")
                (status, body) = Sigma(JsonSerializer.Deserialize<JsonElement>(new StreamReader(request.InputStream).ReadToEnd()));
            else if (request.HttpMethod == "GET" && path == ProvidersPath)
                (status, body) = request.QueryString["authorityKeyId"] == CaKeyId ? (200, m_WebUrls.Select(ProviderId).ToArray()) : (403, null);
            else if (request.HttpMethod == "GET" && path.StartsWith(SecretInfoPath))
                (status, body) = SecretInfo(path.Substring(SecretInfoPath.Length));
        }
        catch (Exception e) when (e is JsonException || e is FormatException || e is InvalidOperationException || e is KeyNotFoundException)
        {
            status = 400;
        }
        Console.WriteLine(request.HttpMethod + " " + request.Url.PathAndQuery + " -> " + status);
        byte[] bytes = body == null ? Array.Empty<byte>() : JsonSerializer.SerializeToUtf8Bytes(body);
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
    }

    (int, object) Sigma(JsonElement sigma)
    {
        int state = sigma.GetProperty("sessionstate").GetInt32();
        byte[] data = Convert.FromBase64String(sigma.GetProperty("data").GetString());
        if (state == 1)
        {
            string sessionId = Guid.NewGuid().ToString("N");
            byte[] s2 = RandomNumberGenerator.GetBytes(32);
            m_Sessions[sessionId] = SHA256.HashData(data.Concat(s2).ToArray());
            return (200, new { sessionid = sessionId, sessionstate = 2, data = Convert.ToBase64String(s2) });
        }
        string id = sigma.TryGetProperty("sessionid", out JsonElement s) ? s.GetString() : null;
        if (state == 3 && id != null && m_Sessions.TryGetValue(id, out byte[] m3) && m3.SequenceEqual(data))
        {
            m_Sessions.TryRemove(id, out _);
            return (200, new { sessionid = id, sessionstate = 4, data = Convert.ToBase64String(m_Ca.RawData) });
        }
        return (403, null);
    }

    (int, object) SecretInfo(string providerId)
    {
        string webUrl = m_WebUrls.FirstOrDefault(url => ProviderId(url) == providerId);
        if (webUrl == null)
            return (404, null);
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=" + providerId, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromSubjectKeyIdentifier(m_Ca.Extensions.OfType<X509SubjectKeyIdentifierExtension>().First()));
        using X509Certificate2 cert = request.Create(m_Ca, DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddYears(1), RandomNumberGenerator.GetBytes(8));
        return (200, new
        {
            WebUrl = webUrl,
            TokenId = providerId,
            Secret = Convert.ToBase64String(HMACSHA256.HashData(m_SecretKey, Encoding.UTF8.GetBytes(webUrl))),
            Certificate = Convert.ToBase64String(cert.RawData)
        });
    }
}
