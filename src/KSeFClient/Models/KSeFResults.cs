using System;

namespace KSeFClient.Models
{
    /// <summary>
    /// Common outcome of a KSeF call; the certificate results (CertResultBase) and the auth and
    /// invoice results share it.
    /// </summary>
    public class KSeFOperationResult
    {
        public bool Success { get; set; }
        public string ErrorCode { get; set; } = "";
        public string ErrorMessage { get; set; } = "";
    }

    /// <summary>Base of the certificate results: the same outcome as KSeFOperationResult.</summary>
    public class CertResultBase : KSeFOperationResult
    {
    }

    public class KSeFAuthResult : KSeFOperationResult
    {
        public string AccessToken { get; set; } = "";
        public string RefreshToken { get; set; } = "";
        /// <summary>Access token lifetime in seconds.</summary>
        public long ExpiresIn { get; set; }
        public string ReferenceNumber { get; set; } = "";
    }

    public class KSeFAuthChallenge : KSeFOperationResult
    {
        public string Challenge { get; set; } = "";
        /// <summary>Raw timestamp string from /auth/challenge, used by EncryptToken.</summary>
        public string Timestamp { get; set; } = "";
    }

    public class CertListItem
    {
        public string SerialNumber { get; set; } = "";
        public string Name { get; set; } = "";
        public string Type { get; set; } = "";
        public string CommonName { get; set; } = "";
        public string Status { get; set; } = "";
        public DateTime ValidFrom { get; set; } = DateTime.MinValue;
        public DateTime ValidTo { get; set; } = DateTime.MinValue;
    }

    /// <summary>Top-level error body of the KSeF API (JsonHelper.ParseException).</summary>
    public class KSeFExceptionInfo
    {
        public int HttpStatus { get; set; }
        public long ExceptionCode { get; set; }
        public string ExceptionDescription { get; set; } = "";
        public string Details { get; set; } = "";
        public string ReferenceNumber { get; set; } = "";
        public string Timestamp { get; set; } = "";
        public bool HasException { get; set; }
    }

    public class KSeFInvoiceResult : KSeFOperationResult
    {
        public string KsefReferenceNumber { get; set; } = "";
        public string InvoiceReferenceNumber { get; set; } = "";
        public string SessionReferenceNumber { get; set; } = "";
        public string AcquisitionDate { get; set; } = "";
        public string InvoicingDate { get; set; } = "";
        public string ResponseJson { get; set; } = "";
        /// <summary>"200" or "PROCESSING".</summary>
        public string StatusCode { get; set; } = "";
        public string StatusDescription { get; set; } = "";
    }

    public class KSeFInvoiceStatus : KSeFOperationResult
    {
        public string KsefReferenceNumber { get; set; } = "";
        public int Status { get; set; }
        public string StatusDescription { get; set; } = "";
        public string InvoicingMode { get; set; } = "";
        public string ResponseJson { get; set; } = "";
    }

    public class BatchSessionResult : KSeFOperationResult
    {
        public string SessionRef { get; set; } = "";
    }

    /// <summary>One invoice of a session with its UPO address, kept by AppState.</summary>
    public class SessionInvoiceCache
    {
        public string KsefNumber { get; set; } = "";
        public string SessionRef { get; set; } = "";
        public string UpoUrl { get; set; } = "";
    }
}
