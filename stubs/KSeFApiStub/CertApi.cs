// Stands in for KSeF 2.0's signature login (POST /auth/xades-signature, ksef-api.md §3 A4) and its
// KSeF certificate service (/certificates/*, ksef-api.md §7 E1-E7) as KSeF Client uses them.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml;

namespace KSeFApiStub;

/// <summary>
/// Signature login and KSeF certificates.
///
/// A4 checks the XAdES signature against the certificate in KeyInfo (the signed references must
/// cover the whole document and the XAdES SignedProperties, whose CertDigest must name that
/// certificate), then the challenge (issued here, unused, at most 10 minutes old), then continues
/// like a token login with method "QualifiedSignature" and the signer recorded. Who may log in for
/// a NIP context (the stand-in keeps no permission register):
///   - a KSeF certificate the stand-in issued (E5): for the NIP it was issued for, while Active and
///     of type Authentication (Offline certificates only sign QR codes);
///   - any other certificate: when its subject names the NIP in serialNumber (TINPL-&lt;nip&gt;) or
///     organizationIdentifier (VATPL-&lt;nip&gt;), as qualified certificates of persons and seals do.
/// Without ?verifyCertificateChain=false the certificate must also chain to the stand-in's CA
/// (certificates it issued). A certificate outside its validity, revoked, of the wrong type or
/// untrusted ends the login with status 460; one for another NIP (or a non-NIP context) with 415.
///
/// Certificates are kept per context NIP; an enrollment reports status 100 on its first poll and
/// is issued (signed by the stand-in's CA over the CSR's public key and subject) on the next.
/// Enrollment data (E2) and enrollments (E3) need a signature login: a token login gets 25001.
/// </summary>
public static class CertApi
{
    private const string AuthNs = "http://ksef.mf.gov.pl/auth/token/2.0";
    private const string XadesNs = "http://uri.etsi.org/01903/v1.3.2#";
    public const int EnrollmentLimit = 10;
    public const int CertificateLimit = 5;

    /// <summary>Subject attributes of /certificates/enrollments/data, by OID (as KSeFCsrBuilder writes them).</summary>
    private static readonly Dictionary<string, string> SubjectFields = new()
    {
        ["2.5.4.3"] = "commonName", ["2.5.4.6"] = "countryName", ["2.5.4.42"] = "givenName", ["2.5.4.4"] = "surname",
        ["2.5.4.5"] = "serialNumber", ["0.9.2342.19200300.100.1.1"] = "uniqueIdentifier",
        ["2.5.4.10"] = "organizationName", ["2.5.4.97"] = "organizationIdentifier"
    };

    public static void Map(RouteGroupBuilder v2, Store store)
    {
        v2.MapPost("/auth/xades-signature", async (HttpRequest req) =>
        {
            string text;
            using (var reader = new StreamReader(req.Body)) text = await reader.ReadToEndAsync();
            bool verifyChain = !string.Equals(req.Query["verifyCertificateChain"], "false", StringComparison.OrdinalIgnoreCase);

            var doc = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
            try
            {
                using var xr = XmlReader.Create(new StringReader(text), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
                doc.Load(xr);
            }
            catch (XmlException e) { return Api.Error(400, 21405, "Błąd walidacji danych wejściowych: dokument nie jest poprawnym XML", e.Message); }

            var ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("a", AuthNs);
            ns.AddNamespace("ds", SignedXml.XmlDsigNamespaceUrl);
            ns.AddNamespace("xades", XadesNs);
            var root = doc.DocumentElement;
            string challengeValue = root.SelectSingleNode("/a:AuthTokenRequest/a:Challenge", ns)?.InnerText ?? "";
            var ctx = root.SelectSingleNode("/a:AuthTokenRequest/a:ContextIdentifier/*", ns);
            string subjectType = root.SelectSingleNode("/a:AuthTokenRequest/a:SubjectIdentifierType", ns)?.InnerText ?? "";
            var signatures = root.SelectNodes("/a:AuthTokenRequest/ds:Signature", ns);
            if (challengeValue == "" || ctx == null || ctx.InnerText == "" || signatures.Count != 1)
                return Api.Error(400, 21405, "Błąd walidacji danych wejściowych: wymagane AuthTokenRequest z Challenge, ContextIdentifier i jednym podpisem");
            if (subjectType != "certificateSubject" && subjectType != "certificateFingerprint")
                return Api.Error(400, 21405, "Błąd walidacji danych wejściowych: nieznany SubjectIdentifierType " + subjectType);

            X509Certificate2 signer;
            try { signer = VerifiedSigner(doc, (XmlElement)signatures[0], ns); }
            catch (CryptographicException e) { return Api.Error(400, 21406, "Nieprawidłowy podpis XAdES", e.Message); }

            var challengeRefused = AuthApi.UseChallenge(store, challengeValue, out var challenge);
            if (challengeRefused != null) return challengeRefused;

            var op = AuthApi.Start(store, ctx.LocalName, ctx.InnerText, "QualifiedSignature", signer);
            var refusal = Refusal(store, signer, ctx.LocalName, ctx.InnerText, verifyChain);
            if (refusal.code != 0) AuthApi.Fail(op, refusal.code, refusal.description);
            return AuthApi.Accepted(op);
        });

        v2.MapGet("/certificates/limits", (HttpRequest req) =>
        {
            var g = store.Access(req);
            if (g == null) return Api.Unauthorized();
            lock (store.Lock)
            {
                var (enrollments, active) = Usage(store, g.Nip);
                return Api.Json(new JsonObject
                {
                    ["canRequest"] = enrollments < EnrollmentLimit && active < CertificateLimit,
                    ["enrollment"] = new JsonObject { ["remaining"] = EnrollmentLimit - enrollments, ["limit"] = EnrollmentLimit },
                    ["certificate"] = new JsonObject { ["remaining"] = CertificateLimit - active, ["limit"] = CertificateLimit }
                });
            }
        });

        v2.MapGet("/certificates/enrollments/data", (HttpRequest req) =>
        {
            var g = store.Access(req);
            if (g == null) return Api.Unauthorized();
            if (g.Method != "QualifiedSignature" || g.Signer == null) return SignatureRequired();
            var data = new JsonObject();
            foreach (var (oid, value) in Attributes(g.Signer.SubjectName))
                if (SubjectFields.TryGetValue(oid, out string field) && !data.ContainsKey(field)) data[field] = value;
            return Api.Json(data);
        });

        v2.MapPost("/certificates/enrollments", async (HttpRequest req) =>
        {
            var g = store.Access(req);
            if (g == null) return Api.Unauthorized();
            if (g.Method != "QualifiedSignature" || g.Signer == null) return SignatureRequired();
            var body = await Api.Body(req);
            string name = Api.Str(body, "certificateName"), type = Api.Str(body, "certificateType"), csr = Api.Str(body, "csr");
            if (name.Length < 5 || name.Length > 100 || (type != "Authentication" && type != "Offline"))
                return Api.Error(400, 21405, "Błąd walidacji danych wejściowych: certificateName (5-100 znaków) i certificateType (Authentication|Offline) są wymagane");

            CertificateRequest request;
            try
            {
                request = CertificateRequest.LoadSigningRequest(Convert.FromBase64String(csr), HashAlgorithmName.SHA256,
                    CertificateRequestLoadOptions.Default, RSASignaturePadding.Pkcs1);
            }
            catch (Exception e) when (e is FormatException || e is CryptographicException)
            {
                return Api.Error(400, 25003, "Nieprawidłowy wniosek CSR (oczekiwany PKCS#10 DER w Base64 z poprawnym podpisem)", e.Message);
            }
            if (!(request.PublicKey.GetRSAPublicKey()?.KeySize >= 2048) && request.PublicKey.GetECDsaPublicKey() == null)
                return Api.Error(400, 25003, "Nieprawidłowy wniosek CSR: wymagany klucz RSA (co najmniej 2048 bitów) lub EC");
            if (!SubjectKey(request.SubjectName).SequenceEqual(SubjectKey(g.Signer.SubjectName)))
                return Api.Error(400, 25004, "Dane podmiotu w CSR niezgodne z danymi z /certificates/enrollments/data",
                    request.SubjectName.Name + " ≠ " + g.Signer.SubjectName.Name);

            var enrollment = new Enrollment
            {
                ReferenceNumber = Store.NewReference("CE"), Nip = g.Nip, Name = name, Type = type,
                Request = request, Requested = DateTimeOffset.UtcNow
            };
            lock (store.Lock)
            {
                var (enrollments, active) = Usage(store, g.Nip);
                if (enrollments >= EnrollmentLimit || active >= CertificateLimit)
                    return Api.Error(400, 25002, "Wyczerpano limit wniosków lub aktywnych certyfikatów KSeF");
                store.Enrollments[enrollment.ReferenceNumber] = enrollment;
            }
            return Api.Json(new JsonObject
            {
                ["referenceNumber"] = enrollment.ReferenceNumber,
                ["timestamp"] = Api.Iso(enrollment.Requested)
            }, 202);
        });

        v2.MapGet("/certificates/enrollments/{referenceNumber}", (string referenceNumber, HttpRequest req) =>
        {
            var g = store.Access(req);
            if (g == null) return Api.Unauthorized();
            lock (store.Lock)
            {
                if (!store.Enrollments.TryGetValue(referenceNumber, out var e) || e.Nip != g.Nip)
                    return Api.Error(404, 25005, "Nie znaleziono wniosku " + referenceNumber);
                if (++e.Polls >= 2 && e.Serial == null) e.Serial = Issue(store, e);
                var answer = new JsonObject
                {
                    ["requestDate"] = Api.Iso(e.Requested),
                    ["status"] = e.Serial == null
                        ? new JsonObject { ["code"] = 100, ["description"] = "Wniosek przyjęty do realizacji" }
                        : new JsonObject { ["code"] = 200, ["description"] = "Wniosek obsłużony (certyfikat wygenerowany)" }
                };
                if (e.Serial != null) answer["certificateSerialNumber"] = e.Serial;
                return Api.Json(answer);
            }
        });

        v2.MapPost("/certificates/retrieve", async (HttpRequest req) =>
        {
            var g = store.Access(req);
            if (g == null) return Api.Unauthorized();
            var serials = (await Api.Body(req))?["certificateSerialNumbers"] as JsonArray;
            if (serials == null || serials.Count == 0)
                return Api.Error(400, 21405, "Błąd walidacji danych wejściowych: wymagane certificateSerialNumbers");
            var list = new JsonArray();
            lock (store.Lock)
            {
                foreach (var s in serials)
                {
                    if (s is JsonValue v && store.Certificates.TryGetValue(v.ToString().ToUpperInvariant(), out var c) && c.Nip == g.Nip)
                        list.Add(new JsonObject
                        {
                            ["certificate"] = Convert.ToBase64String(c.Certificate.RawData),
                            ["certificateName"] = c.Name,
                            ["certificateSerialNumber"] = c.Serial,
                            ["certificateType"] = c.Type
                        });
                }
            }
            return Api.Json(new JsonObject { ["certificates"] = list });
        });

        v2.MapPost("/certificates/query", async (HttpRequest req) =>
        {
            var g = store.Access(req);
            if (g == null) return Api.Unauthorized();
            var body = await Api.Body(req);
            string status = Api.Str(body, "status"), type = Api.Str(body, "type"), serial = Api.Str(body, "certificateSerialNumber");
            var list = new JsonArray();
            lock (store.Lock)
            {
                foreach (var c in store.Certificates.Values.Where(c => c.Nip == g.Nip).OrderBy(c => c.Requested))
                {
                    if ((status != "" && status != c.Status) || (type != "" && type != c.Type) ||
                        (serial != "" && !serial.Equals(c.Serial, StringComparison.OrdinalIgnoreCase)))
                        continue;
                    list.Add(new JsonObject
                    {
                        ["certificateSerialNumber"] = c.Serial,
                        ["name"] = c.Name,
                        ["type"] = c.Type,
                        ["commonName"] = c.Certificate.GetNameInfo(X509NameType.SimpleName, false),
                        ["status"] = c.Status,
                        ["validFrom"] = Api.Iso(c.Certificate.NotBefore),
                        ["validTo"] = Api.Iso(c.Certificate.NotAfter),
                        ["requestDate"] = Api.Iso(c.Requested)
                    });
                }
            }
            // Every matching certificate comes back in one list, with hasMore always false; paging
            // query parameters are not read, whereas KSeF returns this list in pages and sets
            // hasMore when more remain.
            return Api.Json(new JsonObject { ["certificates"] = list, ["hasMore"] = false });
        });

        v2.MapPost("/certificates/{serialNumber}/revoke", async (string serialNumber, HttpRequest req) =>
        {
            var g = store.Access(req);
            if (g == null) return Api.Unauthorized();
            string reason = Api.Str(await Api.Body(req), "revocationReason");
            if (reason == "") reason = "Unspecified";
            if (reason != "Unspecified" && reason != "Superseded" && reason != "KeyCompromise")
                return Api.Error(400, 21405, "Błąd walidacji danych wejściowych: nieznany revocationReason " + reason);
            lock (store.Lock)
            {
                if (!store.Certificates.TryGetValue(serialNumber.ToUpperInvariant(), out var c) || c.Nip != g.Nip)
                    return Api.Error(404, 25006, "Nie znaleziono certyfikatu o numerze seryjnym " + serialNumber);
                if (c.Status == "Revoked")
                    return Api.Error(400, 25007, "Certyfikat " + c.Serial + " jest już unieważniony");
                c.Status = "Revoked";
                c.RevocationReason = reason;
            }
            return Results.NoContent();
        });
    }

    private static IResult SignatureRequired() =>
        Api.Error(400, 25001, "Operacja wymaga uwierzytelnienia podpisem kwalifikowanym lub pieczęcią kwalifikowaną (logowanie tokenem KSeF nie wystarcza)");

    /// <summary>
    /// The KeyInfo certificate, once the signature over the whole document and the XAdES
    /// SignedProperties verifies with it and CertDigest names it; throws CryptographicException otherwise.
    /// </summary>
    private static X509Certificate2 VerifiedSigner(XmlDocument doc, XmlElement signature, XmlNamespaceManager ns)
    {
        var signed = new SignedXml(doc);
        signed.LoadXml(signature);
        var x509 = signed.KeyInfo?.OfType<KeyInfoX509Data>().SelectMany(d => d.Certificates?.Cast<X509Certificate>() ?? []).FirstOrDefault()
            ?? throw new CryptographicException("brak certyfikatu w KeyInfo/X509Data");
        var cert = X509CertificateLoader.LoadCertificate(x509.GetRawCertData());
        var references = signed.SignedInfo.References.Cast<Reference>().ToList();
        if (!references.Any(r => r.Uri == "" && Enumerable.Range(0, r.TransformChain.Count).Any(i => r.TransformChain[i] is XmlDsigEnvelopedSignatureTransform)))
            throw new CryptographicException("podpis nie obejmuje całego dokumentu (brak referencji URI=\"\" z transformacją enveloped-signature)");
        var props = signature.SelectSingleNode("ds:Object/xades:QualifyingProperties/xades:SignedProperties", ns) as XmlElement;
        if (props == null || !references.Any(r => r.Uri == "#" + props.GetAttribute("Id")))
            throw new CryptographicException("brak podpisanych właściwości XAdES (SignedProperties)");
        if (!signed.CheckSignature(cert, true))
            throw new CryptographicException("podpis lub skrót referencji nie zgadza się z certyfikatem z KeyInfo");
        string digest = props.SelectSingleNode("xades:SignedSignatureProperties/xades:SigningCertificate/xades:Cert/xades:CertDigest/ds:DigestValue", ns)?.InnerText;
        if (digest != Convert.ToBase64String(SHA256.HashData(cert.RawData)))
            throw new CryptographicException("SigningCertificate/CertDigest nie odpowiada certyfikatowi z KeyInfo");
        return cert;
    }

    /// <summary>Why this signer may not log in for the context (status code and description), or code 0.</summary>
    private static (int code, string description) Refusal(Store store, X509Certificate2 signer, string ctxType, string ctxValue, bool verifyChain)
    {
        if (DateTime.Now < signer.NotBefore || DateTime.Now > signer.NotAfter)
            return (460, "Uwierzytelnianie zakończone niepowodzeniem z powodu błędu certyfikatu: certyfikat poza okresem ważności");
        KsefCertificate issued;
        lock (store.Lock) store.Certificates.TryGetValue(signer.SerialNumber, out issued);
        if (issued != null && !issued.Certificate.RawData.AsSpan().SequenceEqual(signer.RawData)) issued = null;
        if (verifyChain && issued == null && !ChainsToCa(store, signer))
            return (460, "Uwierzytelnianie zakończone niepowodzeniem z powodu błędu certyfikatu: łańcuch certyfikatu nie prowadzi do zaufanego wystawcy");
        if (issued != null && issued.Status != "Active")
            return (460, "Uwierzytelnianie zakończone niepowodzeniem z powodu błędu certyfikatu: certyfikat KSeF " + issued.Serial + " jest unieważniony");
        if (issued != null && issued.Type != "Authentication")
            return (460, "Uwierzytelnianie zakończone niepowodzeniem z powodu błędu certyfikatu: certyfikat KSeF typu " + issued.Type + " nie służy do uwierzytelniania");
        bool entitled = ctxType == "Nip" && (issued != null
            ? issued.Nip == ctxValue
            : Attributes(signer.SubjectName).Any(a => (a.oid == "2.5.4.5" || a.oid == "2.5.4.97") &&
                Regex.Match(a.value ?? "", @"^(?:(?:TIN|VAT)PL-)?(\d{10})$").Groups[1].Value == ctxValue));
        return entitled ? (0, null)
            : (415, "Uwierzytelnianie zakończone niepowodzeniem z powodu braku przypisanych uprawnień: certyfikat " +
                signer.Subject + " nie uprawnia do kontekstu " + ctxType + " " + ctxValue);
    }

    private static bool ChainsToCa(Store store, X509Certificate2 cert)
    {
        using var chain = new X509Chain();
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.Add(store.Keys.Ca);
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        return chain.Build(cert);
    }

    /// <summary>Signs the enrollment's CSR with the stand-in's CA and records the certificate; returns its serial.</summary>
    private static string Issue(Store store, Enrollment e)
    {
        var request = e.Request;
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            e.Type == "Offline" ? X509KeyUsageFlags.NonRepudiation : X509KeyUsageFlags.DigitalSignature, true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(store.Keys.Ca, true, false));
        byte[] serial = RandomNumberGenerator.GetBytes(16);
        serial[0] = (byte)((serial[0] & 0x3F) | 0x40);
        var now = DateTimeOffset.UtcNow;
        var cert = store.Keys.SignWithCa(request, now.AddMinutes(-5), now.AddYears(2), serial);
        store.Certificates[cert.SerialNumber] = new KsefCertificate
        {
            Serial = cert.SerialNumber, Nip = e.Nip, Name = e.Name, Type = e.Type, Certificate = cert,
            Status = "Active", Requested = e.Requested
        };
        return cert.SerialNumber;
    }

    /// <summary>Enrollments made and certificates active in a context (call under store.Lock).</summary>
    private static (int enrollments, int active) Usage(Store store, string nip) =>
        (store.Enrollments.Values.Count(e => e.Nip == nip),
         store.Certificates.Values.Count(c => c.Nip == nip && c.Status == "Active" && c.Certificate.NotAfter > DateTime.Now));

    private static IEnumerable<(string oid, string value)> Attributes(X500DistinguishedName name) =>
        name.EnumerateRelativeDistinguishedNames().Where(r => !r.HasMultipleElements)
            .Select(r => (r.GetSingleElementType().Value, r.GetSingleElementValue()));

    /// <summary>The enrollment-data attributes of a subject, order-independent, for comparing CSR and signer.</summary>
    private static IEnumerable<string> SubjectKey(X500DistinguishedName name) =>
        Attributes(name).Where(a => SubjectFields.ContainsKey(a.oid)).Select(a => a.oid + "=" + a.value).OrderBy(s => s, StringComparer.Ordinal);
}

/// <summary>A KSeF certificate the stand-in issued, per context NIP (keyed by upper-case hex serial).</summary>
public class KsefCertificate
{
    public string Serial;
    public string Nip;
    public string Name;
    /// <summary>"Authentication" or "Offline".</summary>
    public string Type;
    public X509Certificate2 Certificate;
    /// <summary>"Active" or "Revoked".</summary>
    public string Status;
    public string RevocationReason;
    public DateTimeOffset Requested;
}

/// <summary>A certificate enrollment (E3) and its outcome (E4).</summary>
public class Enrollment
{
    public string ReferenceNumber;
    public string Nip;
    public string Name;
    public string Type;
    public CertificateRequest Request;
    public DateTimeOffset Requested;
    public int Polls;
    public string Serial;
}
