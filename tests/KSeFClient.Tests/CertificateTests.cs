using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using KSeFClient.Infrastructure;
using KSeFClient.Models;
using KSeFClient.Services;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Xunit;

namespace KSeFClient.Tests
{
    /// <summary>
    /// Shares the stub fixture and the singleton AppState with the other stub tests, so these never
    /// run alongside them.
    /// </summary>
    [Collection("Stub")]
    public class CertificateTests
    {
        private readonly StubFixture _stub;
        /// <summary>
        /// The application-wide logger from AppState, passed to every service built here.
        /// </summary>
        private readonly Logger _logger = AppState.Instance.Logger;

        public CertificateTests(StubFixture stub)
        {
            _stub = stub;
        }

        [Fact]
        public void PfxChosenInTheSettingsLogsInWithAXadesSignatureForItsNipOnly()
        {
            string nip = "5550000001";
            var key = NewKey();
            // A random file name in the temp folder avoids clashes between runs; the file is
            // deleted as soon as it has been read back.
            string pfx = Path.Combine(Path.GetTempPath(), "ksef-test-" + Guid.NewGuid().ToString("N") + ".pfx");
            var store = new Pkcs12StoreBuilder().Build();
            // One key entry under the alias "k", with a one-certificate chain holding the
            // self-signed certificate.
            store.SetKeyEntry("k", new AsymmetricKeyEntry(key.Private),
                new[] { new X509CertificateEntry(SelfSigned(key, "CN=Jan Kowalski,SERIALNUMBER=TINPL-" + nip + ",C=PL")) });
            // The using block closes the stream so the file is complete before LoadPfx opens it.
            using (var f = File.Create(pfx)) store.Save(f, "haslo".ToCharArray(), new SecureRandom());

            // cmdBrowsePfx: the file and the protected password go into the settings ...
            var certStore = new KSeFCertificateStore(_logger);
            var config = new ConfigService(_logger);
            // Describe starts with the certificate's common name, which proves the password opened
            // the PFX.
            Assert.StartsWith("Jan Kowalski", KSeFCertificateStore.Describe(certStore.LoadPfx(pfx, "haslo")));
            var settings = config.LoadAuthConfig(nip, "TEST");
            settings.AuthMethod = "Pfx";
            settings.PfxPath = pfx;
            // Clearing the thumbprint leaves the PFX path as the only source of the certificate
            // for this profile.
            settings.CertThumbprint = "";
            // The password is stored only in protected form and is turned back into plain text by
            // Unprotect when the PFX is loaded again.
            settings.PfxPasswordProtected = SecretProtector.Protect("haslo");
            config.SaveAuthConfig(nip, "TEST", settings);

            // ... and ResolveCertificateForAuth reads them back.
            var stored = config.LoadAuthConfig(nip, "TEST");
            Assert.Equal("Pfx", stored.AuthMethod);
            // Loads the certificate from the values that survived the save and reload, as the form
            // does before a login.
            var cert = certStore.LoadPfx(stored.PfxPath, SecretProtector.Unprotect(stored.PfxPasswordProtected));
            File.Delete(pfx);

            // The certificate's subject carries 5550000001, so a login for 5550000002 is refused
            // with 415.
            var foreign = LoginWithSignature("5550000002", cert, true);
            Assert.False(foreign.Success);
            Assert.Equal("415", foreign.ErrorCode);

            // isTest true: a self-signed certificate has no chain, which only the non-PROD path
            // tolerates.
            var result = LoginWithSignature(nip, cert, true);
            Assert.True(result.Success, result.ErrorMessage);
            Assert.True(_stub.Auth.IsTokenValid());
        }

        [Fact]
        public void EnrolledCertificateIsRetrievedLogsInAndIsRevoked()
        {
            string nip = "5550000003";
            // Uses the fixture's HTTP client, so requests carry the session of the latest login.
            var certs = new KSeFCertificateService(_stub.Http, _logger);
            _stub.LoginAs(nip);
            // After LoginAs alone the enrollment data call fails with 25001; it succeeds only
            // after the signature login below.
            Assert.Equal("25001", certs.GetEnrollmentData().ErrorCode);

            var signerKey = NewKey();
            // GIVENNAME and SURNAME in the signer's subject are what the enrollment data returns,
            // as the Surname check shows.
            var signer = WithKey(SelfSigned(signerKey, "CN=Anna Nowak,GIVENNAME=Anna,SURNAME=Nowak,SERIALNUMBER=TINPL-" + nip + ",C=PL").GetEncoded(), signerKey);
            Assert.True(LoginWithSignature(nip, signer, true).Success);

            // RequestCertificate: limits, enrollment data, CSR (made here: Mono has no CertificateRequest), enroll, wait, retrieve.
            var limits = certs.GetLimits();
            Assert.True(limits.CanRequest && limits.EnrollmentRemaining > 0, limits.ErrorMessage);
            var data = certs.GetEnrollmentData();
            Assert.True(data.Success, data.ErrorMessage);
            Assert.Equal("Nowak", data.Surname);
            // Adds the short keys "g" and "sn" to the default lookup so the DN string built by
            // KSeFCsrBuilder parses; the default table does not know them.
            var lookup = new Hashtable(X509Name.DefaultLookup) { ["g"] = X509Name.GivenName, ["sn"] = X509Name.Surname };
            var key = NewKey();
            // The CSR is signed with the new key, whose public half the issued certificate will
            // carry.
            var csr = new Pkcs10CertificationRequest("SHA256WITHRSA",
                new X509Name(false, lookup, KSeFCsrBuilder.BuildDistinguishedName(data)), key.Public, new Org.BouncyCastle.Asn1.DerSet(), key.Private);
            // The CSR goes over as Base64 of its DER encoding, requested for the Authentication
            // type.
            var enroll = certs.Enroll("Certyfikat testowy", Convert.ToBase64String(csr.GetEncoded()), "Authentication");
            Assert.True(enroll.Success, enroll.ErrorMessage);
            // Polls the enrollment by its reference until it is ready; the serial it reports is
            // the one retrieved next.
            var status = certs.WaitForEnrollment(enroll.ReferenceNumber, 3);
            Assert.True(status.IsReady, status.ErrorMessage);
            var retrieved = certs.Retrieve(status.CertificateSerialNumber);
            Assert.True(retrieved.Success, retrieved.ErrorMessage);
            // The retrieved DER holds only the public key, so it is paired with the CSR's private
            // key before signing.
            var issued = WithKey(Convert.FromBase64String(retrieved.CertificateBase64), key);
            string serial = issued.SerialNumber;
            Assert.Equal(status.CertificateSerialNumber, serial);

            // The KSeF certificate logs in with its chain checked, as in PROD.
            Assert.True(LoginWithSignature(nip, issued, false).Success);
            Assert.Equal("Active", certs.Query().Certificates.Single(c => c.SerialNumber == serial).Status);
            // Issuing one certificate lowers the remaining certificate count by exactly one.
            Assert.Equal(limits.CertificateRemaining - 1, certs.GetLimits().CertificateRemaining);

            // cmdCertRevoke: revoke, then the list shows it; the certificate no longer logs in.
            Assert.True(certs.Revoke(serial).Success);
            Assert.Equal("Revoked", certs.Query().Certificates.Single(c => c.SerialNumber == serial).Status);
            // After revocation the same certificate is refused with 460.
            Assert.Equal("460", LoginWithSignature(nip, issued, false).ErrorCode);
        }

        [Fact]
        public void MainFormLoadsTheProfilesProdCertificateAndTakesNoPlaceholderForAToken()
        {
            // The saved settings of a certificate user on PROD with no PROD token, selected by ActiveNIP.
            const string nip = "5550000005", ini = @"C:\DALNEMEX\KSEF2027\ksef_config.ini";
            // Keeps the original settings bytes so the finally block can restore them, or delete
            // the file if there was none.
            byte[] savedIni = File.Exists(ini) ? File.ReadAllBytes(ini) : null;
            // Put into the CurrentUser personal store so the form can find the certificate by the
            // thumbprint written to the settings.
            var cert = new X509Certificate2(SelfSigned(NewKey(), "CN=Jan Kowalski,SERIALNUMBER=TINPL-" + nip + ",C=PL").GetEncoded());
            var my = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            my.Open(OpenFlags.ReadWrite);
            my.Add(cert);
            // ActiveNIP selects the profile; the PROD environment with AuthMethod Certificate and
            // a PROD-specific thumbprint key and no token makes it a certificate-only user.
            File.WriteAllText(ini, "[KSeF]\r\nActiveNIP=" + nip + "\r\n\r\n[KSeF_" + nip + "]\r\nNIP=" + nip +
                "\r\nEnvironment=PROD\r\nAuthMethod=Certificate\r\nAuthCertThumbprint_PROD=" + cert.Thumbprint + "\r\n");
            // An empty access token means there is no PROD token to log in with.
            AppState.Instance.Config.AccessToken = "";
            var form = new KSeFClient.Forms.MainForm(true);
            try
            {
                // Loading reads the ActiveNIP profile and shows the description of the certificate
                // found in the store.
                Invoke(form, "MainForm_Load", form, EventArgs.Empty);
                Assert.Equal(KSeFCertificateStore.Describe(cert), Field<System.Windows.Forms.Label>(form, "lblCertInfo").Text);

                // Ticking "Tryb KSeF" sends no token login with the placeholder and keeps the mode on.
                var mode = Field<System.Windows.Forms.CheckBox>(form, "chkKSeFMode");
                // Unchecking and then checking raises the change handler, as a user ticking the
                // box would.
                mode.Checked = false;
                mode.Checked = true;
                Assert.True(mode.Checked);

                // tmrTokenCheck: an expiring session that can't be refreshed goes to the certificate login.
                bool certLogin = false;
                // Replaces the certificate re-login with a flag, so the test records the decision
                // without a real login.
                Field<KSeFAuthService>(form, "_authService").CertReAuthCallback = () => certLogin = true;
                AppState.Instance.Config.AccessToken = "expiring";
                AppState.Instance.Config.RefreshToken = "";
                // Expires now, with no refresh token, so the session cannot be refreshed and must
                // be renewed through the certificate.
                AppState.Instance.Config.TokenExpiry = DateTime.Now;
                // The timer handler is called directly several times in a row, and the flag must
                // be set by the end.
                for (int tick = 0; tick < 5; tick++) Invoke(form, "tmrTokenCheck_Tick", form, EventArgs.Empty);
                Assert.True(certLogin);
                // Turns the mode off again before the form is disposed.
                mode.Checked = false;
            }
            finally
            {
                form.Dispose();
                // Removes the test certificate so the user store is left as it was.
                my.Remove(cert);
                my.Close();
                if (savedIni != null) File.WriteAllBytes(ini, savedIni); else File.Delete(ini);
            }
        }

        /// <summary>
        /// Reads a private instance field by name; a wrong name makes GetField return null, and the
        /// call then throws.
        /// </summary>
        internal static T Field<T>(object target, string name) =>
            (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);

        /// <summary>
        /// Calls a private instance method by name with the given arguments; exceptions from the
        /// method arrive wrapped in TargetInvocationException.
        /// </summary>
        internal static void Invoke(object target, string name, params object[] args) =>
            target.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);

        [Fact]
        public void QrOfflineSignalGivesKod1ForFoundDocumentsAndErrorsForMissingOnes()
        {
            string nip = "5550000004";
            var signals = new SignalFileService();
            var config = new ConfigService(_logger);
            config.EnsureFoldersForNIP(nip);
            string outFolder = config.GetFoldersForNIP(nip)["OutFolder"];
            // The issue date 5 March 2026 reappears in the link as 05-03-2026, in day-month-year
            // order.
            byte[] xml = Encoding.UTF8.GetBytes(SampleInvoices.Fa3(nip, "5260250274", "FV/7/2026", new DateTime(2026, 3, 5)));
            File.WriteAllBytes(Path.Combine(outFolder, "FV_7.xml"), xml);
            string cmd = signals.GetSignalFilePath("qr_offline.cmd");
            // DOC_1 exists in the out folder while DOC_2 has no XML anywhere; the file is written
            // in code page 1250, as signal files are read.
            File.WriteAllText(cmd, "QR_OFFLINE\r\nNIP=" + nip + "\r\nDOC_1=FV_7\r\nDOC_2=FV_8\r\n", Encoding.GetEncoding(1250));

            // ProcessQrOfflineSignal's steps (MainForm.Auth.cs) with the GUI environment TEST.
            var req = signals.ParseQrOfflineSignal(cmd);
            var folders = config.GetFoldersForNIP(req.NIP);
            var auth = config.LoadAuthConfig(req.NIP, "TEST");
            var qr = new KSeFQRCodeService(_logger);
            var results = new List<QrOfflineDocResult>();
            foreach (string doc in req.Docs)
            {
                var item = new QrOfflineDocResult { Doc = doc };
                string path = Path.Combine(folders["OutFolder"], doc + ".xml");
                // A document not in the out folder is looked up in the archive before being
                // reported missing.
                if (!File.Exists(path)) path = Path.Combine(folders["OutArchiveFolder"], doc + ".xml");
                if (qr.TryBuildOfflineKod1(path, "TEST", out _, out string hash, out string url1)) { item.Hash = hash; item.Url1 = url1; }
                else item.Error = "XML_NOT_FOUND";
                results.Add(item);
            }
            signals.WriteQrOfflineResult("OK", "", "", string.IsNullOrEmpty(auth.OfflineCertThumbprint) ? "NO_OFFLINE_CERT" : "", results);

            var lines = File.ReadAllText(signals.GetSignalFilePath("qr_offline.result"), Encoding.GetEncoding(1250))
                .Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            // Base64url SHA-256 of the exact file bytes with padding dropped: 32 bytes give 44
            // Base64 characters ending in one '=', so 43 remain.
            string hash1 = Convert.ToBase64String(System.Security.Cryptography.SHA256.Create().ComputeHash(xml))
                .TrimEnd('=').Replace('+', '-').Replace('/', '_');
            Assert.Contains("CERT_ERROR=NO_OFFLINE_CERT", lines);
            Assert.Contains("HASH_1=" + hash1, lines);
            Assert.Contains("URL1_1=https://qr-test.ksef.mf.gov.pl/invoice/" + nip + "/05-03-2026/" + hash1, lines);
            // Result keys are numbered by the document's position in the signal, so the missing
            // second document gives ERROR_2.
            Assert.Contains("ERROR_2=XML_NOT_FOUND", lines);
        }

        /// <summary>MainForm.AuthenticateWithCertificate's sequence for a NIP and certificate (isTest = environment other than PROD).</summary>
        private KSeFAuthResult LoginWithSignature(string nip, X509Certificate2 cert, bool isTest)
        {
            KSeFConfig config = AppState.Instance.Config;
            // ParseIdentifier yields the normalised value and its identifier type, both of which
            // go into the request XML.
            var id = NipValidator.ParseIdentifier(nip);
            config.NIP = id.Value;
            config.IdentifierType = id.Mode;
            config.BaseUrl = _stub.BaseUrl;
            _stub.Auth.Initialize(config);
            _stub.Auth.LoadPublicKeys();
            // The challenge is requested for the "nip" context and embedded in the request that
            // gets signed.
            var challenge = _stub.Auth.GetAuthChallenge("nip");
            Assert.True(challenge.Success, challenge.ErrorMessage);
            var signer = new KSeFXadesSigner(_logger);
            string xml = signer.BuildAuthTokenRequestXml(challenge.Challenge, config.IdentifierType, config.NIP, "certificateSubject");
            return _stub.Auth.AuthenticateWithXades(Sign(signer, xml, cert), isTest);
        }

        /// <summary>
        /// SignXadesEnveloped, or under Mono its own steps with the certificate's key as Mono gives
        /// it: its GetSigningKey reopens that key as a type-24 CSP container, which Mono never finds.
        /// </summary>
        private static string Sign(KSeFXadesSigner signer, string xml, X509Certificate2 cert)
        {
            // An empty string means the signer could not use the certificate's key, so the same
            // signature is built below.
            string signed = signer.SignXadesEnveloped(xml, cert);
            if (signed != "") return signed;
            const string sha256 = "http://www.w3.org/2001/04/xmlenc#sha256";
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(xml);
            // SignedXmlWithId is an internal type of the client, created by reflection over the
            // document, like the signer's own signature.
            var signedXml = (SignedXml)Activator.CreateInstance(typeof(KSeFXadesSigner).Assembly.GetType("KSeFClient.Services.SignedXmlWithId"), doc);
            // Takes the key straight from the certificate, with no CSP container reopen involved.
            signedXml.SigningKey = cert.GetRSAPrivateKey();
            signedXml.Signature.Id = "Signature-KSeF";
            signedXml.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigExcC14NTransformUrl;
            signedXml.SignedInfo.SignatureMethod = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
            // An empty URI references the whole document; the enveloped transform keeps the
            // signature out of its own digest.
            var whole = new Reference("") { DigestMethod = sha256 };
            whole.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            whole.AddTransform(new XmlDsigExcC14NTransform());
            signedXml.AddReference(whole);
            var qualifying = new XmlDocument { PreserveWhitespace = true };
            // The qualifying properties come back as a string that may hold several top-level
            // nodes, so they are parsed inside a wrapper element and only its children are added.
            qualifying.LoadXml("<r>" + typeof(KSeFXadesSigner).GetMethod("BuildQualifyingPropertiesXml", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(signer, new object[] { cert }) + "</r>");
            signedXml.AddObject(new DataObject { Data = qualifying.DocumentElement.ChildNodes });
            // The second reference covers the SignedProperties element with id SignedProps-KSeF;
            // its type marks it as XAdES signed properties.
            var props = new Reference("#SignedProps-KSeF") { Type = "http://uri.etsi.org/01903#SignedProperties", DigestMethod = sha256 };
            props.AddTransform(new XmlDsigExcC14NTransform());
            signedXml.AddReference(props);
            signedXml.KeyInfo = new KeyInfo();
            // The certificate goes into KeyInfo so the verifier can take the subject, and with it
            // the NIP, from the signature.
            signedXml.KeyInfo.AddClause(new KeyInfoX509Data(cert));
            signedXml.ComputeSignature();
            // Appended under the root element, making the signature enveloped in the request it
            // signs.
            doc.DocumentElement.AppendChild(doc.ImportNode(signedXml.GetXml(), true));
            return doc.OuterXml;
        }

        /// <summary>
        /// An RSA key whose private fields, padded to full length, begin with a non-zero byte: Mono
        /// loses the private half of the others (GetRSAPrivateKey gives null, about one key in 30).
        /// </summary>
        private static AsymmetricCipherKeyPair NewKey()
        {
            var gen = new RsaKeyPairGenerator();
            gen.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            while (true)
            {
                var key = gen.GenerateKeyPair();
                var p = DotNetUtilities.ToRSAParameters((RsaPrivateCrtKeyParameters)key.Private);
                // Keeps a key only if the first byte of each of D, DP, DQ and InverseQ is
                // non-zero; otherwise it generates another.
                if (new[] { p.D, p.DP, p.DQ, p.InverseQ }.All(field => field[0] != 0)) return key;
            }
        }

        private static Org.BouncyCastle.X509.X509Certificate SelfSigned(AsymmetricCipherKeyPair key, string subject)
        {
            var gen = new Org.BouncyCastle.X509.X509V3CertificateGenerator();
            var name = new X509Name(subject);
            // The serial comes from the current UTC ticks, so certificates made one after another
            // get different serials.
            gen.SetSerialNumber(BigInteger.ValueOf(DateTime.UtcNow.Ticks));
            gen.SetIssuerDN(name);
            gen.SetSubjectDN(name);
            // Starts a day back so the certificate is already valid when the server checks it.
            gen.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            gen.SetNotAfter(DateTime.UtcNow.AddYears(1));
            gen.SetPublicKey(key.Public);
            return gen.Generate(new Asn1SignatureFactory("SHA256WITHRSA", key.Private));
        }

        /// <summary>
        /// Loads the DER certificate and attaches the BouncyCastle private key converted to an RSA
        /// object.
        /// </summary>
        private static X509Certificate2 WithKey(byte[] der, AsymmetricCipherKeyPair key) =>
            new X509Certificate2(der).CopyWithPrivateKey(DotNetUtilities.ToRSA((RsaPrivateCrtKeyParameters)key.Private));
    }
}
