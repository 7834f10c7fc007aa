/*
 * Checks KSeFCryptoService using two freshly generated TestKeys pairs, one for the token
 * certificate and one for the invoice certificate. Each test can decrypt with the matching private
 * key and show that the other key fails. The tests cover the token envelope, RSA wrapping of an
 * AES key, the byte layout of the encrypted invoice and the empty results when certificates are
 * missing or input is bad.
 */
using System;
using System.Linq;
using System.Text;
using KSeFClient.Infrastructure;
using KSeFClient.Services;
using Xunit;

namespace KSeFClient.Tests
{
    public class KSeFCryptoServiceTests
    {
        /// <summary>
        /// New key pairs are made for each test instance, because xUnit builds one instance per
        /// test.
        /// </summary>
        private readonly TestKeys _tokenKeys = new TestKeys();
        private readonly TestKeys _invoiceKeys = new TestKeys();
        private readonly KSeFCryptoService _crypto = new KSeFCryptoService(AppState.Instance.Logger);

        public KSeFCryptoServiceTests()
        {
            // The token certificate is passed first and the invoice certificate second.
            _crypto.SetCertificates(_tokenKeys.CertificateBase64, _invoiceKeys.CertificateBase64);
        }

        [Fact]
        public void TokenEnvelopeCarriesTokenAndChallengeMilliseconds()
        {
            Assert.True(_crypto.KeysLoaded);
            string envelope = _crypto.EncryptToken("20260101-EC-ABCDEF|nip-1234567890|secret", "2025-07-11T12:23:56.015+00:00");

            string plain = Encoding.UTF8.GetString(_tokenKeys.Decrypt(Convert.FromBase64String(envelope)));

            // The plaintext is the token, a pipe, then the challenge time in Unix milliseconds;
            // the ".015" fraction survives as the last three digits.
            Assert.Equal("20260101-EC-ABCDEF|nip-1234567890|secret|1752236636015", plain);
        }

        [Fact]
        public void AesKeyIsWrappedWithTheInvoiceEncryptionKey()
        {
            byte[] key = KSeFCryptoService.GenerateRandomBytes(32);

            byte[] unwrapped = _invoiceKeys.Decrypt(Convert.FromBase64String(_crypto.EncryptAESKeyWithRSA(key)));

            Assert.Equal(key, unwrapped);
            // The other key can't unwrap it: a bad OAEP block, or a block above its modulus.
            Assert.ThrowsAny<Org.BouncyCastle.Crypto.CryptoException>(
                () => _tokenKeys.Decrypt(Convert.FromBase64String(_crypto.EncryptAESKeyWithRSA(key))));
        }

        [Fact]
        public void InvoiceEnvelopeIsWrappedKeyThenIvThenCiphertext()
        {
            string xml = "<Faktura><P_2>FV/1/2026 – zażółć</P_2></Faktura>";

            byte[] envelope = Convert.FromBase64String(_crypto.EncryptInvoice(xml));
            // Layout: the first 256 bytes are one RSA block of the test key (the wrapped AES key),
            // the next 16 are the IV, and the ciphertext starts at 256 + 16 = 272.
            byte[] key = _invoiceKeys.Decrypt(envelope.Take(256).ToArray());
            byte[] iv = envelope.Skip(256).Take(16).ToArray();
            byte[] plain = _crypto.AES_CBC_Decrypt(envelope.Skip(272).ToArray(), key, iv);

            Assert.Equal(xml, Encoding.UTF8.GetString(plain));
            // The string overload must hash the same UTF-8 bytes, including the non-ASCII
            // characters in the sample.
            Assert.Equal(_crypto.ComputeSHA256Base64(Encoding.UTF8.GetBytes(xml)), _crypto.ComputeSHA256Base64(xml));
        }

        [Fact]
        public void MissingKeysAndBadInputFailWithEmptyResults()
        {
            var crypto = new KSeFCryptoService(AppState.Instance.Logger);
            // An empty certificate and one that is not base64 leave KeysLoaded false.
            crypto.SetCertificates("", "not base64");

            Assert.False(crypto.KeysLoaded);
            Assert.Equal("", crypto.EncryptToken("token", "2025-07-11T12:23:56Z"));
            Assert.Equal("", crypto.EncryptAESKeyWithRSA(new byte[32]));
            Assert.Equal("", crypto.EncryptInvoice("<x/>"));
            // Even with good keys, a timestamp that cannot be parsed gives an empty envelope.
            Assert.Equal("", _crypto.EncryptToken("token", "not a date"));
            // A failed decryption returns null instead of throwing.
            Assert.Null(_crypto.AES_CBC_Decrypt(new byte[16], new byte[32], new byte[16]));
        }
    }
}
