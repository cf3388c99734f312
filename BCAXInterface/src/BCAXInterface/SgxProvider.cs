/*
 * Wraps a native SGX provider and provisions it with secrets from a backend. Provision asks the
 * backend which providers serve an authority key and fetches each provider's secret. The native
 * provider then seals each secret, and the results are kept as SgxPersistentStateBlob entries in
 * BlobList, with the first one also kept in m_token. Seal and IsTokenValid pass the raw pointer
 * from SgxProviderHandle to BcaEngine, and disposal releases only that handle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using Intel.Pabe.Factor;

internal unsafe partial class SgxProviderHandle : IDisposable
{
    /// <summary>
    /// op_MemberSelection reads the first pointer-sized word of this shared pointer as the native
    /// SgxProvider*.
    /// </summary>
    private std.NativeSgxProviderPtr* m_sharedptr;

    [HandleProcessCorruptedStateExceptions]
    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
    {
        if (disposing)
        {
            DestroyHandle();
        }
        else
        {
            FinalizeHandle();
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    [SpecialName]
    public Intel.Pabe.Factor.SgxProvider* op_MemberSelection()
    {
        return *(Intel.Pabe.Factor.SgxProvider**)m_sharedptr;
    }
}

namespace BCAXInterface
{
    public partial class SgxProvider : IFactorProvider, IDisposable
    {
        private readonly SgxProviderHandle m_provider;

        // this is populated after sgx session has been provisioned.
        internal SgxPersistentStateBlob m_token;

        /// <summary>
        /// Each Provision call replaces this with a new list, so a caller holding the old list
        /// keeps the old blobs.
        /// </summary>
        public List<SgxPersistentStateBlob> BlobList;

        /// <summary>
        /// Appended to restEndPoint and followed by the escaped provider id to build each secret
        /// request. For example, provider id a b gives a path ending in secretinfo/a%20b.
        /// </summary>
        private const string SECRET_INFO_PATH = "/SPECloudService/v2/biorka/secretinfo/";

        internal SgxProvider(SgxProviderHandle provider)
        {
            m_provider = provider;
            BlobList = new List<SgxPersistentStateBlob>();
        }

        public void Placeholder()
        {
        }

        internal override unsafe std.NativeFactorProvider* GetNativeInstance(std.NativeFactorProvider* p0)
        {
            return (std.NativeFactorProvider*)m_provider.op_MemberSelection();
        }

        /// <summary>
        /// Asks the provider list for the applet's authority key id, then each provider's secret,
        /// and seals every secret into a token. BlobList holds one blob per provider; it stays
        /// empty when the backend refuses or can't be reached.
        /// </summary>
        public void Provision(string restEndPoint, string providerEndPoint, string authorityKeyId)
        {
            BlobList = new List<SgxPersistentStateBlob>();
            // The key id is escaped as a query value, so characters such as + or / in it reach the
            // backend intact.
            string providers = SgxRestInterface.GetDataFromBackEnd(providerEndPoint + "?authorityKeyId=" + Uri.EscapeDataString(authorityKeyId));
            if (providers == "")
            {
                // The return comes before m_token is assigned, so m_token keeps whatever a
                // previous Provision left in it.
                return;
            }

            // Expects a JSON array of strings. Any other shape throws from Deserialize, leaving in
            // BlobList the blobs collected so far and leaving m_token unchanged.
            foreach (string providerId in new JavaScriptSerializer().Deserialize<List<string>>(providers))
            {
                ValueType info = SgxRestInterface.GetSecretInfo(restEndPoint + SECRET_INFO_PATH + Uri.EscapeDataString(providerId));
                // A null result skips that provider, so BlobList can hold fewer blobs than there
                // are ids.
                if (info != null)
                {
                    SecretKeyInfo key = (SecretKeyInfo)info;
                    // Secret is base64, and a malformed value makes FromBase64String throw. Only
                    // the sealed bytes are stored in the blob, not the decoded secret.
                    BlobList.Add(new SgxPersistentStateBlob(key.WebUrl, Seal(Convert.FromBase64String(key.Secret)), key.TokenId, key.Certificate));
                }
            }
            // FirstOrDefault makes m_token null when no secret was fetched.
            m_token = BlobList.FirstOrDefault();
        }

        internal unsafe byte[] Seal(byte[] secret)
        {
            return BcaEngine.SealSecret(m_provider.op_MemberSelection(), secret);
        }

        public unsafe bool IsTokenValid(byte[] token)
        {
            return BcaEngine.IsSgxTokenValid(m_provider.op_MemberSelection(), token);
        }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                m_provider.Dispose();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

    }
}
