/*
 * Holds the managed data types exchanged with the native engine and the backend.
 * SgxPersistentStateBlob carries a token together with its URL, ids and certificate, and it saves
 * and loads itself as XML through XmlSerializer. IFactorProvider lets each provider hand the
 * engine its native pointer. S1Info and AuthResult are plain bags of fields.
 */
using System;
using System.Linq;
using System.Xml.Serialization;
using System.IO;
using System.Runtime.InteropServices;

namespace BCAXInterface
{
    /// <summary>
    /// XmlSerializer writes only the public read-write properties, not the private fields, and it
    /// rebuilds a blob through the public parameterless constructor.
    /// </summary>
    [Serializable]
    public class SgxPersistentStateBlob
    {
        private bool m_isProvisioned;
        private string m_url;
        private string m_backend_key;
        private string m_token_id;
        private byte[] m_token;
        private string m_cert;
        private byte[] m_certbytes;
        private string m_ExpirationDate;
        public SgxPersistentStateBlob()
        {
            m_isProvisioned = false;
        }

        /// <summary>
        /// Only the token is set here. Url, BackendKey, TokenId and Certificate stay null, and
        /// IsProvisioned stays false.
        /// </summary>
        internal SgxPersistentStateBlob(byte[] Token)
        {
            m_isProvisioned = false;
            // NOTE this blob was created from our token method, there's no URL, we create with just the token, nothing else
            m_url = null;
            m_backend_key = null;
            m_token = Token;
            m_isProvisioned = false;
        }

        /// <summary>
        /// IsProvisioned becomes true whatever the arguments hold, even a null Url or Token.
        /// BackendKey, CertificateInBytes and ExpirationDate stay null.
        /// </summary>
        internal SgxPersistentStateBlob(string Url, byte[] Token, string TokenId, string cert)
        {
            m_isProvisioned = false;
            m_url = Url;
            m_token = Token;
            m_token_id = TokenId;
            m_cert = cert;
            m_isProvisioned = true;
        }

        public string Url { get { return m_url; } set { m_url = value; } }
        public string BackendKey { get { return m_backend_key; } set { m_backend_key = value; } }
        public byte[] Token { get { return m_token; } set { m_token = value; } }

        public string TokenId { get { return m_token_id; } set { m_token_id = value; } }
        public byte[] CertificateInBytes { get { return m_certbytes; } set { m_certbytes = value; } }

        public string Certificate { get { return m_cert; } set { m_cert = value; } }
        public string ExpirationDate { get { return m_ExpirationDate; } set { m_ExpirationDate = value; } }

        /// <summary>
        /// The setter lets XmlSerializer write and restore the flag, so a blob loaded by FromFile
        /// reports what was saved.
        /// </summary>
        public bool IsProvisioned { [return: MarshalAs(UnmanagedType.U1)] get { return m_isProvisioned; } set { m_isProvisioned = value; } }
        /// <summary>
        /// FileMode.Create truncates an existing file. Any failure, from opening the file to
        /// serializing, is rethrown as a plain Exception that carries only the original message
        /// text.
        /// </summary>
        public void ToFile(string filename)
        {
            System.IO.Stream outputFile = null;

            try
            {
                outputFile = System.IO.File.Open(filename, FileMode.Create);
                System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(this.GetType());
                serializer.Serialize(outputFile, this);
            }
            catch(Exception e)
            {
                throw new Exception("Unable to serialize ProvisioningResults to file. " + e.Message);
            }
            finally
            {
                // The stream is closed even when serialization fails, and a partly written file
                // stays on disk.
                if (outputFile != null)
                {
                    outputFile.Close();
                    outputFile.Dispose();
                }
            }
    
        }

        /// <summary>
        /// Throws if the file doesn't exist, because of FileMode.Open, or if the XML doesn't match
        /// the type, with the same plain-Exception wrapping as ToFile. Properties absent from the
        /// XML keep the values set by the parameterless constructor, so IsProvisioned defaults to
        /// false.
        /// </summary>
        public static SgxPersistentStateBlob FromFile(string filename)
        {
            SgxPersistentStateBlob results = null;
            Stream inputFile = null;

            try
            {
                    inputFile = File.Open(filename, FileMode.Open);
                    XmlSerializer serializer = new XmlSerializer(typeof(SgxPersistentStateBlob));
                    results = (SgxPersistentStateBlob) serializer.Deserialize(inputFile);
            }
            catch (Exception e)
            {
                throw new Exception("Unable to de-serialize ProvisioningResults from file. " + e.Message);
            }
            finally
            {
                if (inputFile != null)
                {
                    inputFile.Close();
                    inputFile.Dispose();
                }
            }
            
            return results;
        }

    }


    /// <summary>
    /// Base class that each provider extends so that BcaEngine can get its native object as a
    /// NativeFactorProvider*. The overrides in SgxProvider and TransAuthProvider don't read p0.
    /// </summary>
    public abstract class IFactorProvider
    {
        internal abstract unsafe std.NativeFactorProvider* GetNativeInstance(std.NativeFactorProvider* p0);
    }

    public class S1Info
    {
        public UInt32 BcaSessionId;
        public string S1Data;
    };

    /// <summary>
    /// TransAuthProvider hands an AuthResult to OnAuthResult handlers through SendAuthResult.
    /// </summary>
    public class AuthResult
    {
        public bool updated;
        public byte[] matchedResult;
        public byte[] signatureData;
        public UInt32 session;
    };

}
