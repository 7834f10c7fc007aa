using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using KSeFClient.Infrastructure;
using KSeFClient.Models;

namespace KSeFClient.Services
{
    /// <summary>
    /// Generacja CSR PKCS#10 pod certyfikat KSeF z nazwy wyróżniającej (DN)
    /// pobranej przez GET /certificates/enrollments/data (rozdział 4.8.4.3).
    ///
    /// CSR jest budowany zawsze tak samo:
    ///   - klucz RSA (2048), podpis SHA-256withRSA (PKCS#1),
    ///   - bez atrybutu extensionRequest.
    /// </summary>
    public class KSeFCsrBuilder
    {
        private readonly Logger _logger;

        public KSeFCsrBuilder(Logger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Buduje CSR (Base64 DER) i zwraca pare kluczy RSA.
        /// Gdy cngKey=true generuje klucz RSA przez CNG,
        /// w przeciwnym razie przez RSA.Create. Klucz prywatny
        /// trzeba zachowac (obiekt zwrocony przez out) do pozniejszego zainstalowania certyfikatu.
        /// Zwraca pusty string przy bledzie.
        /// </summary>
        public string BuildCsr(CertEnrollmentData data, out RSA privateKey, bool cngKey = false)
        {
            privateKey = null;
            try
            {
                // CommonName is the only attribute required here; every other DN attribute may be
                // empty and is simply left out of the subject.
                if (data == null || string.IsNullOrEmpty(data.CommonName))
                {
                    _logger.Error("BuildCsr: brak danych z /certificates/enrollments/data");
                    return "";
                }

                // 1. Nazwa wyrozniajaca zlozona wprost z odpowiedzi serwera (atrybut -> X.500).
                string dn = BuildDistinguishedName(data);
                _logger.Log("CSR - nazwa wyróżniona: " + dn);

                // 2. Para kluczy RSA 2048. Zwracana przez out do pozniejszego
                //    zainstalowania certyfikatu. Domyslnie RSA.Create; przy cngKey RSA przez CNG.
                RSA rsa = cngKey ? new RSACng(2048) : RSA.Create(2048);

                // 3. Sam CertificateRequest bez extensionRequest.
                CertificateRequest request = new CertificateRequest(
                    new X500DistinguishedName(dn),
                    rsa,
                    HashAlgorithmName.SHA256,
                    RSASignaturePadding.Pkcs1);

                // 4. Eksport PKCS#10 DER i Base64.
                byte[] der = request.CreateSigningRequest();
                // The key is handed out only after the request is signed, so on any failure the
                // caller receives null and an empty string together.
                privateKey = rsa;
                _logger.Log("CSR wygenerowany (" + der.Length.ToString() + " bajtów, RSA 2048)");
                return Convert.ToBase64String(der);
            }
            catch (Exception ex)
            {
                _logger.Error("BuildCsr: " + ex.Message);
                // Every failure is logged and turned into an empty string, so callers must check
                // for "" rather than catch exceptions.
                _logger.LogErrorToFile("BuildCsr", 0, ex.Message);
                return "";
            }
        }

        /// <summary>
        /// Sklada nazwe wyrozniajaca (X.500) z odpowiedzi GET /certificates/enrollments/data
        /// (rozdzial 4.8.4.3): kazdy atrybut DN to para "krotki kod = wartosc", separatory ", ",
        /// puste atrybuty pomijane.
        /// </summary>
        public static string BuildDistinguishedName(CertEnrollmentData data)
        {
            List<string> parts = new List<string>();
            Add(parts, "CN", data.CommonName);
            Add(parts, "G", data.GivenName);
            Add(parts, "SN", data.Surname);
            Add(parts, "O", data.OrganizationName);
            // Attributes with no short name are written as OID.x.y.z so X500DistinguishedName can
            // parse them; their order here sets the order of the subject.
            Add(parts, "OID.2.5.4.97", data.OrganizationIdentifier);
            Add(parts, "C", data.CountryName);
            Add(parts, "SERIALNUMBER", data.SerialNumber);
            Add(parts, "OID.0.9.2342.19200300.100.1.1", data.UniqueIdentifier);
            // With only CommonName set the result is a single pair such as "CN=value", with no
            // separator.
            return string.Join(", ", parts.ToArray());
        }

        private static void Add(List<string> parts, string key, string value)
        {
            if (string.IsNullOrEmpty(value)) return;
            parts.Add(key + "=" + EscapeDnValue(value));
        }

        /// <summary>
        /// Wartosc DN ze znakami specjalnymi: "," "+" """ "\" "<" ">" ";" oraz "=" ujeta w cudzyslow,
        /// cudzyslow w srodku podwojony (parser nazw Windows nie przyjmuje ucieczki "\").
        /// </summary>
        private static string EscapeDnValue(string value)
        {
            bool quote = false;
            StringBuilder sb = new StringBuilder(value.Length + 8);
            foreach (char c in value)
            {
                // Only these eight characters make the value quoted; leading or trailing spaces
                // and a leading '#' pass through unchanged.
                if (c == ',' || c == '+' || c == '"' || c == '\\' || c == '<' || c == '>' || c == ';' || c == '=')
                    quote = true;
                if (c == '"')
                    sb.Append('"');
                sb.Append(c);
            }
            return quote ? "\"" + sb.ToString() + "\"" : sb.ToString();
        }

        /// <summary>
        /// Instaluje w magazynie CurrentUser\My certyfikat uzyskany z KSeF (Base64 DER) po sparowaniu
        /// z kluczem prywatnym wygenerowanym przez BuildCsr.
        /// Zwraca odcisk certyfikatu (thumbprint); pusty string przy bledzie.
        /// </summary>
        public string InstallIssuedCertificate(string certificateBase64, RSA privateKey)
        {
            X509Certificate2 issued = null;
            X509Certificate2 withKey = null;
            byte[] pfx = null;
            try
            {
                // Both the issued certificate and the exact key object returned by BuildCsr are
                // required; a different key fails in CopyWithPrivateKey and ends up as "".
                if (string.IsNullOrEmpty(certificateBase64) || privateKey == null)
                {
                    _logger.Error("InstallIssuedCertificate: brak certyfikatu lub klucza");
                    return "";
                }
                issued = new X509Certificate2(Convert.FromBase64String(certificateBase64));
                // A fresh random password only protects the PFX bytes while they sit in memory
                // between export and re-import; it is never stored or returned.
                string pfxPassword = Guid.NewGuid().ToString("N");
                withKey = issued.CopyWithPrivateKey(privateKey);
                pfx = withKey.Export(X509ContentType.Pfx, pfxPassword);
                // Reloading from PFX with PersistKeySet is what lets the private key outlive this
                // process; the key attached by CopyWithPrivateKey alone would not stay with the
                // stored certificate. UserKeySet keeps the key in the current user's profile to
                // match the CurrentUser store.
                X509Certificate2 installed = new X509Certificate2(pfx, pfxPassword,
                    X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.PersistKeySet);
                X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadWrite);
                // The store is closed even when Add throws, and that exception still reaches the
                // outer catch.
                try { store.Add(installed); } finally { store.Close(); }
                _logger.Log("Certyfikat KSeF zainstalowany w magazynie Windows (odcisk " + installed.Thumbprint + ")");
                // The thumbprint is read from the certificate as reloaded and stored, so it
                // identifies the installed entry.
                return installed.Thumbprint;
            }
            catch (Exception ex)
            {
                _logger.Error("InstallIssuedCertificate: " + ex.Message);
                _logger.LogErrorToFile("InstallIssuedCertificate", 0, ex.Message);
                return "";
            }
            finally
            {
                // The PFX holds the exported private key, so its buffer is zeroed on every path,
                // including failures after export.
                if (pfx != null) Array.Clear(pfx, 0, pfx.Length);
                if (withKey != null) withKey.Reset();
            }
        }
    }
}
