/*
 * Holds the outcome of GetSessionInvoiceStatus: HTTP code, parsed status code, description and UPO
 * download URL.
 */
namespace KSeFClient.Services
{
    public class SessionInvoiceStatusResult
    {
        public bool Success { get; set; }
        public int HttpStatus { get; set; }
        public int StatusCode { get; set; }
        public string StatusDescription { get; set; } = "";
        public string UpoDownloadUrl { get; set; } = "";
    }
}
