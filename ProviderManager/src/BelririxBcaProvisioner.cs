/*
 * Provisions, stores and looks up SGX blobs for the BCA provider. Initialize records the applet's
 * authority key id, then either skips provisioning when SGX or ME is unavailable, reuses the
 * stored blob list when it passes the certificate and token checks, or starts a background
 * provisioning task. That task asks the default SgxProvider to provision against the backend
 * providers endpoint, decodes each returned certificate, records its expiration and writes the
 * list to the blob file, then reports completion through the base class and the
 * OnProvisioningComplete event. m_BlobData is the shared in-memory copy: once filled it is not
 * reread from disk, and the two lookup methods pick SgxBlob out of it by token id or URL.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Xml.Serialization;
using BCAXInterface;
using Newtonsoft.Json;
using Provisioner;
using X509Extension = System.Security.Cryptography.X509Certificates.X509Extension;

namespace ProviderManager
{
    /// <summary>
    /// Fields such as m_Log, m_RestEndPoint, m_IsSgxEnabled, m_IsMeAvailable and
    /// m_ProvisionerDisabled are not declared here and come from this base class.
    /// </summary>
    internal class BelririxBcaProvisioner : Provisioner.Provisioner
    {
        #region global Variables

        /// <summary>
        /// Static initializer, so BackendServer is read once when the type is first used; passed to
        /// Provision alongside m_RestEndPoint.
        /// </summary>
        private static string SGX_PROVIDER_ENDPOINT = (Provisioner.Provisioner.BackendServer + 
                                                                    "/SPECloudService/v2/biorka" + 
                                                                    "/providers");

        /// <summary>
        /// The object written to and read from the file named by ModuleConstants.SgxBlobFileName;
        /// its list starts empty rather than null.
        /// </summary>
        public class SgxBlobStorage
        {
            public List<SgxPersistentStateBlob> SgxBlobList = new List<SgxPersistentStateBlob>();
        }
        /// <summary>
        /// Null until LoadSgxBlobStorage or WriteSgxProvisionBlobList fills it; both validity
        /// checks return false while it is null.
        /// </summary>
        private SgxBlobStorage m_BlobData;
        /// <summary>
        /// Set by the two LoadSgxProviderBlobFrom methods and left null after a lookup that finds
        /// nothing.
        /// </summary>
        public SgxPersistentStateBlob SgxBlob { get; private set; }
        /// <summary>
        /// Compared byte for byte with the 22-byte value built in IsCertificateAuthorityKeyIdOK, so
        /// it only matches when given in that same form, starting with the OCTET STRING tag byte.
        /// </summary>
        private byte[] m_AuthorityKeyId;
        /// <summary>
        /// Set before any check, so IsInitialized reports true even when provisioning is disabled
        /// or Initialize hits an exception.
        /// </summary>
        private bool m_IsInitialized;

        #endregion
        #region Provisioning Helper functions

        public event ProvisioningCompleteHandler OnProvisioningComplete;

        private const int SEC = (1000);
        private const int MIN = (60 * SEC);
        private const int HR = (60 * MIN);
        /// <summary>
        /// Works out to 24 * 60 * 60 * 1000 = 86,400,000.
        /// </summary>
        private const int DAY = (24 * HR);
        /// <summary>
        /// Margin in days for IsBlobValid: a certificate expiring within this many days already
        /// counts as expired.
        /// </summary>
        private const int EXPIRY_DAYS_DELTA = (30);
        private const int X509_SUBJECT_KEY_IDENTIFIER_LEN = 22;
        private const int ASN1_OCTET_STRING = 4;//ASN1 type OCTET_STRING
        private const string OID_AUTHORITY_KEY_IDENTIFIER = "2.5.29.35"; //OID - authority key id

        #endregion
        public BelririxBcaProvisioner(string endpoint) : base(endpoint, ModuleConstants.BlobDirectory)
        {
            m_Log = log4net.LogManager.GetLogger(typeof(BelririxBcaProvisioner));
        }

        #region Public functions
        public void Initialize(byte[] authorityKeyId)
        {
            m_AuthorityKeyId = authorityKeyId; // this is the authority key id of the applet. Only applets signed by same CA as this will be allowed to use this sgx blob
            m_IsInitialized = true;
            try
            {
                // Setting the disabled flag makes isCertificateValid and IsTokenValid return false
                // and StartSgxReProvisioningAsync do nothing.
                if (!m_IsSgxEnabled || !m_IsMeAvailable)
                {
                    m_Log.Debug("SGX not enabled or ME not available - do not provision");
                    m_ProvisionerDisabled = true;
                    return;
                }
                // If loading gives null data, IsBlobValid still fails because isCertificateValid
                // returns false when m_BlobData is null, so provisioning starts.
                if (LoadSgxBlobStorage() && IsBlobValid())
                {
                    m_Log.Debug("Loading from previously provisioned Blob");
                    // Completion is reported as Success and successful, so callers see the same
                    // outcome as after a fresh provisioning run.
                    ProvisioningComplete(ProvisioningStartStatus.Success , true, false);
                    OnProvisioningComplete?.Invoke(true);
                    return;
                }
                // The returned Task is not awaited; Initialize returns at once and errors inside
                // the task are logged there.
                StartProvisioningTask();
            }
            catch (Exception ex)
            {
                m_Log.Error("Exception caught by BelririxBcaProvisioner", ex);
            }
        }
        public bool IsInitialized()
        {
            return m_IsInitialized;
        }
        /// <summary>
        /// The work always runs on a task from Task.Factory.StartNew; sync is only forwarded to
        /// ProvisioningStart and ProvisioningComplete.
        /// </summary>
        protected override Task StartProvisioningTask(bool sync = false)
        {
            return Task.Factory.StartNew(() => 
            {
                // These defaults are what the finally block reports when anything throws before
                // they are updated.
                bool success = false;
                ProvisioningStartStatus provisioningStartStatus = ProvisioningStartStatus.Failed;
                try
                {
                    provisioningStartStatus = ProvisioningStart(sync);
                    // When ProvisioningStart does not return Success, this exits early, but the
                    // finally block still reports completion with that status.
                    if (provisioningStartStatus != ProvisioningStartStatus.Success)  // START the state machine only if it wasn't already running or disabled
                    {
                        return;
                    }
                    m_Log.DebugFormat("Starting BCA-SGX Provisioning: Endpoint: {0}", m_RestEndPoint);
                    // Both the manager and the provider are disposed when this block ends, whether
                    // provisioning succeeded or threw.
                    using (FactorManager manager = new FactorManager())
                    using (SgxProvider provider = manager.GetDefaultSgxProvider())
                    {
                        try
                        {
                            provider.Provision(m_RestEndPoint, SGX_PROVIDER_ENDPOINT,
                                Convert.ToBase64String(m_AuthorityKeyId));
                            // Success means that at least one blob came back and was stored, before
                            // completion is reported.
                            success = (provider.BlobList.Count > 0); 
                            if (success)
                            {
                                // Success now depends on the write too, so a failed decode or file
                                // write is reported as a failed run.
                                success = WriteSgxProvisionBlobList(provider.BlobList);
                            }
                            else
                            {
                                m_Log.Info("FAILED to do BCA-SGX Provisioning.");
                            }
                        }
                        catch (Exception ex)
                        {
                            // Returning here still runs the outer finally, which reports
                            // completion with success false.
                            if (!IsNetworkAvailable())
                            {
                                m_Log.Error("Network Connection is Unavailable!");
                                return;
                            }
                            m_Log.Error("Failure during BCA-SGX provisioning", ex);
                        }
                    }
                }
                catch (Exception ex)
                {
                    m_Log.Error("Exception starting BCA-SGX provisioning", ex);
                }
                finally
                {
                    ProvisioningComplete(provisioningStartStatus , success, sync);
                    // Checked after ProvisioningComplete, so listeners are told only when
                    // IsProvisioningRunning reports false at that point.
                    if (!IsProvisioningRunning())
                    {
                        OnProvisioningComplete?.Invoke(success);
                    }

                }
            });
        }
        /// <summary>
        /// The &amp;&amp; means tokens are checked, and an SgxProvider opened, only when every
        /// certificate passes with the 30-day margin.
        /// </summary>
        private bool IsBlobValid()
        {
            return isCertificateValid(EXPIRY_DAYS_DELTA)
                   && IsTokenValid();
        }
        #region Check Certificate & Token Expiration
        /// <summary>
        /// Every stored blob must pass both the expiry and the authority key checks; the first
        /// failure returns false, and an empty list passes.
        /// </summary>
        public bool isCertificateValid(int days = 0)
        {
            if (m_ProvisionerDisabled)
                return false;
            if (m_BlobData == null)
            {
               return false;
            }
            foreach (var item in m_BlobData.SgxBlobList)
            {
                if (hasCertificateExpired(item, days))
                {
                    m_Log.Debug("BCA-SgxBlob certificate has expired!");
                    return false;
                }
                //if a new certificate has been issued by a different CA than the one that signed the applet. This applet refuses to use the new certificate
                if (!IsCertificateAuthorityKeyIdOK(item))
                {
                    m_Log.Warn("BelriRix enclave certificate is not signed by same CA as the applet!");
                    return false;
                }
            }
            return true;                
        }
        /// <summary>
        /// Example: with days = 30 and an expiration 20 days away, Now + 30 days lies beyond it, so
        /// the blob counts as expired; with days = 0 only a past date counts.
        /// </summary>
        private bool hasCertificateExpired(SgxPersistentStateBlob blob, int days)
        {
            bool hasexpired = false;
            m_Log.Debug("Provider Expiration Date " + blob.ExpirationDate);
            // The string comes from GetExpirationFromCertificate and is parsed with the current
            // culture.
            DateTime expirationDate = DateTime.Parse(blob.ExpirationDate);
            if (DateTime.Now.AddDays(days) > expirationDate)
            {
                m_Log.Warn("The BCA-SgxBlob certificate has expired.");
                hasexpired = true;
            }

            return hasexpired;
        }
        /// <summary>
        /// Takes the authority key identifier extension, keeps its last 22 bytes and overwrites the
        /// first of them with tag 4 before comparing with m_AuthorityKeyId.
        /// </summary>
        private bool IsCertificateAuthorityKeyIdOK(SgxPersistentStateBlob blob)
        {
            try
            {
                using (var cert = new X509Certificate2(blob.CertificateInBytes))
                {
                    var x509 = cert.Extensions[OID_AUTHORITY_KEY_IDENTIFIER];
                    // Raw data of 22 bytes or fewer skips the comparison and ends in false.
                    if (x509.RawData.Length > X509_SUBJECT_KEY_IDENTIFIER_LEN)
                    {
                        byte[] authKeyId = new byte[X509_SUBJECT_KEY_IDENTIFIER_LEN];
                        // Example: with 24 bytes of raw data, bytes 2 through 23 are copied into
                        // positions 0 through 21.
                        Array.Copy(x509.RawData, x509.RawData.Length - authKeyId.Length, authKeyId, 0, authKeyId.Length);
                        authKeyId[0] = ASN1_OCTET_STRING;
                        if (authKeyId.SequenceEqual(m_AuthorityKeyId))
                        {
                            m_Log.Info("BelriRix enclave certificate is signed by same CA that also signed applet certificate");
                            return true;
                        }
                        m_Log.Debug("Expected Authority Key Identifier: " + BitConverter.ToString(m_AuthorityKeyId));
                        m_Log.Debug("                              Got: " + BitConverter.ToString(authKeyId));
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure to parse the certificate or read the extension is logged and returns
                // false.
                m_Log.Error("Caught exception decoding authority key identifier extension ", ex);
            }
            return false;
        }

        /// <summary>
        /// Asks the default SgxProvider to validate each stored token; a missing list or blob data
        /// returns false before any provider is created.
        /// </summary>
        public bool IsTokenValid()
        {
           FactorManager manager = null;
           SgxProvider provider = null;
           bool isvalid = false;

            if (m_ProvisionerDisabled)
                return false;
            try
            {
                m_Log.Debug("Let's make sure if we have a Valid token in our blob.");
                if (m_BlobData == null || m_BlobData.SgxBlobList == null)
                {
                    return false;
                }

                manager = new FactorManager();
                provider = manager.GetDefaultSgxProvider();

                // Each blob's token is checked in turn; the first invalid one ends the check with
                // false. An empty list leaves it false.
                foreach (var blobitem in m_BlobData.SgxBlobList)
                {
                    isvalid = provider.IsTokenValid(blobitem.Token );
                    if (!isvalid)
                    {
                        m_Log.Warn("Invalid BCA-SgxBlob token.");
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                m_Log.Error("Exception validating BCA-SgxBlob token", ex);
                m_Log.Warn("Invalid BCA-SgxBlob token.");
            }
            finally
            {
                // release resources
                if (manager != null)
                    manager.Dispose();
                if (provider != null)
                    provider.Dispose();
            }
            return isvalid;
        }


        #endregion
        /// <summary>
        /// Passes straight to the base RestartProvisioningAsync unless provisioning is disabled.
        /// </summary>
        public void StartSgxReProvisioningAsync()
        {
            if (m_ProvisionerDisabled)
                return;
            m_Log.Debug("BCA-SGX ReProvisioning has been initiated.");
            RestartProvisioningAsync();
        }
        #region Sgx Data Write/Read IO.

        /// <summary>
        /// Decodes each item's base64 Certificate into CertificateInBytes and fills ExpirationDate
        /// from it before the list is stored.
        /// </summary>
        private bool WriteSgxProvisionBlobList(List<SgxPersistentStateBlob> blobList)
        {
            try
            {
                foreach (var item in blobList)
                {
                    // Invalid base64 throws here, before m_BlobData is touched, so the old cache
                    // stays and false is returned.
                    item.CertificateInBytes = Convert.FromBase64String(item.Certificate);
                    var expirationDate = GetExpirationFromCertificate(item.CertificateInBytes);
                    item.ExpirationDate = expirationDate;
                }

                // The cache is replaced before writing, so even if the file write fails m_BlobData
                // holds the new list.
                m_BlobData = new SgxBlobStorage();
                m_BlobData.SgxBlobList = blobList;
                if (!WriteProvisionBlob(m_BlobData, ModuleConstants.SgxBlobFileName))
                {
                    return false;
                }
                m_Log.Debug("BCA-SgxBlob data has been stored successfully.");
                return true;
            }
            catch (Exception ex)
            {
                m_Log.Error("Oops..!", ex);
            }
            return false;
        }

        public bool LoadSgxProviderBlobFromId(string providerId)
        {
            try
            {
                // Its return value is not used; the null check below covers both a failed load and
                // a missing file.
                LoadSgxBlobStorage();
                if (m_BlobData == null)
                {
                    m_Log.Info("BCA-SgxBlob is NOT available.");
                    return false;
                }
                // TokenId is matched against the given provider id. The first matching blob
                // becomes SgxBlob; with none, SgxBlob becomes null and false is returned.
                SgxBlob = m_BlobData.SgxBlobList.FirstOrDefault(x => x.TokenId == providerId);
                if (SgxBlob == null)
                {
                    m_Log.Warn("BCA-SgxBlob was NOT found");
                    return false;
                }
                m_Log.Debug("we have the needed BCA-SgxBlob");
                return true;
            }
            catch (Exception ex)
            {
                m_Log.Error("Oops..!", ex);
            }

            return false;
        }

        /// <summary>
        /// Same as LoadSgxProviderBlobFromId, but matches the blob's Url against webUrl.
        /// </summary>
        public bool LoadSgxProviderBlobFromWebUrl(string webUrl)
        {
            try
            {
                LoadSgxBlobStorage();
                if (m_BlobData == null)
                {
                    m_Log.Info("BCA-SgxBlob is NOT available.");
                    return false;
                }
                // When no blob has this Url, SgxBlob becomes null and false is returned.
                SgxBlob = m_BlobData.SgxBlobList.FirstOrDefault(x => x.Url == webUrl);
                if (SgxBlob == null)
                {
                    m_Log.Warn("BCA-SgxBlob was NOT found");
                    return false;
                }
                
                m_Log.Debug("we have the needed BCA-SgxBlob");
                return true;
            }
            catch (Exception ex)
            {
                m_Log.Error("Oops..!", ex);
            }

            return false;
        }

        /// <summary>
        /// Returns true from the cache without reading disk; a thrown load returns false and leaves
        /// m_BlobData unchanged.
        /// </summary>
        private bool LoadSgxBlobStorage()
        {
            bool bStatus = false;
            try
            {
                if (m_BlobData != null)
                {
                    m_Log.Debug("Reading the BCA-SgxBlob info from memory..!");
                    return true;
                }
                // The result may be null, which still returns true here; callers test m_BlobData
                // themselves.
                m_BlobData = LoadProvisionBlob<SgxBlobStorage>(ModuleConstants.SgxBlobFileName);
                bStatus = true;
            }
            catch (Exception ex)
            {
                m_Log.Error("Oops..!", ex);
            }
            return bStatus;
        }

        /// <summary>
        /// Returns the certificate's NotAfter as a local-time string, or null if the bytes cannot
        /// be read, and that null is then stored in ExpirationDate.
        /// </summary>
        private string GetExpirationFromCertificate(byte[] data)
        {
            try
            {
                var newCert = new X509Certificate(data);
                var dtString = newCert.GetExpirationDateString();
                newCert.Dispose();
                return dtString;
            }
            catch (Exception ex)
            {
                m_Log.Error("Failure getting Expiration from Certificate!", ex);
                return null;
            }
        }


        #endregion
        #endregion
    }
}
