using KSeFClient.Infrastructure;
namespace KSeFClient.Services
{
    public class KSeFCorrectionService
    {
        private readonly Logger _logger;
        public KSeFCorrectionService(Logger logger) { _logger = logger; }
        public string GetNumeracjaPath() { return ""; }
        public void LoadNumberingSettings() { }
        public string GetNextCorrectionNumber() { return ""; }
        public string GenerateZeroingCorrectionXml(string originalInvoiceXmlPath, string correctionNumber, string ksefNumber) { return ""; }
        public void IncrementCounter() { }
    }
}
