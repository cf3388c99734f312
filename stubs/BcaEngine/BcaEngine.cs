// Stand-in for the native factor engine behind BCAXInterface (secure enclave and secure
// biometric match), compiled into that assembly: the native types that the managed wrappers point
// at and the BcaEngine functions that they call. A secret is sealed into a token with a sealing key
// that the engine keeps in CommonApplicationData/BcaEngine (so tokens survive restarts) and only
// tokens sealed with it are recognised. A transaction authorisation finishes after the user's
// "finger" (the delay in milliseconds of the environment setting BCAENGINE_MATCH_DELAY_MS, 2000 by
// default) with signatureData = HMAC-SHA256(secret, challenge), or with an error when it is
// cancelled first (ERROR_CANCELLED) or the token is not the engine's own (ERROR_INVALID_DATA).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using BCAXInterface;

namespace std
{
    // std::shared_ptr<T>: the object pointer first, then the control block.
    internal struct NativeFactorManagerPtr { public IntPtr Object; public IntPtr Control; }
    internal struct NativeSgxProviderPtr { public IntPtr Object; public IntPtr Control; }
    internal struct NativeTransAuthProviderPtr { public IntPtr Object; public IntPtr Control; }

    // The engine's base class of every factor provider.
    internal struct NativeFactorProvider { public int Kind; }
}

namespace Intel.Pabe.Factor
{
    internal struct FactorManager { public int Reserved; }
    internal struct SgxProvider { public std.NativeFactorProvider Base; }
    internal struct TransAuthProvider { public std.NativeFactorProvider Base; }

    // The engine's listener interface; the wrapper's AuthResultListener derives from it.
    internal struct AuthResultListenerBase { }
}

internal static unsafe class BcaEngine
{
    public const uint ERROR_INVALID_DATA = 13;
    public const uint ERROR_CANCELLED = 1223;

    private class Transaction
    {
        public IntPtr Provider;
        public IntPtr Listener;
        public AuthResult Result;
    }

    private static readonly Dictionary<uint, Transaction> s_Transactions = new Dictionary<uint, Transaction>();
    private static int s_NextSession = new Random().Next(1, 1 << 20);
    private static byte[] s_SealingKey;

    public static void* @new(ulong size)
    {
        return (void*)Marshal.AllocHGlobal((int)size);
    }

    public static void delete(void* p, ulong size)
    {
        Marshal.FreeHGlobal((IntPtr)p);
    }

    private static T* Shared<T, TObject>(int kind) where T : unmanaged where TObject : unmanaged
    {
        var ptr = (std.NativeFactorManagerPtr*)@new((ulong)sizeof(T));
        ptr->Object = (IntPtr)@new((ulong)sizeof(TObject));
        ptr->Control = IntPtr.Zero;
        *(int*)ptr->Object = kind;
        return (T*)ptr;
    }

    public static std.NativeFactorManagerPtr* CreateFactorManager()
    {
        return Shared<std.NativeFactorManagerPtr, Intel.Pabe.Factor.FactorManager>(0);
    }

    public static std.NativeSgxProviderPtr* GetDefaultSgxProvider(Intel.Pabe.Factor.FactorManager* manager)
    {
        return Shared<std.NativeSgxProviderPtr, Intel.Pabe.Factor.SgxProvider>(1);
    }

    public static std.NativeTransAuthProviderPtr* GetTransAuthProvider(Intel.Pabe.Factor.FactorManager* manager)
    {
        return Shared<std.NativeTransAuthProviderPtr, Intel.Pabe.Factor.TransAuthProvider>(2);
    }

    // Releases a shared pointer and the object it owns.
    public static void ReleaseShared(void* sharedPtr)
    {
        var ptr = (std.NativeFactorManagerPtr*)sharedPtr;
        delete((void*)ptr->Object, 0);
        delete(ptr, 0);
    }

    private static byte[] SealingKey()
    {
        if (s_SealingKey == null)
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BcaEngine");
            string file = Path.Combine(dir, "sealing.key");
            if (!File.Exists(file))
            {
                Directory.CreateDirectory(dir);
                File.WriteAllBytes(file, Random(32));
            }
            s_SealingKey = File.ReadAllBytes(file);
        }
        return s_SealingKey;
    }

    private static byte[] Random(int length)
    {
        var bytes = new byte[length];
        using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
        return bytes;
    }

    private static byte[] Mac(byte[] key, byte[] data)
    {
        using (var hmac = new HMACSHA256(key)) return hmac.ComputeHash(data);
    }

    private static byte[] SubKey(string purpose)
    {
        return Mac(SealingKey(), System.Text.Encoding.ASCII.GetBytes(purpose));
    }

    // token = IV (16) || AES-256-CBC(secret) || HMAC-SHA256 over both (32)
    public static byte[] SealSecret(Intel.Pabe.Factor.SgxProvider* provider, byte[] secret)
    {
        using (var aes = Aes.Create())
        {
            aes.Key = SubKey("seal");
            aes.IV = Random(16);
            byte[] cipher = aes.CreateEncryptor().TransformFinalBlock(secret, 0, secret.Length);
            byte[] body = aes.IV.Concat(cipher).ToArray();
            return body.Concat(Mac(SubKey("mac"), body)).ToArray();
        }
    }

    public static bool IsSgxTokenValid(Intel.Pabe.Factor.SgxProvider* provider, byte[] token)
    {
        return Unseal(token) != null;
    }

    private static byte[] Unseal(byte[] token)
    {
        if (token == null || token.Length < 16 + 16 + 32) return null;
        byte[] body = token.Take(token.Length - 32).ToArray();
        if (!Mac(SubKey("mac"), body).SequenceEqual(token.Skip(body.Length))) return null;
        using (var aes = Aes.Create())
        {
            aes.Key = SubKey("seal");
            aes.IV = body.Take(16).ToArray();
            return aes.CreateDecryptor().TransformFinalBlock(body, 16, body.Length - 16);
        }
    }

    public static uint AuthorizeTransaction(Intel.Pabe.Factor.TransAuthProvider* provider, byte[] token, byte[] challenge, Intel.Pabe.Factor.AuthResultListenerBase* listener)
    {
        uint session = (uint)Interlocked.Increment(ref s_NextSession);
        byte[] secret = Unseal(token);
        var transaction = new Transaction { Provider = (IntPtr)provider, Listener = (IntPtr)listener };
        lock (s_Transactions) s_Transactions[session] = transaction;
        if (secret == null)
        {
            Task.Run(() => Finish(session, ERROR_INVALID_DATA));
            return session;
        }
        transaction.Result = new AuthResult { updated = true, session = session, signatureData = Mac(secret, challenge) };
        int delay;
        if (!int.TryParse(Environment.GetEnvironmentVariable("BCAENGINE_MATCH_DELAY_MS"), out delay)) delay = 2000;
        Task.Delay(delay).ContinueWith(t => Finish(session, 0));
        return session;
    }

    public static void CancelTransaction(Intel.Pabe.Factor.TransAuthProvider* provider, uint session)
    {
        Task.Run(() => Finish(session, ERROR_CANCELLED));
    }

    // Reports a transaction once, to its listener: the result, or the error.
    private static void Finish(uint session, uint error)
    {
        Transaction transaction;
        lock (s_Transactions)
        {
            if (!s_Transactions.TryGetValue(session, out transaction)) return;
            s_Transactions.Remove(session);
        }
        var listener = (AuthResultListener*)transaction.Listener;
        if (error == 0)
            AuthResultListener.OnAuthResult(listener, transaction.Result);
        else
            AuthResultListener.OnAuthResultError(listener, error, error == ERROR_CANCELLED ? "Transaction cancelled" : "Invalid SGX token");
    }

    // Drops the provider's transactions, so that none reports after the provider is gone.
    public static void DestroyProvider(Intel.Pabe.Factor.TransAuthProvider* provider)
    {
        lock (s_Transactions)
        {
            foreach (uint session in s_Transactions.Where(t => t.Value.Provider == (IntPtr)provider).Select(t => t.Key).ToList())
                s_Transactions.Remove(session);
        }
    }

    public static void DestroyAuthResultListener(Intel.Pabe.Factor.AuthResultListenerBase* listener)
    {
        AuthResultListener.Destroy((AuthResultListener*)listener);
    }
}
