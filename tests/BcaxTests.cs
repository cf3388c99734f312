/*
 * Exercises the BCAX factor manager in-process. One test round-trips a persistent state blob
 * through a file. Others authorise transactions with a token sealed by the default SGX provider,
 * either completed or cancelled, and with an unsealed token. Authorize subscribes to the result
 * and error events of a new transaction provider and hands back whichever one the provider raises
 * first.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using BCAXInterface;
using Xunit;

public class BcaxTests : IDisposable
{
    readonly FactorManager manager = new FactorManager();

    public BcaxTests()
    {
        // The match delay is an environment setting shared by the whole process, so Dispose clears
        // it again.
        Environment.SetEnvironmentVariable("BCAENGINE_MATCH_DELAY_MS", "300");
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("BCAENGINE_MATCH_DELAY_MS", null);
        manager.Dispose();
    }

    [Fact]
    public void BlobFilesRoundTripAndABadFileGivesAPlainException()
    {
        string file = Path.GetTempFileName();
        try
        {
            // IsProvisioned is never set here, yet the test expects it to read back true.
            new SgxPersistentStateBlob("https://shop.example", new byte[] { 1, 2, 3 }, "t1", "Y2VydA==") { ExpirationDate = "1/1/2030" }.ToFile(file);
            var blob = SgxPersistentStateBlob.FromFile(file);
            Assert.Equal(new object[] { "https://shop.example", "t1", "Y2VydA==", "1/1/2030", true }, new object[] { blob.Url, blob.TokenId, blob.Certificate, blob.ExpirationDate, blob.IsProvisioned });
            Assert.Equal(new byte[] { 1, 2, 3 }, blob.Token);

            File.WriteAllText(file, "<SgxPersistentStateBlob><Token>");
            // Assert.Throws needs exactly Exception, not a subclass, so the truncated XML must
            // surface as a plain Exception with that message prefix.
            var bad = Assert.Throws<Exception>(() => SgxPersistentStateBlob.FromFile(file));
            Assert.StartsWith("Unable to de-serialize", bad.Message);
        }
        finally { File.Delete(file); }
    }

    // Runs one authorisation and returns what the provider's events report.
    Task<object> Authorize(byte[] token, byte[] challenge, bool cancel, out uint session)
    {
        // TrySetResult keeps only the first event, so a later result or error cannot replace it or
        // throw.
        var reported = new TaskCompletionSource<object>();
        var auth = manager.GetTransAuthProvider();
        auth.OnAuthResult += result => reported.TrySetResult(result);
        auth.OnAuthResultError += error => reported.TrySetResult(error);
        // The session id is passed out so callers can compare it with what the events report.
        session = auth.AuthorizeTransaction(token, challenge);
        if (cancel) auth.CancelTransaction(session);
        // The report must arrive within five seconds, and the provider is disposed only after it
        // has arrived.
        Assert.True(reported.Task.Wait(5000));
        auth.Dispose();
        return reported.Task;
    }

    [Fact]
    public void ATransactionReportsItsSessionAndTheHmacOfTheChallenge()
    {
        byte[] secret = Encoding.ASCII.GetBytes("provider secret"), challenge = Encoding.ASCII.GetBytes("pay 10");
        byte[] token;
        using (var provider = manager.GetDefaultSgxProvider()) token = provider.Seal(secret);
        uint session;
        var result = Assert.IsType<AuthResult>(Authorize(token, challenge, false, out session).Result);
        Assert.Equal(session, result.session);
        // signatureData must equal HMAC-SHA256 over the challenge, keyed with the sealed secret,
        // so the token has to carry that secret intact.
        Assert.Equal(new HMACSHA256(secret).ComputeHash(challenge), result.signatureData);
    }

    [Fact]
    public void ACancelledTransactionAndAForeignTokenReportErrors()
    {
        byte[] token;
        using (var provider = manager.GetDefaultSgxProvider()) token = provider.Seal(new byte[16]);
        uint session;
        // A cancelled session must report error 1223, and 80 bytes the provider never sealed must
        // report 13; both arrive as PabeWrapperException.
        Assert.Equal(1223u, Assert.IsType<PabeWrapperException>(Authorize(token, new byte[1], true, out session).Result).GetError());
        Assert.Equal(13u, Assert.IsType<PabeWrapperException>(Authorize(new byte[80], new byte[1], false, out session).Result).GetError());
    }
}
