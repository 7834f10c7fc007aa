/*
 * Holds the relative request paths of the service's REST API as string constants, grouped by area.
 * Three forms appear: a path ending in a slash that a caller completes by appending an identifier,
 * a path with brace placeholders such as {sessionRef} that must be replaced before use, and a path
 * already carrying a query string.
 */
namespace KSeFClient.Constants
{
    public static class ApiEndpoints
    {
        // auth
        public const string AuthChallenge = "/auth/challenge";
        public const string AuthKsefToken = "/auth/ksef-token";
        public const string AuthTokenRedeem = "/auth/token/redeem";
        public const string AuthTokenRefresh = "/auth/token/refresh";
        public const string AuthXades = "/auth/xades-signature";
        /// <summary>
        /// Append the reference number directly: "/auth/" + "R1" gives "/auth/R1".
        /// </summary>
        public const string AuthStatus = "/auth/"; // + {referenceNumber}

        // sessions
        public const string SessionsOnline = "/sessions/online";
        public const string SessionsBatch = "/sessions/batch";
        /// <summary>
        /// The {sessionRef} text must be replaced, not appended; left as is, the braces are sent
        /// literally in the path.
        /// </summary>
        public const string SessionsBatchClose = "/sessions/batch/{sessionRef}/close";
        public const string SessionsStatus = "/sessions/";            // + {sessionRef}
        /// <summary>
        /// Same value as SessionsStatus, so the two cannot be told apart by the string alone.
        /// </summary>
        public const string SessionsTerminate = "/sessions/";         // + {sessionRef}
        public const string InvoicesSend = "/invoices";
        public const string InvoicesGet = "/invoices/ksef/"; // + {ksefNumber}
        public const string InvoicesStatus = "/invoices/"; // + {invoiceRef}

        // invoices & exports
        public const string InvoicesQuery = "/invoices/query";
        public const string InvoicesQueryMetadata = "/invoices/query/metadata";
        public const string InvoicesExports = "/invoices/exports";
        public const string InvoicesExportsStatus = "/invoices/exports/{referenceNumber}";

        public const string SessionsList = "/sessions";
        
        // tokens
        public const string Tokens = "/tokens";
        /// <summary>
        /// Equal to Tokens; both resolve to "/tokens".
        /// </summary>
        public const string TokensGenerate = "/tokens";

        // permissions
        public const string PermissionsGrants = "/permissions/entities/grants";
        public const string PermissionsRevoke = "/permissions/entities/revoke";
        public const string PermissionsQuery = "/permissions/query/persons/grants";

        // certificates
        public const string SecurityCerts = "/security/public-key-certificates";
        public const string CertificatesLimits = "/certificates/limits";
        public const string CertificatesEnrollmentsData = "/certificates/enrollments/data";
        public const string CertificatesEnrollments = "/certificates/enrollments";
        public const string CertificatesEnrollmentStatus = "/certificates/enrollments/"; // + {referenceNumber}
        public const string CertificatesRetrieve = "/certificates/retrieve";
        public const string CertificatesQuery = "/certificates/query";
        /// <summary>
        /// Append the certificate serial number: "/certificates/" + "S1" gives "/certificates/S1".
        /// </summary>
        public const string CertificatesRevoke = "/certificates/"; // + {certificateSerialNumber}

        public const string Upo = "/sessions/{sessionRef}/invoices/{invoiceRef}/upo";
        public const string UpoByKsefNumber = "/sessions/{sessionRef}/invoices/ksef/{ksefNumber}/upo";
        public const string SessionInvoiceStatus = "/sessions/{sessionRef}/invoices/{invoiceRef}";

        /// <summary>
        /// Already holds "?pageSize=500", so any further query parameter must be joined with
        /// "&amp;".
        /// </summary>
        public const string SessionInvoices = "/invoices?pageSize=500";

        public const string SessionInvoicesFailed = "/invoices/failed?pageSize=500";

        /// <summary>
        /// Ends at "=", so the session type value is appended straight after it.
        /// </summary>
        public const string SessionsQuery = "/sessions?sessionType=";
    }
}
