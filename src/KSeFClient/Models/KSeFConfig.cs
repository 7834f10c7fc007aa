using System;

namespace KSeFClient.Models
{
    /// <summary>
    /// Bieżący kontekst połączenia z KSeF: jedna współdzielona instancja w AppState.Instance.Config.
    /// BaseUrl is a full API URL, or TEST/DEMO/PROD until KSeFAuthService.Initialize resolves it.
    /// </summary>
    public class KSeFConfig
    {
        public string BaseUrl { get; set; } = "";
        public string NIP { get; set; } = "";
        /// <summary>"Nip" or "InternalId"; empty means "Nip".</summary>
        public string IdentifierType { get; set; } = "";

        public string AccessToken { get; set; } = "";
        public string RefreshToken { get; set; } = "";
        public DateTime TokenExpiry { get; set; } = DateTime.MinValue;
        /// <summary>NIP and BaseUrl the access token was issued for.</summary>
        public string TokenNIP { get; set; } = "";
        public string TokenBaseUrl { get; set; } = "";
        public string SessionId { get; set; } = "";

        /// <summary>Optional separate environment for invoice download; empty = same as BaseUrl.</summary>
        public string DownloadEnvironment { get; set; } = "";
        public string DownloadBaseUrl { get; set; } = "";
        public string DownloadToken { get; set; } = "";

        /// <summary>Folders of the loaded profile (ConfigService.GetFoldersForNIP).</summary>
        public string UpoFolder { get; set; } = "";
        public string OutFolder { get; set; } = "";
    }
}
