namespace ProviderManager
{
	using System;
	using System.Linq;
	using System.Text;
	using System.IO;
	using System.Net.Http;
	using System.Net.Http.Headers;
	using System.Globalization;
	using System.Security.Cryptography.X509Certificates;
	using System.Threading.Tasks;
	using System.Web.Script.Serialization;
	using Newtonsoft.Json;
	using log4net;
	using Provisioner;

	internal class BelririxAppletProvisioner : Provisioner
	{
		public class AppletBlobData
		{
			private const string CUP_KEY_NAME = "CupSealedData";

			public AppletBlobData()
			{
				Key = CUP_KEY_NAME;
			}

			public string Key { get; set; }

			public string Value { get; set; }

            [JsonIgnore]
            public string DeviceInfo { get; set; }

            [JsonIgnore]
            public string ReservedInfo { get; set; }

            [JsonIgnore]
            public string SecurityInfo { get; set; }

			[JsonIgnore]
			public string CertExpInfo { get; set; }
		}

        private const int SEC = 1000;
        private const int MIN = SEC * 60;
        private const int HR = MIN * 60;
        private const int DAY = HR * 24;
        private const string OID_SUBJECT_KEY_IDENTIFIER = "2.5.29.14"; // from <wincrypt.h>
		private const int EXPIRY_DAYS_DELTA = 30;

		private bool m_BlobIntegrityVerified = false;
		private BelririxBcaProvisioner m_EnclaveProvisioner;

		internal AppletBlobData BlobData { get; private set; }

		internal byte[] SealedData { get; private set; }

		internal event ProvisioningCompleteHandler OnProvisioningComplete;

        public BelririxAppletProvisioner(string endpoint)
			: base(endpoint, ModuleConstants.BlobDirectory)
		{
			m_Log = LogManager.GetLogger(typeof(BelririxAppletProvisioner));
		}

		public void Initialize(BelririxBcaProvisioner enclaveProvisioner)
		{
			m_EnclaveProvisioner = enclaveProvisioner;

			try
			{
				// We need to check if this machine is ME enabled and has SGX on for the provisioning to be done.
				if (!m_IsMeAvailable || !m_IsSgxEnabled)
				{
					m_Log.Debug("ME not available or SGX not enabled - do not provision");
					m_ProvisionerDisabled = true;
					return;
				}

				AppletBlobData blob = LoadProvisionBlob<AppletBlobData>(ModuleConstants.AppletBlobFileName);
				// An empty Value is rejected before IsBlobValid, because every check decodes Value
				// from base64.
				if (blob != null && !string.IsNullOrEmpty(blob.Value) && IsBlobValid(blob, EXPIRY_DAYS_DELTA))
                {
                    m_Log.Debug("Loading from previously provisioned Blob");
                    SealedData = Convert.FromBase64String(blob.Value);
					BlobData = blob;

					// The enclave provisioner needs the issuer key identifier, so it can only
					// start once BlobData is set.
					m_EnclaveProvisioner.Initialize(GetIssuerCertSubjectKeyIdentifier(BlobData));
					ProvisioningComplete(ProvisioningStartStatus.Success, true, false);

					OnProvisioningComplete?.Invoke(true); // All steps completed successfully
				}
                else
                {
                    StartProvisioningTask(false);
                }
			}
			catch(Exception e)
			{
				m_Log.Error("BelririxAppletProvisioner Failure : ", e);
			}
        }

		/// <summary>
		/// Is the certificate within the blob valid?
		/// </summary>
		/// <param name="days"> The number of days to use as a test. Any AESM certificate right now is usually valid for 30 days.
		/// We're passing 30 since we are trying to be proactive in identifying AESM certificates expiring.</param>
		/// <returns>True if the certificate has no expiry date or expires beyond the given number of days. Otherwise, false.</returns>
		public bool isCertificateValid(int days = 0)
        {
			// When provisioning is disabled, the certificate is always reported as not valid.
			if (m_ProvisionerDisabled)
			{
				// If provisioning is disabled, don't bother returning true or false.
				return false;
			}

			return IsBlobValid(BlobData, days);
        }

		/// <summary>
		/// Verifies:
		/// - blob integrity
		/// - all cert expirations
		/// 
		/// Returns true if all checks passed, false otherwise.
		/// </summary>
		private bool IsBlobValid(AppletBlobData blob, int days)
		{
			bool ret = true;
			try
			{
				if (blob == null)
				{
					m_Log.Info("Applet blob is missing");
					return false;
				}

				if (!m_BlobIntegrityVerified)
				{

					// The check returns true only when reprovisioning is needed, so true here
					// means the blob is rejected. If the applet can't be initialised or a session
					// can't be opened, it returns false and the blob passes this step.
					if (CheckBlobIntegrityAndAppletCertExpiration(blob, days))
					{
						return false;
					}

					// Verify that the enclave server cert has not expired
					// (only check for the sealed key one, the code blob one might expire while
					// our code still checks for the new key in the blob).
					if (CheckIssuerCertificateExpiration(blob, days))
					{
						return false;
					}

					// After this flag is set, later calls skip the applet session and the issuer
					// certificate. They only recheck the applet expiry stored in CertExpInfo.
					m_BlobIntegrityVerified = true;

					//Everything checks out
					return true;
				}
				else
				{
					// This relies on CertExpInfo having been filled in. On a loaded blob, that
					// happens only in the "not expiring soon" branch of the integrity check. If it
					// is null, ParseExact throws, and the catch below reports the blob as invalid.
					if (CheckAppletCertificateExpiration(blob, days))
					{
						return false;
					}
				}

			}
			catch (FormatException)
			{
				//Conversion issue - handle as an invalid blob
				m_Log.Error("Unable to convert applet sealed data blob from base64 to binary, assuming bad data");
				ret = false;
			}

			catch (Exception e)
			{
				//Unwanted exception - handle as an invalid blob
				m_Log.Error("Caught exception while verifying applet sealed data blob", e);
				ret = false;
			}

			return ret;
		}

		/// <summary>
		/// Check if the applet blob is intact and get the cert expiration date if it is.
		/// Also decide if a new provisioning is needed. This also sets the device info if it is available from the Applet.
		/// </summary>
		private bool CheckBlobIntegrityAndAppletCertExpiration(AppletBlobData blob, int days = 0)
		{
			// Converts the look-ahead window to seconds. For example, 30 days gives 2,592,000.
			long effective_cert_life = days * 24 * 3600;
			bool isProvisioningNeeded = false;

			try
			{
				if (!PaymentAppletWrapper.PaymentAppletInit())
				{
					m_Log.Error("Applet init has FAILED");
					return false;
				}
			}
			catch (Exception e)
			{
				m_Log.Error("Applet Initialization Exception", e);
				return false;
			}
			
			IntPtr appletSessionHandle = IntPtr.Zero;
			IntPtr INVALID_SESSION = IntPtr.Zero;
			
			try
			{
				appletSessionHandle = PaymentAppletWrapper.PaymentAppletOpenSession();

				if (appletSessionHandle == INVALID_SESSION)
				{
					m_Log.Error("Session Handle for Payment Applet FAILED");
					return false;
				}
				
				byte[] appletData = Convert.FromBase64String(blob.Value);

				byte[] deviceBytes = PaymentAppletWrapper.GetDeviceInfo(appletSessionHandle, appletData);
				byte[] secLvlBytes = PaymentAppletWrapper.GetSecurityLevel(appletSessionHandle, appletData);
				
				if (deviceBytes != null)
				{
					string devInfo = ASCIIEncoding.ASCII.GetString(deviceBytes);
					// The device string is split into two equal halves. For an odd length, the
					// last character is dropped. For example, a length of 9 gives two parts of 4.
					int len = devInfo.Length / 2;
					blob.DeviceInfo = devInfo.Substring(0, len);
					blob.ReservedInfo = devInfo.Substring(len, len);
					m_Log.Debug("device info = " + devInfo);
				}

				if (secLvlBytes != null)
				{
					blob.SecurityInfo = ASCIIEncoding.ASCII.GetString(secLvlBytes);
					m_Log.Debug("security level = " + blob.SecurityInfo);
				}

				byte[] certExpBytes = PaymentAppletWrapper.GetCertExpirationDate(appletSessionHandle, appletData);
				
				if (certExpBytes != null)
				{
					m_Log.Debug("Applet sealed data is intact, now checking if its certificate is near expiration.");
					string certExpAscii = ASCIIEncoding.ASCII.GetString(certExpBytes);
					//Applet Cert Expiration Date returns yyMMddHHmmssK so adding '20' prefix to year component to make it yyyyMMddHHmmssK'
					certExpAscii = "20" + certExpAscii;
					DateTime certExpDateTime = DateTime.ParseExact(certExpAscii, "yyyyMMddHHmmssK", null, System.Globalization.DateTimeStyles.AdjustToUniversal);
					// These are seconds since year 1, not Unix time. Only the difference between
					// the two values is used, so that is enough.
					long certExpEpoch = certExpDateTime.Ticks / TimeSpan.TicksPerSecond;
					long nowEpoch = DateTime.UtcNow.Ticks/TimeSpan.TicksPerSecond;

					if (nowEpoch > certExpEpoch)
					{
						m_Log.Warn("Applet certificate expired, kicking off re-provisioning");
						isProvisioningNeeded = true;

						// The stored file is deleted only when the certificate has already
						// expired. When it is merely close to expiry, the file is kept until new
						// sealed data replaces it.
						File.Delete(ModuleConstants.BlobDirectory + ModuleConstants.AppletBlobFileName);
					}
					else if ((certExpEpoch - nowEpoch) <= effective_cert_life)
					{
						m_Log.Warn("Applet certificate expiring soon, kicking off re-provisioning");
						isProvisioningNeeded = true;
					}
					else
					{
						//Save the cert expiration date in the blob object
						blob.CertExpInfo = certExpAscii;
						m_Log.Debug("Applet certificate is not expiring anytime soon");
					}
				}
				else
				{
					m_Log.Warn("Applet sealed data is corrupt, kicking off re-provisioning");
					isProvisioningNeeded = true;
				}

				// This is also set when the applet expiry is near or missing. A false return from
				// IsBlobValid still triggers provisioning in Initialize.
				m_BlobIntegrityVerified = true;
			}
			catch (Exception e)
			{
				// Exceptions here are swallowed, and the method returns whatever
				// isProvisioningNeeded was at that point.
				m_Log.Error("Oops..!", e);
			}
			finally
			{
				if (appletSessionHandle != INVALID_SESSION)
				{
					PaymentAppletWrapper.PaymentAppletCloseSession(appletSessionHandle);
				}
			}

			return isProvisioningNeeded;
		}
		
		/// <summary>
		/// Check if the Applet certificate is near expiration
		/// Also decide if a new provisioning is needed
		/// </summary>
		private bool CheckAppletCertificateExpiration(AppletBlobData blob, int days = 0)
		{
			long effective_cert_life = days * 24 * 3600;
			bool isProvisioningNeeded = false;

			DateTime certExpDateTime = DateTime.ParseExact(blob.CertExpInfo, "yyyyMMddHHmmssK", null, System.Globalization.DateTimeStyles.AdjustToUniversal);
			long certExpEpoch = certExpDateTime.Ticks / TimeSpan.TicksPerSecond;
			long nowEpoch = DateTime.UtcNow.Ticks/TimeSpan.TicksPerSecond;

			if (nowEpoch > certExpEpoch)
			{
				m_Log.Warn("Applet certificate expired at " + blob.CertExpInfo + ", kicking off re-provisioning");
				isProvisioningNeeded = true;
			}
			else if ((certExpEpoch - nowEpoch) <= effective_cert_life)
			{
				m_Log.Warn("Applet certificate expiring soon at " + blob.CertExpInfo + ", kicking off re-provisioning");
				isProvisioningNeeded = true;
			}
			else
			{
				m_Log.Debug("Applet certificate is not expiring anytime soon, cert expires at " + blob.CertExpInfo);
			}

			return isProvisioningNeeded;
		}
		
		private bool CheckIssuerCertificateExpiration(AppletBlobData blob, int days = 0)
		{
			bool isProvisioningNeeded = false;
			byte[] blobDataBytes = Convert.FromBase64String(blob.Value);
			int clientCertOffset = BitConverter.ToInt32(blobDataBytes, 8);
			int messageLength = BitConverter.ToInt32(blobDataBytes, 48);
			int ownerAuthLength = BitConverter.ToInt32(blobDataBytes, 52);
			// The issuer certificate starts after an 80-byte header, the client certificate, twice
			// the message length and the owner auth. For example, clientCertOffset 100,
			// messageLength 10 and ownerAuthLength 20 give 80 + 100 + 20 + 20 = 220. The length
			// fields must match the bytes actually present, or Array.Copy throws.
			int serverCertOffset = 80 + clientCertOffset
							  + messageLength * 2 + ownerAuthLength;
			int serverCertLen = BitConverter.ToInt32(blobDataBytes, 56);
			byte[] issuerCertBytes = new byte[serverCertLen];
			Array.Copy(blobDataBytes, serverCertOffset, issuerCertBytes, 0, serverCertLen);

			X509Certificate serverCert = new X509Certificate(issuerCertBytes);
			string strServerCertExpiry = serverCert.GetExpirationDateString();
			serverCert.Dispose();

			// The expiry string and DateTime.Now are both local time, so the comparison uses local
			// time throughout.
			DateTime expiryDate = DateTime.Parse(strServerCertExpiry);
			DateTime now = DateTime.Now;

			// With days = 0, this only fires once the certificate has actually expired.
			if (now.AddDays(days) > expiryDate)
			{
				m_Log.Warn("Server certificate expired or expiring at " + strServerCertExpiry);

				// Pay App provisioning re-provisioning is cost intensive for the banks - we should only do it once with a valid certificate.
				// Hence, this additional check for days of the week/ days since last provisioning.
				// The code below is to distribute the re-provisioning of PA Applets across disparate days of the week.
				int reprovisioning_day = Convert.ToInt32(blob.DeviceInfo.Substring(0, 2), 16) % 7; // using this to compute the day of the week when
				m_Log.Debug("This computer is scheduled to reprovision on this weekday: " + reprovisioning_day);

				DateTime today = DateTime.Now;
				if ((int)(today.DayOfWeek) == reprovisioning_day)
				{
					// The blob file's last write time limits this machine to at most one
					// reprovisioning per calendar day. That holds even when the certificate is
					// already past expiry.
					if (File.GetLastWriteTime(@ModuleConstants.BlobDirectory + ModuleConstants.AppletBlobFileName).Date == DateTime.Today)
					{
						m_Log.Debug("Applet has already been provisioned at least once today, so no more reprovisionings today");
					}
					else
					{
						m_Log.Debug("Applet has not been provisioned today, reprovisioning is allowed");
						isProvisioningNeeded = true;
					}
				}

			}
			else
			{
				m_Log.Debug("Server certificate is not expiring anytime soon, cert expires at " + strServerCertExpiry);
			}

			return isProvisioningNeeded;
		}

		private byte[] GetIssuerCertSubjectKeyIdentifier(AppletBlobData blob)
		{
			// This is only possible after the blob is already initialized.
			byte[] blobDataBytes = Convert.FromBase64String(blob.Value);
			int clientCertOffset = BitConverter.ToInt32(blobDataBytes, 8);
			int messageLength = BitConverter.ToInt32(blobDataBytes, 48);
			int ownerAuthLength = BitConverter.ToInt32(blobDataBytes, 52);
			// This uses the same offset arithmetic as CheckIssuerCertificateExpiration. Both must
			// change together.
			int serverCertOffset = 80 + clientCertOffset
							  + messageLength * 2 + ownerAuthLength;
			int serverCertLen = BitConverter.ToInt32(blobDataBytes, 56);
			byte[] issuerCertBytes = new byte[serverCertLen];
			Array.Copy(blobDataBytes, serverCertOffset, issuerCertBytes, 0, serverCertLen);

			try
			{
				X509Certificate2 serverCert = new X509Certificate2(issuerCertBytes);
				X509SubjectKeyIdentifierExtension skidExtension =
							(X509SubjectKeyIdentifierExtension)serverCert.Extensions[OID_SUBJECT_KEY_IDENTIFIER];
				serverCert.Dispose();
				// RawData is the encoded extension value, not just the bare identifier bytes. The
				// enclave provisioner receives it as is, or null when the extension is missing or
				// the certificate can't be read.
				return skidExtension.RawData;
			}
			catch (Exception e)
			{
				m_Log.Error("Caught exception looking for Subject Key Identifier extension in issuer cert ", e);
				return null;
			}
		}

		protected override Task StartProvisioningTask(bool sync = false)
		{
			// The provisioning work runs on the thread pool. Initialize does not await the
			// returned task.
			return Task.Run(async () =>
			{
				IntPtr appletSessionHandle = IntPtr.Zero;
				IntPtr INVALID_SESSION = IntPtr.Zero;
				bool provisioningSuccessful = false;
				m_Log.DebugFormat("Starting SP Applet Provisioning: Endpoint : {0}",m_RestEndPoint);
				ProvisioningStartStatus startStatus = ProvisioningStartStatus.Failed;
				try
				{
					// A non-Success status returns early, but the finally block still reports
					// completion with that status.
					startStatus = ProvisioningStart(sync);
					// Provisioning already requested or not required
					if (startStatus != ProvisioningStartStatus.Success)
					{
						return;
					}

					//Provision EPID Keys...
					if(PaymentAppletWrapper.ProvisionEpid()!=0)
					{
						m_Log.Error("Provision Epid FAILED - Can't Proceed.");
						return;
					}

					if (!PaymentAppletWrapper.PaymentAppletInit())
					{
						m_Log.Error("Applet init has FAILED");
						return;
					}

					appletSessionHandle = PaymentAppletWrapper.PaymentAppletOpenSession();

					if (appletSessionHandle == INVALID_SESSION)
					{
						m_Log.Error("Session Handle for Payment Applet FAILED");
						return;
					}

					m_Log.Debug("Applet Initialization Succeeded - Now Let's go get S1");
					
					byte[] s1Data = PaymentAppletWrapper.GetS1(appletSessionHandle);
					
					if (s1Data==null)
					{
						m_Log.Error("Failed to get S1 from applet");
						return;
					}

					m_Log.DebugFormat("We got the S1 from Applet with length: {0} - Now send S1 data to ISA Backend to get S2 ", s1Data.Length);

					// The exchange runs in order: S1 goes to the backend for S2, then M3 goes to
					// the backend for M4. Each step needs the output of the one before it.
					SigmaInfo sigma = new SigmaInfo()
					{
						sessionstate = (int)BackendSessionStates.S1,
						data = Convert.ToBase64String(s1Data)
					};
					// Post this data to backend and get the next halc
					byte[] s2Data = await PostDataToBackEnd(sigma);

					if (s2Data == null)
					{
						m_Log.Error("ISA Backend FAILED to return S2");
						return;
					}

					m_Log.DebugFormat("We got the S2 from Backend with length : {0} - Send S2 data to Applet and getback m3Data", s2Data.Length);

					//Process S2
					byte[] m3Data = PaymentAppletWrapper.ProcessS2GetM3(appletSessionHandle, s2Data);

					if (m3Data == null)
					{
						m_Log.Error("PaymentAppletWrapper FAILED to get M3");
						return;
					}

					m_Log.DebugFormat("We got the m3Data with length : {0} - Send this m3Data to ISA Backend to get M4", m3Data.Length);

					//Post to Backend and get M4 back
					sigma.sessionstate = (int)BackendSessionStates.M3;
					sigma.data = Convert.ToBase64String(m3Data);
					
					byte[] m4Data = await PostDataToBackEnd(sigma);

					if (m4Data == null)
					{
						m_Log.Error("ISA Backend FAILED to return M4");
						return;
					}

					m_Log.DebugFormat("We got the m4Data from Backend with length : {0} - Proicess this m4Data to get Sealed Provider Data", m4Data.Length);
					//Process M4
					byte[] sealedData = PaymentAppletWrapper.ProcessM4ReturnSealedData(appletSessionHandle, m4Data);

					if (sealedData != null && sealedData.Length > 0)
					{
                        m_Log.Debug("We got the SealedData. Woohoo!");

						// Now let's store the file blob.
						AppletBlobData blob = new AppletBlobData();
						blob.Value = Convert.ToBase64String(sealedData);

						byte[] deviceBytes = PaymentAppletWrapper.GetDeviceInfo(appletSessionHandle, sealedData);
                        byte[] secLvlBytes = PaymentAppletWrapper.GetSecurityLevel(appletSessionHandle, sealedData);
                        byte[] certExpBytes = PaymentAppletWrapper.GetCertExpirationDate(appletSessionHandle, sealedData);

                        if (deviceBytes != null)
                        {
                            string devInfo = ASCIIEncoding.ASCII.GetString(deviceBytes);
                            int len = devInfo.Length / 2;
                            blob.DeviceInfo = devInfo.Substring(0, len);
                            blob.ReservedInfo = devInfo.Substring(len,len);
                            m_Log.Debug("device info = " + devInfo);
                        }

                        if (secLvlBytes != null)
                        {
                            blob.SecurityInfo = ASCIIEncoding.ASCII.GetString(secLvlBytes);
                            m_Log.Debug("security level = " + blob.SecurityInfo);
                        }

                        if (certExpBytes != null)
                        {
                            // The expiry is stored in the same "20"-prefixed, yyyyMMddHHmmssK form
                            // that CheckAppletCertificateExpiration parses.
                            blob.CertExpInfo = "20" + ASCIIEncoding.ASCII.GetString(certExpBytes);
                            m_Log.Debug("cert expiration date = " + blob.CertExpInfo);
                        }
						//Write the blob to file
						WriteProvisionBlob<AppletBlobData>(blob,ModuleConstants.AppletBlobFileName);
						// BlobData must be assigned before the enclave provisioner reads the
						// issuer certificate from it.
						BlobData = blob;
                        SealedData = sealedData;

                        if (!m_EnclaveProvisioner.IsInitialized())
                        {
							// This is also dependent on BlobData so it needs 
							// to come after it is initialized.
                            m_EnclaveProvisioner.Initialize(GetIssuerCertSubjectKeyIdentifier(BlobData));
                        }

						// Provisioning completes successfully!
						provisioningSuccessful = true;
						return;
					}
					else
					{
						m_Log.Error("PaymentAppletWrapper FAILED to get SealedData");
					}
					return;
				}
				catch (Exception e)
				{
					m_Log.Error("Oops..!", e);
					return;
				}
				finally
				{
					// The session is closed on every path, including early returns and exceptions.
					if (appletSessionHandle != INVALID_SESSION)
					{
						PaymentAppletWrapper.PaymentAppletCloseSession(appletSessionHandle);
					}

					ProvisioningComplete(startStatus, provisioningSuccessful, sync);
					// The event fires only when no other provisioning run is still active. This
					// keeps listeners from getting a result while another run is still pending.
					if (!IsProvisioningRunning())
                    {
						OnProvisioningComplete?.Invoke(provisioningSuccessful);
					}
				}
			});
		}

		private async Task<byte[]> PostDataToBackEnd(SigmaInfo sigma)
		{
			// Each post creates its own client, and the finally block disposes of it.
			HttpClient hClient = new HttpClient();
			try
			{
				byte[] backendData = null;

				//Populate Http headers
				hClient.DefaultRequestHeaders.Accept.Clear();
				hClient.DefaultRequestHeaders.AcceptLanguage.Add(new StringWithQualityHeaderValue(CultureInfo.CurrentCulture.Name));
				hClient.DefaultRequestHeaders.Add("Authorization", "TOKEN " + Base64ApiKey);

				m_Log.Debug("Serialize the sigma data before posting");
				JavaScriptSerializer myJsonSerializer = new JavaScriptSerializer();
				string jsonSigma = myJsonSerializer.Serialize(sigma);
				m_Log.DebugFormat("Posting Serialized sigma data", jsonSigma);

				hClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
				HttpResponseMessage response = await hClient.PostAsync(new Uri(m_RestEndPoint), new StringContent(jsonSigma, Encoding.UTF8, "application/json"));
				if (response.IsSuccessStatusCode)
                {
                    // A non-success status returns null without reading the body.
                    string strResponse = await response.Content.ReadAsStringAsync();

                    m_Log.DebugFormat("We got the Backend Response", strResponse);
                    // A response with a null data field makes Convert throw. The general catch
                    // then turns that into a null result.
                    SigmaInfo sigmaInfo = myJsonSerializer.Deserialize<SigmaInfo>(strResponse);
					if (sigmaInfo != null)
					{
						backendData = Convert.FromBase64String(sigmaInfo.data);
						// The backend's session id is written back into the caller's object for
						// the next step of the exchange.
						sigma.sessionid = sigmaInfo.sessionid;
					}
				}
				else
                {
                    m_Log.Info("The Http Call did not succeed" + response.StatusCode);
				}

				return backendData;
			}
			catch(HttpRequestException httpEx)
			{
				// Network availability is checked only to choose the log message. Either way the
				// result is null.
				if (!IsNetworkAvailable())
				{
					m_Log.Error("Network Connection is Unavailable!");
				}
				else
				{
					m_Log.Error("Exception Transacting with backend server :",httpEx);
				}

				return null;
			}
			catch (Exception e)
			{
				m_Log.Error("Exception posting data to the backend server!", e);
				return null;
			}
			finally
			{
				hClient.Dispose();
			}
		}

		private string Base64ApiKey
		{
			get {
				string apiKey = "abcd123";
				return Convert.ToBase64String(Encoding.ASCII.GetBytes(apiKey));
			}
		}
	}
}
