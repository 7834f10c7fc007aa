/*
 * Builds a KSeF AuthTokenRequest XML and signs it with an enveloped XAdES-BES signature using a
 * certificate's RSA key. SignXadesEnveloped loads the XML and adds two references: one to the
 * whole document and one to the SignedProperties block produced by BuildQualifyingPropertiesXml.
 * It then computes an RSA-SHA256 signature with exclusive canonicalization and appends the
 * Signature element to the document root. SignedXmlWithId lets the second reference resolve,
 * because the SignedProperties sit inside a DataObject that is not part of the document while
 * digests are computed. Failures are logged and returned as an empty string instead of being
 * thrown.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using KSeFClient.Infrastructure;

namespace KSeFClient.Services
{
    /// <summary>
    /// SignedXml, ktory po nieudanym wyszukiwaniu standardowym szuka elementu
    /// z atrybutem "Id" takze w obiektach DataObject podpisu.
    /// </summary>
    internal class SignedXmlWithId : SignedXml
    {
        public SignedXmlWithId(XmlDocument doc) : base(doc) { }

        /// <summary>
        /// Tries the standard document lookup first. If that finds nothing, it walks the Data of
        /// every DataObject attached to this signature and returns the first element whose Id
        /// matches. Returns null if neither search finds one.
        /// </summary>
        public override XmlElement GetIdElement(XmlDocument document, string idValue)
        {
            XmlElement e = base.GetIdElement(document, idValue);
            if (e != null) return e;

            foreach (object o in Signature.ObjectList)
            {
                XmlNodeList nodes = ((DataObject)o).Data;
                if (nodes == null) continue;
                foreach (object node in nodes)
                {
                    XmlElement found = FindById((XmlNode)node, idValue);
                    if (found != null) return found;
                }
            }
            return null;
        }

        /// <summary>
        /// Depth-first search that checks the node itself before its children, so the first match
        /// in document order wins. Only the attribute named exactly "Id" is compared,
        /// case-sensitively.
        /// </summary>
        private static XmlElement FindById(XmlNode node, string idValue)
        {
            XmlElement el = node as XmlElement;
            if (el != null && el.HasAttribute("Id") && el.GetAttribute("Id") == idValue)
                return el;
            foreach (XmlNode child in node.ChildNodes)
            {
                XmlElement found = FindById(child, idValue);
                if (found != null) return found;
            }
            return null;
        }
    }

    /// <summary>
    /// Podpis XAdES-BES enveloped (profil KSeF).
    ///
    /// Uzywa wlasnego SignedXmlWithId, aby referencja "#SignedProps-KSeF"
    /// byla rozwiazywana w obiekcie XAdES dolaczonym do podpisu.
    /// </summary>
    public class KSeFXadesSigner
    {
        private const string AuthNamespace = "http://ksef.mf.gov.pl/auth/token/2.0";
        private const string XadesNamespace = "http://uri.etsi.org/01903/v1.3.2#";
        private const string DsNamespace = "http://www.w3.org/2000/09/xmldsig#";
        private const string SignatureId = "Signature-KSeF";
        private const string SignedPropsId = "SignedProps-KSeF";
        private const string RsaSha256 = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
        private const string Sha256Digest = "http://www.w3.org/2001/04/xmlenc#sha256";

        private readonly Logger _logger;

        public KSeFXadesSigner(Logger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Buduje XML AuthTokenRequest dla podanego challenge i identyfikatora kontekstu.
        /// </summary>
        public string BuildAuthTokenRequestXml(string challenge, string identifierType,
                                               string identifierValue, string subjectIdentifierType)
        {
            // A null or empty subject type falls back to certificateSubject.
            if (string.IsNullOrEmpty(subjectIdentifierType)) subjectIdentifierType = "certificateSubject";

            // The element name inside ContextIdentifier is chosen case-insensitively. For example,
            // "nipvatue" gives NipVatUe, while null or any unrecognised type gives Nip.
            string idTag = "Nip";
            if (string.Equals(identifierType, "InternalId", StringComparison.OrdinalIgnoreCase)) idTag = "InternalId";
            else if (string.Equals(identifierType, "NipVatUe", StringComparison.OrdinalIgnoreCase)) idTag = "NipVatUe";
            else if (string.Equals(identifierType, "PeppolId", StringComparison.OrdinalIgnoreCase)) idTag = "PeppolId";

            StringBuilder sb = new StringBuilder();
            sb.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            sb.Append("<AuthTokenRequest xmlns=\"").Append(AuthNamespace).Append("\">");
            sb.Append("<Challenge>").Append(EscapeXml(challenge)).Append("</Challenge>");
            sb.Append("<ContextIdentifier><").Append(idTag).Append('>');
            sb.Append(EscapeXml(identifierValue));
            sb.Append("</").Append(idTag).Append("></ContextIdentifier>");
            sb.Append("<SubjectIdentifierType>").Append(subjectIdentifierType).Append("</SubjectIdentifierType>");
            sb.Append("</AuthTokenRequest>");
            return sb.ToString();
        }

        /// <summary>Podpisuje XML (enveloped) certyfikatem + wlasciwosci XAdES.</summary>
        public string SignXadesEnveloped(string xml, X509Certificate2 cert)
        {
            try
            {
                // Each failure path logs and returns "", so callers must treat an empty result as
                // failure.
                if (cert == null) { _logger.Error("SignXadesEnveloped: brak certyfikatu"); return ""; }
                if (!cert.HasPrivateKey) { _logger.Error("SignXadesEnveloped: certyfikat nie ma klucza prywatnego"); return ""; }

                XmlDocument doc = new XmlDocument();
                // Whitespace is preserved so that the digested content matches the text that is
                // returned.
                doc.PreserveWhitespace = true;
                doc.LoadXml(xml);

                SignedXmlWithId signedXml = new SignedXmlWithId(doc);
                signedXml.SigningKey = GetSigningKey(cert);
                // This Id must equal the Target written into QualifyingProperties, which ties the
                // XAdES block to this signature.
                signedXml.Signature.Id = SignatureId;
                signedXml.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigExcC14NTransformUrl;
                signedXml.SignedInfo.SignatureMethod = RsaSha256;

                // referencja do dokumentu
                Reference docReference = new Reference("");
                // The empty URI covers the whole document. The enveloped transform drops the
                // Signature element from the digest, so appending it later does not change the
                // value.
                docReference.DigestMethod = Sha256Digest;
                docReference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                docReference.AddTransform(new XmlDsigExcC14NTransform());
                signedXml.AddReference(docReference);

                // obiekt XAdES
                string qualifyingXml = BuildQualifyingPropertiesXml(cert);
                XmlDocument qualDoc = new XmlDocument();
                qualDoc.PreserveWhitespace = true;
                // The fragment is wrapped in a temporary root so that its child nodes can be
                // handed to the DataObject.
                qualDoc.LoadXml("<r>" + qualifyingXml + "</r>");

                DataObject obj = new DataObject();
                obj.Data = qualDoc.DocumentElement.ChildNodes;
                // The object must be added before ComputeSignature, otherwise the
                // #SignedProps-KSeF reference has nothing to resolve to.
                signedXml.AddObject(obj);

                // referencja do SignedProperties
                Reference propsReference = new Reference("#" + SignedPropsId);
                // The Type marks this reference as pointing at XAdES SignedProperties rather than
                // ordinary content.
                propsReference.Type = "http://uri.etsi.org/01903#SignedProperties";
                propsReference.DigestMethod = Sha256Digest;
                propsReference.AddTransform(new XmlDsigExcC14NTransform());
                signedXml.AddReference(propsReference);

                // KeyInfo z certyfikatem
                KeyInfo keyInfo = new KeyInfo();
                keyInfo.AddClause(new KeyInfoX509Data(cert));
                signedXml.KeyInfo = keyInfo;

                // Digests both references, then signs SignedInfo with SigningKey.
                signedXml.ComputeSignature();
                XmlElement sigElem = signedXml.GetXml();

                // ImportNode makes a deep copy owned by doc, which is required before appending it
                // under the root element.
                doc.DocumentElement.AppendChild(doc.ImportNode(sigElem, true));

                _logger.Log("Dokument podpisany certyfikatem: " + GetShortSubject(cert));
                return doc.OuterXml;
            }
            catch (Exception ex)
            {
                // Any exception, including malformed input XML or key errors, ends here and yields
                // "".
                _logger.Error("SignXadesEnveloped: " + ex.Message);
                _logger.LogErrorToFile("SignXadesEnveloped", 0, ex.Message);
                return "";
            }
        }

        /// <summary>
        /// Returns the certificate's RSA private key. Non-RSA keys are rejected with an exception
        /// that SignXadesEnveloped catches. A CryptoAPI key whose provider type is not 24 is
        /// reopened in the same container under the named provider with type 24. UseExistingKey
        /// makes opening fail rather than create a new key if that container cannot be found.
        /// </summary>
        private RSA GetSigningKey(X509Certificate2 cert)
        {
            RSA rsa = cert.GetRSAPrivateKey();
            if (rsa == null) throw new CryptographicException("Certyfikat nie udostepnia klucza RSA (klucze EC nie sa obslugiwane przy podpisie XAdES na .NET Framework)");
            RSACryptoServiceProvider csp = rsa as RSACryptoServiceProvider;
            if (csp != null && csp.CspKeyContainerInfo.ProviderType != 24)
            {
                return new RSACryptoServiceProvider(new CspParameters(24, "Microsoft Enhanced RSA and AES Cryptographic Provider", csp.CspKeyContainerInfo.KeyContainerName)
                {
                    Flags = CspProviderFlags.UseExistingKey,
                    KeyNumber = (int)csp.CspKeyContainerInfo.KeyNumber
                });
            }
            return rsa;
        }

        private string BuildQualifyingPropertiesXml(X509Certificate2 cert)
        {
            string certHash;
            using (SHA256 sha = SHA256.Create())
            {
                // The digest covers the DER-encoded certificate (RawData), base64-encoded, as
                // required for SigningCertificate CertDigest.
                byte[] hash = sha.ComputeHash(cert.RawData);
                certHash = Convert.ToBase64String(hash);
            }
            StringBuilder sb = new StringBuilder();
            sb.Append("<xades:QualifyingProperties xmlns:xades=\"").Append(XadesNamespace).Append('"');
            sb.Append(" xmlns:ds=\"").Append(DsNamespace).Append('"');
            // The Target points at the Signature Id set in SignXadesEnveloped.
            sb.Append(" Target=\"#").Append(SignatureId).Append("\">");
            sb.Append("<xades:SignedProperties Id=\"").Append(SignedPropsId).Append("\">");
            sb.Append("<xades:SignedSignatureProperties>");
            sb.Append("<xades:SigningTime>");
            // The signing time is in UTC to the second, with a literal Z suffix, formatted with
            // the invariant culture.
            sb.Append(DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture));
            sb.Append("</xades:SigningTime>");
            sb.Append("<xades:SigningCertificate><xades:Cert><xades:CertDigest>");
            sb.Append("<ds:DigestMethod Algorithm=\"").Append(Sha256Digest).Append("\" />");
            sb.Append("<ds:DigestValue>").Append(certHash).Append("</ds:DigestValue>");
            sb.Append("</xades:CertDigest><xades:IssuerSerial>");
            // The issuer name is escaped because it is placed as element text.
            sb.Append("<ds:X509IssuerName>").Append(EscapeXml(cert.IssuerName.Name)).Append("</ds:X509IssuerName>");
            // numer seryjny w postaci dziesietnej (xsd:integer)
            sb.Append("<ds:X509SerialNumber>").Append(HexToDecimal(cert.SerialNumber)).Append("</ds:X509SerialNumber>");
            sb.Append("</xades:IssuerSerial></xades:Cert></xades:SigningCertificate>");
            sb.Append("</xades:SignedSignatureProperties></xades:SignedProperties></xades:QualifyingProperties>");
            return sb.ToString();
        }

        /// <summary>
        /// Converts the hex serial to a decimal string. The leading "0" stops BigInteger from
        /// reading a high first digit as a sign bit. For example, "80" alone parses as -128, but
        /// "080" gives 128. A null or empty serial yields "0".
        /// </summary>
        private static string HexToDecimal(string hex)
        {
            if (string.IsNullOrEmpty(hex)) return "0";
            return System.Numerics.BigInteger.Parse("0" + hex, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Escapes only &amp;, &lt; and &gt;, which is enough for element text content. A null or
        /// empty input returns "".
        /// </summary>
        private static string EscapeXml(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
        }

        /// <summary>Skrocony subject certyfikatu (dla logow).</summary>
        public static string GetShortSubject(X509Certificate2 cert)
        {
            // Prefers the simple (common) name and falls back to the full Subject string. A null
            // certificate gives "".
            if (cert == null) return "";
            string cn = cert.GetNameInfo(X509NameType.SimpleName, false);
            if (!string.IsNullOrEmpty(cn)) return cn;
            return cert.Subject;
        }
    }
}
