using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using KSeFClient.Infrastructure;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.X509;

namespace KSeFClient.Services
{
    /// <summary>
    /// Szyfrowanie dla KSeF: RSA-OAEP (SHA-256, MGF1 SHA-256) kluczami publicznymi KSeF przez
    /// BouncyCastle, bo RSA Mono nie zna OAEP-SHA256; AES-256-CBC/PKCS7 i SHA-256 z
    /// System.Security.Cryptography.
    /// </summary>
    public class KSeFCryptoService
    {
        private readonly Logger _logger;
        private AsymmetricKeyParameter _tokenKey;
        private AsymmetricKeyParameter _symmetricKeyEncryptionKey;

        public KSeFCryptoService(Logger logger)
        {
            _logger = logger;
        }

        /// <summary>True once a token-encryption certificate has been loaded.</summary>
        public bool KeysLoaded { get { return _tokenKey != null; } }

        /// <summary>
        /// Takes the Base64 DER certificates from /security/public-key-certificates: the
        /// token-encryption one and the symmetric-key (invoice encryption) one. An empty or
        /// unreadable certificate leaves its key unset.
        /// </summary>
        public void SetCertificates(string tokenEncryptionCertB64, string invoiceEncryptionCertB64)
        {
            _tokenKey = ReadPublicKey(tokenEncryptionCertB64, "tokenEncryption");
            _symmetricKeyEncryptionKey = ReadPublicKey(invoiceEncryptionCertB64, "invoiceEncryption");
        }

        /// <summary>
        /// Base64 of RSA-OAEP(UTF-8 "token|&lt;Unix ms of the challenge timestamp&gt;") with the
        /// token-encryption key; "" on failure.
        /// </summary>
        public string EncryptToken(string ksefToken, string challengeTimestamp)
        {
            try
            {
                if (_tokenKey == null)
                {
                    _logger.Error("EncryptToken: brak klucza publicznego KSeF do szyfrowania tokena");
                    return "";
                }
                DateTimeOffset timestamp = DateTimeOffset.Parse(challengeTimestamp, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal);
                string plain = ksefToken + "|" + timestamp.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture);
                return Convert.ToBase64String(RsaOaepEncrypt(_tokenKey, Encoding.UTF8.GetBytes(plain)));
            }
            catch (Exception ex)
            {
                _logger.Error("EncryptToken: " + ex.Message);
                return "";
            }
        }

        /// <summary>Base64 of the AES key wrapped with the symmetric-key certificate; "" on failure.</summary>
        public string EncryptAESKeyWithRSA(byte[] aesKey)
        {
            try
            {
                if (_symmetricKeyEncryptionKey == null)
                {
                    _logger.Error("EncryptAESKeyWithRSA: brak klucza publicznego KSeF do szyfrowania klucza AES");
                    return "";
                }
                return Convert.ToBase64String(RsaOaepEncrypt(_symmetricKeyEncryptionKey, aesKey));
            }
            catch (Exception ex)
            {
                _logger.Error("EncryptAESKeyWithRSA: " + ex.Message);
                return "";
            }
        }

        /// <summary>
        /// Self-contained envelope for POST /invoices: Base64 of RSA-OAEP(new AES key) ‖ IV ‖
        /// AES-256-CBC(UTF-8 xml); "" on failure.
        /// </summary>
        public string EncryptInvoice(string xml)
        {
            try
            {
                byte[] key = GenerateRandomBytes(32);
                byte[] iv = GenerateRandomBytes(16);
                string wrappedKey = EncryptAESKeyWithRSA(key);
                byte[] body = AES_CBC_Encrypt(new UTF8Encoding(false).GetBytes(xml ?? ""), key, iv);
                if (string.IsNullOrEmpty(wrappedKey) || body == null) return "";

                using (var ms = new MemoryStream())
                {
                    byte[] keyBytes = Convert.FromBase64String(wrappedKey);
                    ms.Write(keyBytes, 0, keyBytes.Length);
                    ms.Write(iv, 0, iv.Length);
                    ms.Write(body, 0, body.Length);
                    return Convert.ToBase64String(ms.ToArray());
                }
            }
            catch (Exception ex)
            {
                _logger.Error("EncryptInvoice: " + ex.Message);
                return "";
            }
        }

        /// <summary>AES-256-CBC with PKCS7 padding, no IV prefix; null on failure.</summary>
        public byte[] AES_CBC_Encrypt(byte[] data, byte[] key, byte[] iv)
        {
            return AesTransform(data, key, iv, true);
        }

        /// <summary>Reverse of AES_CBC_Encrypt; null on failure (wrong key, IV or padding).</summary>
        public byte[] AES_CBC_Decrypt(byte[] data, byte[] key, byte[] iv)
        {
            return AesTransform(data, key, iv, false);
        }

        /// <summary>SHA-256 of the UTF-8 bytes (no BOM), standard Base64.</summary>
        public string ComputeSHA256Base64(string text)
        {
            return ComputeSHA256Base64(new UTF8Encoding(false).GetBytes(text ?? ""));
        }

        public string ComputeSHA256Base64(byte[] data)
        {
            using (var sha = SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(data));
        }

        public static byte[] GenerateRandomBytes(int count)
        {
            byte[] bytes = new byte[count];
            using (var rng = new RNGCryptoServiceProvider())
                rng.GetBytes(bytes);
            return bytes;
        }

        private byte[] AesTransform(byte[] data, byte[] key, byte[] iv, bool encrypt)
        {
            try
            {
                using (var aes = Aes.Create())
                {
                    aes.KeySize = 256;
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;
                    aes.Key = key;
                    aes.IV = iv;
                    using (var transform = encrypt ? aes.CreateEncryptor() : aes.CreateDecryptor())
                        return transform.TransformFinalBlock(data, 0, data.Length);
                }
            }
            catch (Exception ex)
            {
                _logger.Error((encrypt ? "AES_CBC_Encrypt: " : "AES_CBC_Decrypt: ") + ex.Message);
                return null;
            }
        }

        private static byte[] RsaOaepEncrypt(AsymmetricKeyParameter publicKey, byte[] data)
        {
            var oaep = new OaepEncoding(new RsaEngine(), new Sha256Digest(), new Sha256Digest(), null);
            oaep.Init(true, publicKey);
            return oaep.ProcessBlock(data, 0, data.Length);
        }

        private AsymmetricKeyParameter ReadPublicKey(string certB64, string name)
        {
            if (string.IsNullOrWhiteSpace(certB64)) return null;
            try
            {
                return new X509CertificateParser().ReadCertificate(Convert.FromBase64String(certB64.Trim())).GetPublicKey();
            }
            catch (Exception ex)
            {
                _logger.Error("SetCertificates (" + name + "): " + ex.Message);
                return null;
            }
        }
    }
}
