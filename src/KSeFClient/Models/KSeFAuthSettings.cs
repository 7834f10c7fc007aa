namespace KSeFClient.Models
{
    /// <summary>
    /// Ustawienia połączenia z KSeF.
    /// </summary>
    public class KSeFAuthSettings
    {
        /// <summary>Czy zapisano chronione hasło do pliku PFX.</summary>
        public bool HasStoredPfxPassword
        {
            // A non-empty string counts as stored; the value itself is not checked or decrypted
            // here.
            get { return !string.IsNullOrEmpty(PfxPasswordProtected); }
        }

        /// <summary>Czy wybrana metoda uwierzytelnienia opiera się na certyfikacie.</summary>
        public bool IsCertificateBased
        {
            get { return KSeFAuthMethods.IsCertificateBased(AuthMethod); }
        }

        /// <summary>Czy uwierzytelnienie może przebiec bez udziału użytkownika.</summary>
        public bool CanAuthenticateUnattended()
        {
            // Token, store certificate and internal certificate need no prompt; a PFX file needs a
            // stored password, otherwise the user must be asked for one.
            if (AuthMethod == KSeFAuthMethods.Token) return true;
            if (AuthMethod == KSeFAuthMethods.InternalCertificate) return true;
            if (AuthMethod == KSeFAuthMethods.Certificate) return true;
            // An unknown AuthMethod string falls through to here and yields false.
            return AuthMethod == KSeFAuthMethods.Pfx && HasStoredPfxPassword;
        }

        /// <summary>Metoda uwierzytelnienia KSeF.</summary>
        public string AuthMethod { get; set; } = KSeFAuthMethods.Token;

        /// <summary>Miniaturka certyfikatu w Windows Certificate Store (AuthMethod == "Certificate").</summary>
        public string CertThumbprint { get; set; } = "";

        /// <summary>Ścieżka do pliku PFX (AuthMethod == "Pfx").</summary>
        public string PfxPath { get; set; } = "";

        /// <summary>Chronione hasło do pliku PFX.</summary>
        public string PfxPasswordProtected { get; set; } = "";

        /// <summary>Typ identyfikatora podmiotu w KSeF.</summary>
        public string SubjectIdentifierType { get; set; } = "certificateSubject";

        /// <summary>Numer seryjny certyfikatu KSeF.</summary>
        public string KsefCertSerial { get; set; } = "";

        /// <summary>Miniaturka certyfikatu offline.</summary>
        public string OfflineCertThumbprint { get; set; } = "";

        /// <summary>Numer seryjny certyfikatu offline.</summary>
        public string OfflineCertSerial { get; set; } = "";
    }

    /// <summary>
    /// Metody uwierzytelnienia KSeF.
    /// </summary>
    public static class KSeFAuthMethods
    {
        public const string Token = "Token";
        public const string Certificate = "Certificate";
        public const string Pfx = "Pfx";
        public const string InternalCertificate = "InternalCertificate";

        /// <summary>
        /// The comparison is case-sensitive, so "pfx" or "token" are not recognised as any method.
        /// </summary>
        public static bool IsCertificateBased(string method)
        {
            return method == Certificate || method == Pfx || method == InternalCertificate;
        }

        /// <summary>
        /// Any unrecognised or null method is shown as the token method, matching the default of
        /// AuthMethod.
        /// </summary>
        public static string GetDisplayName(string method)
        {
            switch (method)
            {
                case Certificate: return "Certyfikat kwalifikowany / pieczęć";
                case Pfx: return "Certyfikat z pliku PFX";
                case InternalCertificate: return "Certyfikat wewnętrzny KSeF";
                default: return "Token KSeF";
            }
        }
    }
}
