/*
 * Creates a fresh RSA-2048 key pair for each instance and wraps its public key in a self-signed
 * X.509 certificate, exposed as Base64 DER, so code under test can be handed a certificate to
 * encrypt to. Decrypt then reverses RSA-OAEP encryption with the private key, so a test can check
 * what was encrypted.
 */
using System;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace KSeFClient.Tests
{
    /// <summary>An RSA-2048 key pair with a self-signed certificate, standing in for a KSeF public key.</summary>
    internal sealed class TestKeys
    {
        public AsymmetricCipherKeyPair Pair { get; }
        public string CertificateBase64 { get; }

        public TestKeys()
        {
            var gen = new RsaKeyPairGenerator();
            // A new SecureRandom means every instance gets a different key, and generating a
            // 2048-bit key is slow.
            gen.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            Pair = gen.GenerateKeyPair();
            var certGen = new X509V3CertificateGenerator();
            var name = new X509Name("CN=KSeF test key");
            certGen.SetSerialNumber(BigInteger.One);
            // Issuer and subject share one name and the certificate is signed with the pair's own
            // private key, which makes it self-signed.
            certGen.SetIssuerDN(name);
            certGen.SetSubjectDN(name);
            // Starting validity one day back keeps the certificate valid even if a checking clock
            // runs slightly behind.
            certGen.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            certGen.SetNotAfter(DateTime.UtcNow.AddYears(1));
            certGen.SetPublicKey(Pair.Public);
            var cert = certGen.Generate(new Asn1SignatureFactory("SHA256WITHRSA", Pair.Private));
            CertificateBase64 = Convert.ToBase64String(cert.GetEncoded());
        }

        /// <summary>RSA-OAEP with SHA-256 and MGF1 SHA-256, as KSeF decrypts.</summary>
        public byte[] Decrypt(byte[] data)
        {
            // Both the OAEP hash and the MGF1 hash are SHA-256, and the null parameter gives an
            // empty label. Data padded with any other hash makes ProcessBlock throw
            // InvalidCipherTextException.
            var oaep = new OaepEncoding(new RsaEngine(), new Sha256Digest(), new Sha256Digest(), null);
            oaep.Init(false, Pair.Private);
            return oaep.ProcessBlock(data, 0, data.Length);
        }
    }
}
