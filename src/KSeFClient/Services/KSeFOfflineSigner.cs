/*
 * Builds the signed verification URL for an invoice issued offline. BuildSignedPayload normalises
 * the host and joins the path segments. BuildCertificateQrUrl fills in the certificate serial,
 * signs the UTF-8 bytes of that payload through Sign, and appends the Base64URL signature. Sign
 * uses ECDSA for an EC key and otherwise RSA-PSS, retrying with exported parameters in RSACng when
 * the key refuses PSS. Failures are logged and reported as null rather than thrown to the caller
 * of BuildCertificateQrUrl.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace KSeFClient.Services
{
    /// <summary>
    /// Składanie podpisanego kodu weryfikacji (QR II) dla faktury w trybie offline.
    ///
    /// Format wejściowy (ciąg znaków do podpisania): {host}/certificate/{contextType}/{contextValue}/{NIP}/{nrSeriiCertyfikatu(hex)}/{hashBase64Url}
    /// Wynik: https://{host}/certificate/{contextType}/{contextValue}/{NIP}/{nrSeriiCertyfikatu}/{hashBase64Url}/{podpisBase64Url}
    ///
    /// Podpis: RSASSA-PSS SHA-256 dla certyfikatu typu RSA, ECDSA SHA-256 dla certyfikatu typu EC.
    /// </summary>
    public class KSeFOfflineSigner
    {
        private readonly KSeFClient.Infrastructure.Logger _logger;

        public KSeFOfflineSigner(KSeFClient.Infrastructure.Logger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Buduje czysty URL do podpisania (bez doklejonego podpisu): host + sciezka.
        /// contextType: typ kontekstu, contextValue: wartosc kontekstu.
        /// </summary>
        public static string BuildSignedPayload(string host, string contextType, string contextValue, string nip, string certSerial, string hashBase64Url)
        {
            host = (host ?? "").Trim();
            if (host.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) host = host.Substring(8);
            if (host.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) host = host.Substring(7);
            host = host.TrimEnd('/');
            // Segments are joined without escaping; a null segment becomes empty and leaves a
            // double slash.
            return host + "/certificate/" + contextType + "/" + contextValue + "/" + nip + "/" + certSerial + "/" + hashBase64Url;
        }

        /// <summary>
        /// Składa pełny podpisany URL QR II z danych faktury i certyfikatu offline.
        /// </summary>
        public string BuildCertificateQrUrl(string host, string contextType, string contextValue, string nip, X509Certificate2 offlineCert, string hashBase64Url)
        {
            try
            {
                // Without a private key no signature is possible, so the method logs and returns
                // null before building anything.
                if (offlineCert == null || !offlineCert.HasPrivateKey)
                {
                    _logger.Error("QR II: brak certyfikatu offline z kluczem prywatnym");
                    return null;
                }

                // SerialNumber is the hex serial string that the payload format expects.
                string serial = offlineCert.SerialNumber;
                string payload = BuildSignedPayload(host, contextType, contextValue, nip, serial, hashBase64Url);
                byte[] payloadBytes = Encoding.UTF8.GetBytes(payload);
                byte[] signature = Sign(payloadBytes, offlineCert);
                // Sign has already logged its reason, so null is just passed on.
                if (signature == null) return null;

                string signatureBase64Url = ToBase64Url(signature);
                return "https://" + payload + "/" + signatureBase64Url;
            }
            catch (Exception ex)
            {
                _logger.Error("BuildCertificateQrUrl: " + ex.Message);
                _logger.LogErrorToFile("BuildCertificateQrUrl", 0, ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Podpisuje ładunek odpowiednim algorytmem zależnym od typu klucza certyfikatu.
        /// </summary>
        public byte[] Sign(byte[] payload, X509Certificate2 cert)
        {
            // EC is tried first; GetECDsaPrivateKey yields null for a non-EC key, so the flow
            // falls through to RSA.
            ECDsa ecdsa = cert.GetECDsaPrivateKey();
            if (ecdsa != null)
            {
                using (ecdsa)
                {
                    // .NET ECDsa.SignData returns the fixed-size r||s form, not DER.
                    return ecdsa.SignData(payload, HashAlgorithmName.SHA256);
                }
            }

            RSA rsa = cert.GetRSAPrivateKey();
            if (rsa == null)
            {
                _logger.Error("QR II: certyfikat nie ma klucza RSA ani EC");
                return null;
            }

            using (rsa)
            {
                try
                {
                    // Some key providers throw CryptographicException for PSS padding, which
                    // triggers the export path below.
                    return rsa.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
                }
                catch (CryptographicException cryptEx)
                {
                    // Klucz bez wsparcia RSA-PSS — probujemy wyeksportowac parametry i podpisac
                    // nowym obiektem RSACng.
                    try
                    {
                        // Exporting needs an exportable private key; if this or the RSACng signing
                        // fails, the outer exception message is logged and null returned.
                        RSAParameters exported = rsa.ExportParameters(true);
                        using (var rsaCng = new RSACng())
                        {
                            rsaCng.ImportParameters(exported);
                            return rsaCng.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
                        }
                    }
                    catch
                    {
                        _logger.Error("QR II: klucz certyfikatu offline jest w CAPI bez mozliwosci eksportu - RSASSA-PSS niedostepne. Zamow certyfikat offline w kliencie (przycisk na zakladce Uwierzytelnianie) albo zaimportuj pare .crt/.key. (" + cryptEx.Message + ")");
                        return null;
                    }
                }
            }
        }

        public static string ToBase64Url(byte[] data)
        {
            // Base64URL without padding: a 256-byte RSA signature is 344 Base64 characters ending
            // in "=", trimmed to 342.
            return Convert.ToBase64String(data).Replace('+', '-').Replace('/', '_').TrimEnd('=');
        }
    }
}
