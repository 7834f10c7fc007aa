using System.Collections.Generic;

namespace KSeFClient.Models
{
    /// <summary>
    /// Wynik sprawdzenia limitów certyfikatów.
    /// </summary>
    public class CertLimitsResult : CertResultBase
    {
        /// <summary>
        /// Limit counters are only meaningful when the check itself succeeded; CanRequest is set by
        /// the caller, not derived from the counts.
        /// </summary>
        public bool CanRequest { get; set; }

        public int EnrollmentRemaining { get; set; }
        public int EnrollmentLimit { get; set; }

        public int CertificateRemaining { get; set; }
        public int CertificateLimit { get; set; }
    }

    /// <summary>
    /// Dane do wysłania CSR.
    /// </summary>
    public class CertEnrollmentData : CertResultBase
    {
        public string CommonName { get; set; } = "";
        public string CountryName { get; set; } = "";
        public string GivenName { get; set; } = "";
        public string Surname { get; set; } = "";
        public string SerialNumber { get; set; } = "";
        public string UniqueIdentifier { get; set; } = "";
        public string OrganizationName { get; set; } = "";
        public string OrganizationIdentifier { get; set; } = "";
    }

    /// <summary>
    /// Wynik wysyłki CSR.
    /// </summary>
    public class CertEnrollResult : CertResultBase
    {
        public string ReferenceNumber { get; set; } = "";
        public string Timestamp { get; set; } = "";
    }

    /// <summary>
    /// Wynik sprawdzenia statusu enrollment.
    /// </summary>
    public class CertEnrollStatus : CertResultBase
    {
        /// <summary>100 = Processing, 200 = Ready.</summary>
        public int StatusCode { get; set; }
        /// <summary>
        /// IsReady also requires a serial number, so a 200 status without one is treated as neither
        /// ready nor pending.
        /// </summary>
        public string StatusDescription { get; set; } = "";
        public string CertificateSerialNumber { get; set; } = "";

        /// <summary>Czy certyfikat jest gotowy do pobrania.</summary>
        public bool IsReady { get { return StatusCode == 200 && !string.IsNullOrEmpty(CertificateSerialNumber); } }

        /// <summary>Czy wniosek jest nadal przetwarzany.</summary>
        public bool IsPending { get { return StatusCode == 100; } }
    }

    /// <summary>
    /// Wynik wyszukiwania certyfikatów.
    /// </summary>
    public class CertQueryResult : CertResultBase
    {
        /// <summary>
        /// When true, the list holds only one page of results and the query must be repeated to get
        /// the rest.
        /// </summary>
        public bool HasMore { get; set; }
        /// <summary>
        /// Initialised empty so callers can enumerate it without a null check after a failed query.
        /// </summary>
        public List<CertListItem> Certificates { get; set; } = new List<CertListItem>();
    }

    /// <summary>
    /// Wynik pobrania pojedynczego certyfikatu.
    /// </summary>
    public class CertRetrieveResult : CertResultBase
    {
        /// <summary>
        /// Holds the certificate as Base64 text; it is empty until a retrieval succeeds.
        /// </summary>
        public string CertificateBase64 { get; set; } = "";
        public string CertificateName { get; set; } = "";
        public string CertificateType { get; set; } = "";
        public string SerialNumber { get; set; } = "";
    }
}
