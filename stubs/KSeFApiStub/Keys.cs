using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace KSeFApiStub;

/// <summary>
/// The stand-in's keys, made on first start and kept in the data folder: its CA (signs the https
/// server certificate and the KSeF certificates it issues), the server certificate for the API and
/// update hosts, and the two KSeF public-key certificates (token encryption, symmetric-key
/// encryption) whose private keys decrypt what the client sends.
/// </summary>
public class Keys
{
    public static readonly string[] ServerHosts =
        { "api-test.ksef.mf.gov.pl", "api-demo.ksef.mf.gov.pl", "api.ksef.mf.gov.pl", "updates.example", "localhost" };

    public X509Certificate2 Ca { get; }
    public X509Certificate2 ServerCertificate { get; }
    public X509Certificate2 TokenEncryption { get; }
    public X509Certificate2 SymmetricKeyEncryption { get; }

    public Keys(string dataDir)
    {
        Ca = LoadOrCreate(Path.Combine(dataDir, "ca.pfx"), () => CreateCa());
        File.WriteAllText(Path.Combine(dataDir, "ca.crt"), Ca.ExportCertificatePem() + "\n");
        ServerCertificate = LoadOrCreate(Path.Combine(dataDir, "server.pfx"), () => CreateServer());
        TokenEncryption = LoadOrCreate(Path.Combine(dataDir, "token-encryption.pfx"), () => Issue("CN=KSeF KsefTokenEncryption", null));
        SymmetricKeyEncryption = LoadOrCreate(Path.Combine(dataDir, "symmetric-key-encryption.pfx"), () => Issue("CN=KSeF SymmetricKeyEncryption", null));
    }

    /// <summary>RSA-OAEP SHA-256 decryption with the token-encryption key.</summary>
    public byte[] DecryptToken(byte[] data) =>
        TokenEncryption.GetRSAPrivateKey().Decrypt(data, RSAEncryptionPadding.OaepSHA256);

    /// <summary>RSA-OAEP SHA-256 decryption with the symmetric-key-encryption key (AES key unwrap).</summary>
    public byte[] UnwrapKey(byte[] data) =>
        SymmetricKeyEncryption.GetRSAPrivateKey().Decrypt(data, RSAEncryptionPadding.OaepSHA256);

    /// <summary>Signs a certificate for the given public key with the stand-in's CA.</summary>
    public X509Certificate2 SignWithCa(CertificateRequest request, DateTimeOffset from, DateTimeOffset to, byte[] serial) =>
        request.Create(Ca, from, to, serial);

    private X509Certificate2 CreateCa()
    {
        using var rsa = RSA.Create(2048);
        var req = new CertificateRequest("CN=KSeF API stand-in CA", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(req.PublicKey, false));
        return req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
    }

    private X509Certificate2 CreateServer()
    {
        var san = new SubjectAlternativeNameBuilder();
        foreach (string host in ServerHosts) san.AddDnsName(host);
        san.AddIpAddress(IPAddress.Loopback);
        return Issue("CN=api-test.ksef.mf.gov.pl", req =>
        {
            req.CertificateExtensions.Add(san.Build());
            req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
                new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        });
    }

    private X509Certificate2 Issue(string subject, Action<CertificateRequest> extend)
    {
        var rsa = RSA.Create(2048);
        var req = new CertificateRequest(subject, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        extend?.Invoke(req);
        using var cert = req.Create(Ca, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5), RandomNumberGenerator.GetBytes(8));
        return cert.CopyWithPrivateKey(rsa);
    }

    private static X509Certificate2 LoadOrCreate(string path, Func<X509Certificate2> create)
    {
        if (!File.Exists(path))
            File.WriteAllBytes(path, create().Export(X509ContentType.Pfx));
        return X509CertificateLoader.LoadPkcs12FromFile(path, null, X509KeyStorageFlags.Exportable);
    }
}
