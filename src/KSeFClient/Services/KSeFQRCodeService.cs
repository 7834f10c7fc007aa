using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using QRCoder;
using KSeFClient.Constants;

namespace KSeFClient.Services
{
    public class KSeFQRCodeService
    {
        /// <summary>
        /// Every method reads and writes images in this one folder, with file names derived from
        /// KSeF numbers.
        /// </summary>
        private const string QRCodeFolder = AppConstants.QRCodeFolder;
        private readonly KSeFClient.Infrastructure.Logger _logger;

        // Linki KODU I
        private const string QR_BASE_TEST = "https://qr-test.ksef.mf.gov.pl/invoice";
        private const string QR_BASE_DEMO = "https://qr-demo.ksef.mf.gov.pl/invoice";
        private const string QR_BASE_PROD = "https://qr.ksef.mf.gov.pl/invoice";

        public KSeFQRCodeService(KSeFClient.Infrastructure.Logger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Generuje obraz QR dla faktury i zwraca wygenerowany URL KODU I.
        /// Gdy plik QR już istnieje, nic nie liczy ponownie.
        /// </summary>
        public bool GenerateQRCode(string xmlPath, string ksefNumber, string environment, out string generatedQrUrl)
        {
            // Stays empty on every failure path and also when the image already exists, so an
            // empty URL does not mean failure.
            generatedQrUrl = "";
            try
            {
                if (string.IsNullOrEmpty(xmlPath) || string.IsNullOrEmpty(ksefNumber))
                    return false;

                // The path is checked before the XML, so an existing image returns true even if
                // the XML is gone.
                String qrCodePath = GetQRCodePath(ksefNumber);

                // Sprawdź czy QR już istnieje
                if (File.Exists(qrCodePath))
                    return true;

                // Utwórz folder QR jeśli nie istnieje
                Directory.CreateDirectory(QRCodeFolder);

                // Odczytaj XML
                if (!File.Exists(xmlPath))
                {
                    // A missing XML is logged, unlike empty fields below, which return false
                    // silently.
                    _logger.Error("GenerateQRCode: Plik XML nie istnieje: " + xmlPath);
                    return false;
                }

                // Text is read only for the regex lookups; the hash is taken from the raw bytes,
                // so encoding or BOM handling here cannot change it.
                string xmlContent = File.ReadAllText(xmlPath, System.Text.Encoding.UTF8);

                // Wyciągnij:
                // 1. NIP sprzedawcy (Podmiot1/NIP)
                string nip = ExtractNIPFromXml(xmlContent);
                if (string.IsNullOrEmpty(nip))
                    return false;

                // 2. Data wystawienia (P_1)
                string dateP1 = ExtractDateP1FromXml(xmlContent);
                if (string.IsNullOrEmpty(dateP1))
                    return false;

                // 3. Hash SHA-256 XML (Base64URL)
                string hashBase64Url = ComputeXmlHashBase64URL(xmlPath);
                if (string.IsNullOrEmpty(hashBase64Url))
                    return false;

                // Składaj URL KODU I z danych faktury.
                string qrUrl = BuildQRUrl(nip, dateP1, hashBase64Url, environment);

                // Set before saving, so the caller gets the URL even when SaveQRCode fails and
                // false is returned.
                generatedQrUrl = qrUrl;

                return SaveQRCode(qrUrl, qrCodePath);
            }
            catch (Exception ex)
            {
                _logger.Error("GenerateQRCode: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Zwraca pełną ścieżkę do pliku QR na podstawie numeru KSeF.
        /// </summary>
        public static string GetQRCodePath(string ksefNumber)
        {
            // Only '/', '\' and ':' become '_', so numbers differing only in those characters
            // share one file, and other characters invalid in file names are left as they are.
            string safeName = ksefNumber.Replace("/", "_").Replace("\\", "_").Replace(":", "_");
            return Path.Combine(QRCodeFolder, safeName + ".jpg");
        }

        /// <summary>
        /// Sprawdza czy QR dla danego numeru KSeF już istnieje.
        /// </summary>
        public static bool QRCodeExists(string ksefNumber)
        {
            return File.Exists(GetQRCodePath(ksefNumber));
        }

        /// <summary>
        /// Generuje QR dla wszystkich .info w folderze które mają KSEF_NUMBER ale brak QR.
        /// </summary>
        public int GenerateForExistingInfoFiles(string outFolder, string environment)
        {
            int count = 0;
            try
            {
                var fileService = new FileService();
                // A missing "info" subfolder makes GetFiles throw, which the catch turns into a
                // count of 0.
                string[] infoFiles = Directory.GetFiles(Path.Combine(outFolder, "info"), "*.info");

                foreach (string infoPath in infoFiles)
                {
                    var info = fileService.ReadInfoFile(infoPath);
                    string ksefNumber;
                    // TryGetValue leaves null when the key is absent, and such files are skipped
                    // below.
                    info.TryGetValue("KSEF_NUMBER", out ksefNumber);

                    if (string.IsNullOrEmpty(ksefNumber))
                        continue;

                    if (QRCodeExists(ksefNumber))
                        continue; // QR już istnieje

                    // Znajdź odpowiadający XML
                    string xmlPath = Path.Combine(outFolder, "archive", Path.GetFileNameWithoutExtension(infoPath) + ".xml");
                    string generatedUrl;
                    // The XML is expected in "archive" under the .info file's base name; only
                    // newly written images are counted, since existing ones were skipped above.
                    if (File.Exists(xmlPath) && GenerateQRCode(xmlPath, ksefNumber, environment, out generatedUrl))
                        count++;
                }
            }
            catch (Exception ex)
            {
                _logger.Error("GenerateForExistingInfoFiles: " + ex.Message);
            }
            // An exception mid-loop stops the batch, but images saved before it are still counted.
            return count;
        }

        /// <summary>
        /// Składa KOD I (URL weryfikacji faktury) ze wskazanego XML, bez żądania do API — dla faktury offline.
        /// </summary>
        public bool TryBuildOfflineKod1(string xmlPath, string environment, out string nip, out string hashBase64Url, out string kod1Url)
        {
            // nip and hashBase64Url may hold extracted values even when the method returns false;
            // only kod1Url stays empty on failure.
            nip = "";
            hashBase64Url = "";
            kod1Url = "";
            try
            {
                if (!File.Exists(xmlPath)) return false;

                string xmlContent = File.ReadAllText(xmlPath, System.Text.Encoding.UTF8);
                nip = ExtractNIPFromXml(xmlContent);
                string dateP1 = ExtractDateP1FromXml(xmlContent);
                hashBase64Url = ComputeXmlHashBase64URL(xmlPath);

                // Unlike GenerateQRCode, all three values are computed first and checked together.
                if (string.IsNullOrEmpty(nip) || string.IsNullOrEmpty(dateP1) || string.IsNullOrEmpty(hashBase64Url))
                    return false;

                kod1Url = BuildQRUrl(nip, dateP1, hashBase64Url, environment);
                return true;
            }
            catch (Exception ex)
            {
                _logger.Error("TryBuildOfflineKod1: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Sama domena srodowiska bez schematu/sciezki — do skladania KODU II offline.
        /// </summary>
        public static string GetQrHost(string environment)
        {
            // Matching is trimmed and case-insensitive; null or unknown names fall back to the
            // test host, as BuildQRUrl does with its base URL.
            switch ((environment ?? "").Trim().ToUpperInvariant())
            {
                case "DEMO": return "qr-demo.ksef.mf.gov.pl";
                case "PROD": return "qr.ksef.mf.gov.pl";
                default:     return "qr-test.ksef.mf.gov.pl";
            }
        }

        private string BuildQRUrl(string nip, string dateP1, string hashBase64Url, string environment)
        {
            string baseUrl;
            switch ((environment ?? "").Trim().ToUpperInvariant())
            {
                case "TEST":  baseUrl = QR_BASE_TEST; break;
                case "DEMO":  baseUrl = QR_BASE_DEMO; break;
                case "PROD":  baseUrl = QR_BASE_PROD; break;
                default:      baseUrl = QR_BASE_TEST; break;
            }

            // Format daty wymagany przez KSeF: DD-MM-RRRR
            // dateP1 przychodzi jako "RRRR-MM-DD" z pola P_1 faktury
            string dateFormatted = dateP1;
            // Only a 10-character value with '-' at index 4 is reordered: day from index 8, month
            // from index 5, year from index 0. Any other shape is passed through unchanged.
            if (dateP1.Length == 10 && dateP1[4] == '-')
            {
                dateFormatted = dateP1.Substring(8, 2) + "-" +
                                dateP1.Substring(5, 2) + "-" +
                                dateP1.Substring(0, 4);
            }

            // Values are inserted without URL escaping.
            return $"{baseUrl}/{nip}/{dateFormatted}/{hashBase64Url}";
        }

        private string ComputeXmlHashBase64URL(string xmlPath)
        {
            try
            {
                // The hash covers the file exactly as stored; any read error returns "", which
                // every caller treats as failure.
                byte[] bytes = File.ReadAllBytes(xmlPath);
                using (var sha = SHA256.Create())
                {
                    byte[] hash = sha.ComputeHash(bytes);
                    return Convert.ToBase64String(hash)
                        .Replace('+', '-')
                        .Replace('/', '_')
                        .TrimEnd('=');
                }
            }
            catch { return ""; }
        }

        private bool SaveQRCode(string url, string savePath)
        {
            try
            {
                // Error correction level M; -1 lets QRCoder choose the smallest QR version that
                // fits the URL.
                using (var qrGenerator = new QRCodeGenerator())
                using (var qrCode = new QRCoder.QRCode(qrGenerator.CreateQrCode(url, QRCodeGenerator.ECCLevel.M, false, false, QRCodeGenerator.EciMode.Default, -1)))
                using (var qrBitmap = qrCode.GetGraphic(5))
                using (var ms = new MemoryStream())
                {
                    // The image is fully encoded in memory, then written in one call, replacing
                    // any file at that path.
                    qrBitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                    File.WriteAllBytes(savePath, ms.ToArray());
                    return true;
                }
            }
            catch (Exception ex)
            {
                _logger.Error("SaveQRCode: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Singleline lets ".*?" cross lines, so the first NIP after the first Podmiot1 is taken,
        /// even one outside that element when Podmiot1 has none. A prefixed tag such as
        /// "fa:Podmiot1" does not match and falls through to the fallback.
        /// </summary>
        private static string ExtractNIPFromXml(string xmlContent)
        {
            // Szuka <Podmiot1> z <NIP> wewnątrz
            Match m = Regex.Match(xmlContent,
                @"<Podmiot1>.*?<NIP>(.*?)</NIP>",
                RegexOptions.Singleline | RegexOptions.IgnoreCase);
            if (m.Success) return m.Groups[1].Value.Trim();

            // Fallback — szukaj dowolnego NIP (z opcjonalnym prefiksem fa:).
            m = Regex.Match(xmlContent, @"<(?:fa:)?NIP>(.*?)</(?:fa:)?NIP>", RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value.Trim() : "";
        }

        private static string ExtractDateP1FromXml(string xmlContent)
        {
            // Takes the first P_1 in the document, with or without the "fa:" prefix, trimmed;
            // absent means "", which callers treat as failure.
            Match m = Regex.Match(xmlContent, @"<(?:fa:)?P_1>(.*?)</(?:fa:)?P_1>", RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value.Trim() : "";
        }
    }
}
