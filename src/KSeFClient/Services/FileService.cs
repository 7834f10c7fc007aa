/*
 * Records what happened to each invoice XML file in small KEY=value text files (.info, .error,
 * .skipped, .lock) and in an append-only pipe-separated index, and reads those files back to work
 * out each invoice's state. Before sending, GetSkipReasonFromFile parses the invoice XML and
 * returns a non-empty reason when the invoice must not be sent, or an empty string when it may go.
 * Writers and readers share the Windows-1250 encoding and the one-pair-per-line layout.
 * ReadInfoFile, IsInfoFileComplete, IsInfoAwaitingKsefNumber and ReadErrorMessage therefore depend
 * on the exact key names the writers emit. CheckInvoiceStatus and MoveXmlToArchive work only from
 * file names built from the XML's name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;

namespace KSeFClient.Services
{
    /// <summary>
    /// Holds no instance state: every member works from its arguments and the static Windows-1250
    /// encoding, so calls do not depend on each other's order.
    /// </summary>
    public class FileService
    {
        // Windows-1250 — kodowanie zapisywanych i odczytywanych plików statusu
        private static readonly Encoding Win1250 = Encoding.GetEncoding(1250);

        /// <summary>
        /// Tworzy plik .info informujący o sukcesie wysyłki
        /// </summary>
        public void WriteInfoFile(string folder, string baseName, string status, string statusCode, string statusDesc,
            string invoiceNumber, string invoiceRef, string ksefNumber, string sessionRef, string acquisitionDate, string invoicingDate)
        {
            // The file sits directly in folder and is not created there first, unlike in
            // WriteSkippedFile, so a missing folder makes File.WriteAllText throw to the caller.
            var infoPath = Path.Combine(folder, baseName + ".info");

            // Values are written exactly as passed, so a null argument leaves just "KEY=". A value
            // containing a line break would split into extra lines that ReadInfoFile reads as
            // separate entries.
            var sb = new StringBuilder();
            sb.AppendLine("STATUS=" + status);
            sb.AppendLine("STATUS_CODE=" + statusCode);
            sb.AppendLine("STATUS_DESC=" + statusDesc);
            sb.AppendLine("INVOICE_NUMBER=" + invoiceNumber);
            sb.AppendLine("INVOICE_REF=" + invoiceRef);
            sb.AppendLine("KSEF_NUMBER=" + ksefNumber);
            sb.AppendLine("SESSION_REF=" + sessionRef);
            sb.AppendLine("ACQUISITION_DATE=" + acquisitionDate);
            sb.AppendLine("INVOICING_DATE=" + invoicingDate);
            // Local time in a fixed 24-hour pattern, for example 2026-02-03 14:05:09.
            sb.AppendLine("SEND_DATE=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

            // WriteAllText replaces any earlier .info for the same base name, so each call fully
            // supersedes the previous status record.
            File.WriteAllText(infoPath, sb.ToString(), Win1250);
        }

        /// <summary>
        /// Tworzy plik .error informujący o błędzie
        /// </summary>
        public void WriteErrorFile(string folder, string baseName, string statusCode, string statusDesc, string statusDetails,
            string invoiceNumber, string invoiceRef, string sessionRef)
        {
            var errorPath = Path.Combine(folder, baseName + ".error");

            // The description passed in is used as is, unless the 410 branch below rewrites it.
            string errorMessage = statusDesc;

            // Dodatkowa obsługa dla błędu 410
            if (statusCode == "410" && statusDetails != null && statusDetails.Contains("NIP: "))
            {
                // Worked example: details "... (NIP: 1234567890)" give the text after the
                // 5-character marker, "1234567890)", which is cut at the first ')' to
                // "1234567890". With no ')' after the marker, the whole rest of the string is
                // kept.
                var nipStartIndex = statusDetails.IndexOf("NIP: ");
                string actualNip = "";
                if (nipStartIndex >= 0)
                {
                    actualNip = statusDetails.Substring(nipStartIndex + 5);
                    var closingParenIndex = actualNip.IndexOf(')');
                    if (closingParenIndex >= 0)
                    {
                        actualNip = actualNip.Substring(0, closingParenIndex);
                    }
                }
                // An empty extracted value, as in "NIP: )", selects the message that omits the
                // number.
                errorMessage = actualNip.Length > 0
                    ? "Brak uprawnien - NIP sprzedawcy w fakturze (" + actualNip + ") rozni sie od NIP w konfiguracji KSeF. Sprawdz Dane podatnika."
                    : "Brak uprawnien - NIP sprzedawcy w fakturze rozni sie od NIP w konfiguracji KSeF. Sprawdz Dane podatnika.";
            }

            var sb = new StringBuilder();
            // The code is stored as ERROR_CODE and the possibly rewritten text as ERROR_MESSAGE,
            // which is the key ReadErrorMessage looks for.
            sb.AppendLine("STATUS=ERROR");
            sb.AppendLine("ERROR_CODE=" + statusCode);
            sb.AppendLine("ERROR_MESSAGE=" + errorMessage);
            // ERROR_DETAILS is left out entirely when there are no details, so readers must treat
            // a missing key as empty.
            if (!string.IsNullOrEmpty(statusDetails))
            {
                sb.AppendLine("ERROR_DETAILS=" + statusDetails);
            }
            sb.AppendLine("INVOICE_REF=" + invoiceRef);
            sb.AppendLine("SESSION_REF=" + sessionRef);
            // Each timestamp reads the clock separately.
            sb.AppendLine("ERROR_DATE=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine("SEND_DATE=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

            File.WriteAllText(errorPath, sb.ToString(), Win1250);
        }

        /// <summary>
        /// Tworzy plik .skipped informujący o pominięciu pliku (nie wysłany do KSeF)
        /// </summary>
        public void WriteSkippedFile(string folder, string baseName, string fileName, string skipReason)
        {
            // Failures to create the folder are ignored here; if it still does not exist, the
            // WriteAllText below throws instead.
            try
            {
                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }
            }
            catch { }

            var skippedPath = Path.Combine(folder, baseName + ".skipped");

            var sb = new StringBuilder();
            // SKIPPED=1 marks the record, and FILE_NAME keeps the name passed in alongside the
            // base name used to name this file.
            sb.AppendLine("SKIPPED=1");
            sb.AppendLine("SKIP_REASON=" + skipReason);
            sb.AppendLine("SKIP_DATE=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine("FILE_NAME=" + fileName);

            File.WriteAllText(skippedPath, sb.ToString(), Win1250);
        }

        /// <summary>
        /// Tworzy plik .lock z numerem KSeF faktury
        /// </summary>
        public void WriteLockFile(string folder, string baseName, string ksefNumber)
        {
            // Holds only the KSeF number on one line, overwrites any earlier lock for this base
            // name, and needs folder to exist.
            var lockPath = Path.Combine(folder, baseName + ".lock");

            var sb = new StringBuilder();
            sb.AppendLine("KSEF_NUMBER=" + ksefNumber);

            File.WriteAllText(lockPath, sb.ToString(), Win1250);
        }

        /// <summary>
        /// Dopisuje wpis do indeksu przetwarzania - format: basename|sessionRef|invoiceRef|invoiceNumber
        /// </summary>
        public void AppendProcessingIndex(string infoFolder, string baseName, string sessionRef, string invoiceRef, string invoiceNumber)
        {
            // Entries without a session reference are dropped without notice, so the index lists
            // only invoices that have one.
            if (string.IsNullOrEmpty(sessionRef))
            {
                return;
            }

            var indexPath = Path.Combine(infoFolder, "processing_index.txt");
            // Example line: "FV_1|S-REF|I-REF|FV/1/2026" followed by CRLF. Fields are joined
            // unescaped, so a '|' inside any value shifts the columns for whoever splits the line.
            var line = baseName + "|" + sessionRef + "|" + invoiceRef + "|" + invoiceNumber + "\r\n";

            // AppendAllText creates the index on first use and appends afterwards; infoFolder
            // itself must already exist.
            File.AppendAllText(indexPath, line, Win1250);
        }

        /// <summary>
        /// Przeniesienie pliku XML do folderu archiwum
        /// </summary>
        public void MoveXmlToArchive(string outFolder, string archiveFolder, string fileName)
        {
            // Every exception is swallowed, so the caller gets no signal whether the file was
            // moved.
            try
            {
                if (!Directory.Exists(archiveFolder))
                {
                    Directory.CreateDirectory(archiveFolder);
                }

                var sourcePath = Path.Combine(outFolder, fileName);
                var destPath = Path.Combine(archiveFolder, fileName);

                // A missing source means there is nothing to move, and the method returns without
                // touching the archive.
                if (!File.Exists(sourcePath))
                {
                    return;
                }

                // File.Move here does not overwrite, so an existing archived file with the same
                // name is deleted first and the newer file takes its place.
                if (File.Exists(destPath))
                {
                    File.Delete(destPath);
                }

                File.Move(sourcePath, destPath);
            }
            catch { }
        }

        /// <summary>
        /// Sprawdza czy faktura powinna być pominięta i zwraca powód
        /// </summary>
        public string GetSkipReasonFromFile(string xmlFilePath, string environment, bool skipZagraniczne, bool skipPrywatne, bool filterOd1Kwietnia = false)
        {
            try
            {
                // W TEST bez filtrów nie pomijamy niczego
                if (environment == "TEST" && !skipZagraniczne && !skipPrywatne)
                {
                    // In TEST with both filters off, the XML is not opened at all, so even an
                    // unreadable file gets "" here.
                    return "";
                }

                // Wczytaj i parsuj XML
                var doc = new XmlDocument();
                // Read through a stream: Mono takes a path string as a URI and loses folders named with '\'.
                using (var xmlStream = File.OpenRead(xmlFilePath)) doc.Load(xmlStream);

                // Filtr daty - tylko dla DEMO i PROD
                if (environment == "DEMO" || environment == "PROD")
                {
                    // Sprawdź datę P_1 (data wystawienia faktury)
                    var p1Node = doc.SelectSingleNode("//*[local-name()='Fa']/*[local-name()='P_1']");
                    // P_1 needs at least 10 characters, and only the first 10 are parsed as
                    // yyyy-MM-dd, so "2026-02-15T10:00" still counts. A missing, short or
                    // unparsable P_1 skips every date check below.
                    if (p1Node != null && p1Node.InnerText.Length >= 10)
                    {
                        var invoiceDateStr = p1Node.InnerText;
                        // Parsuj datę w formacie yyyy-MM-dd
                        DateTime invoiceDate;
                        if (DateTime.TryParseExact(invoiceDateStr.Substring(0, 10), "yyyy-MM-dd",
                            System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.None, out invoiceDate))
                        {
                            // Compared against midnight: P_1 2026-01-31 returns the skip reason,
                            // while 2026-02-01 passes on.
                            var cutoffDate = new DateTime(2026, 2, 1);

                            // Jeśli data wystawienia przed 1 lutego - pomijamy
                            if (invoiceDate < cutoffDate)
                            {
                                return "data wystawienia przed 01.02.2026 (" + invoiceDateStr + ")";
                            }

                            // Filtr opcjonalny: tylko faktury wystawione od 1 kwietnia 2026
                            if (filterOd1Kwietnia)
                            {
                                // With the optional filter, only dates from 2026-04-01 on pass;
                                // for example, 2026-03-31 returns the filter reason.
                                var od1kwietnia = new DateTime(2026, 4, 1);
                                if (invoiceDate < od1kwietnia)
                                {
                                    return "filtr: data wystawienia przed 01.04.2026 (" + invoiceDateStr + ")";
                                }
                            }
                            // Wykryj plik z niespójnymi datami: P_1 od 01.02.2026, a P_6 przed tą datą
                            var p6Node = doc.SelectSingleNode("//*[local-name()='Fa']/*[local-name()='P_6']");
                            // P_6 is read the same way, and a missing, short or unparsable P_6
                            // skips this check.
                            if (p6Node != null && p6Node.InnerText.Length >= 10)
                            {
                                DateTime p6Date;
                                if (DateTime.TryParseExact(p6Node.InnerText.Substring(0, 10), "yyyy-MM-dd",
                                    System.Globalization.CultureInfo.InvariantCulture,
                                    System.Globalization.DateTimeStyles.None, out p6Date))
                                {
                                    // A missing RodzajFaktury yields "", which is not "KOR", so
                                    // the check still applies.
                                    var rodzaj = doc.SelectSingleNode("//*[local-name()='Fa']/*[local-name()='RodzajFaktury']")?.InnerText ?? "";
                                    var pMarzyNode = doc.SelectSingleNode("//*[local-name()='PMarzy']/*[local-name()='P_PMarzy']");
                                    // Margin procedure counts here only when P_PMarzy is exactly
                                    // "1".
                                    var hasPMarzy = pMarzyNode != null && pMarzyNode.InnerText == "1";

                                    // Korekty (KOR) i procedura marży nie podlegają temu sprawdzeniu
                                    if (p6Date < cutoffDate && invoiceDate >= cutoffDate && rodzaj != "KOR" && !hasPMarzy)
                                    {
                                        return "BŁĄD XML: P_1=" + invoiceDateStr + " ale P_6=" + p6Node.InnerText + " - plik wygenerowany przez bugowaną wersję, usuń XMLe z folderu out i wygeneruj ponownie";
                                    }
                                }
                            }
                        }
                    }
                }

                // Pobierz nazwę kontrahenta dla komunikatu
                var clientName = "";
                // The first Podmiot2/DaneIdentyfikacyjne/Nazwa found is used only to append " -
                // name" to a skip reason.
                var nameNode = doc.SelectSingleNode("//*[local-name()='Podmiot2']/*[local-name()='DaneIdentyfikacyjne']/*[local-name()='Nazwa']");
                if (nameNode != null)
                {
                    clientName = nameNode.InnerText;
                }

                // Sprawdź czy osoba prywatna (BrakID=1 i brak węzła P_PMarzy)
                if (skipPrywatne)
                {
                    // This rule runs before the foreign checks, so a buyer matching both gets the
                    // private-person reason.
                    var brakIdNode = doc.SelectSingleNode("//*[local-name()='Podmiot2']/*[local-name()='DaneIdentyfikacyjne']/*[local-name()='BrakID']");
                    var marginaNode = doc.SelectSingleNode("//*[local-name()='PMarzy']/*[local-name()='P_PMarzy']");

                    // Unlike hasPMarzy above, any P_PMarzy element, whatever its text, stops this
                    // rule.
                    if (brakIdNode != null && brakIdNode.InnerText == "1" && marginaNode == null)
                    {
                        var reason = "osoba prywatna (BrakID=1)";
                        if (!string.IsNullOrEmpty(clientName))
                        {
                            reason = reason + " - " + clientName;
                        }
                        return reason;
                    }
                }

                // Sprawdź czy faktura zagraniczna (poza Polską)
                if (skipZagraniczne)
                {
                    // Sprawdź KodUE
                    var kodUeNode = doc.SelectSingleNode("//*[local-name()='Podmiot2']/*[local-name()='DaneIdentyfikacyjne']/*[local-name()='KodUE']");
                    // KodUE, then KodKraju, then Adres/KodKraju are tried in that order, and the
                    // first non-empty code other than PL returns. The comparison ignores case, so
                    // "pl" counts as Polish; for example, KodUE "DE" gives "faktura zagraniczna UE
                    // (KodUE=DE)".
                    if (kodUeNode != null && !string.IsNullOrEmpty(kodUeNode.InnerText) && kodUeNode.InnerText.ToUpperInvariant() != "PL")
                    {
                        var reason = "faktura zagraniczna UE (KodUE=" + kodUeNode.InnerText + ")";
                        if (!string.IsNullOrEmpty(clientName))
                        {
                            reason = reason + " - " + clientName;
                        }
                        return reason;
                    }

                    // Sprawdź KodKraju
                    var kodKrajuNode = doc.SelectSingleNode("//*[local-name()='Podmiot2']/*[local-name()='DaneIdentyfikacyjne']/*[local-name()='KodKraju']");
                    // Reached only when KodUE is absent, empty or PL.
                    if (kodKrajuNode != null && !string.IsNullOrEmpty(kodKrajuNode.InnerText) && kodKrajuNode.InnerText.ToUpperInvariant() != "PL")
                    {
                        var reason = "faktura zagraniczna (KodKraju=" + kodKrajuNode.InnerText + ")";
                        if (!string.IsNullOrEmpty(clientName))
                        {
                            reason = reason + " - " + clientName;
                        }
                        return reason;
                    }

                    // Sprawdź Adres/KodKraju
                    var adresKodKrajuNode = doc.SelectSingleNode("//*[local-name()='Podmiot2']/*[local-name()='Adres']/*[local-name()='KodKraju']");
                    // The address country is the last fallback, used when both identification
                    // codes are absent, empty or PL.
                    if (adresKodKrajuNode != null && !string.IsNullOrEmpty(adresKodKrajuNode.InnerText) && adresKodKrajuNode.InnerText.ToUpperInvariant() != "PL")
                    {
                        var reason = "faktura zagraniczna (Adres.KodKraju=" + adresKodKrajuNode.InnerText + ")";
                        if (!string.IsNullOrEmpty(clientName))
                        {
                            reason = reason + " - " + clientName;
                        }
                        return reason;
                    }
                }

                // An empty string means the invoice may be sent; the catch below also returns ""
                // when reading or parsing fails, so a broken file is not skipped.
                return "";
            }
            catch
            {
                // W przypadku błędu nie pomijamy
                return "";
            }
        }

        /// <summary>
        /// Wczytuje plik .info do słownika klucz-wartość (klucze bez rozróżnienia wielkości liter)
        /// </summary>
        public Dictionary<string, string> ReadInfoFile(string filePath)
        {
            // Keys ignore case, so "status" and "STATUS" land in the same entry.
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // A missing file gives an empty dictionary, but read errors on an existing file still
            // throw.
            if (!File.Exists(filePath))
            {
                return result;
            }

            var lines = File.ReadAllLines(filePath, Win1250);

            foreach (var lineRaw in lines)
            {
                // Each line is split at its first '=', so "A==b" gives key A with value "=b".
                // Lines without '=' or beginning with it are ignored, and a repeated key keeps its
                // last value.
                var line = lineRaw.Trim();
                var index = line.IndexOf('=');
                if (index > 0)
                {
                    var key = line.Substring(0, index).Trim();
                    var value = line.Substring(index + 1).Trim();
                    result[key] = value;
                }
            }

            return result;
        }

        /// <summary>
        /// Sprawdza kompletność pliku .info: STATUS=OK i KSEF_NUMBER o długości > 10
        /// </summary>
        public bool IsInfoFileComplete(string filePath)
        {
            // Any failure while reading counts as incomplete.
            try
            {
                if (!File.Exists(filePath))
                {
                    return false;
                }

                var info = ReadInfoFile(filePath);

                // Values are trimmed but compared case-sensitively, so "ok" fails this test.
                if (!info.ContainsKey("STATUS") || info["STATUS"] != "OK")
                {
                    return false;
                }

                if (!info.ContainsKey("KSEF_NUMBER"))
                {
                    return false;
                }

                // The number must have at least 11 characters.
                return info["KSEF_NUMBER"].Length > 10;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Czy faktura czeka na nadanie KSeF Number? - STATUS=PROCESSING, STATUS=OK bez KSEF_NUMBER, lub STATUS=ERROR z TIMEOUT/500 bez KSEF_NUMBER
        /// </summary>
        public static bool IsInfoAwaitingKsefNumber(Dictionary<string, string> info)
        {
            // A null dictionary counts as not waiting.
            if (info == null)
            {
                return false;
            }

            // Missing keys read as "", so the comparisons below never meet a missing entry.
            var status = info.ContainsKey("STATUS") ? info["STATUS"] : "";
            var statusCode = info.ContainsKey("STATUS_CODE") ? info["STATUS_CODE"] : "";
            // A missing key and an empty value are treated alike, as "no number yet".
            var ksefNumber = info.ContainsKey("KSEF_NUMBER") ? info["KSEF_NUMBER"] : "";

            // PROCESSING means waiting whether or not a number is present.
            if (status == "PROCESSING")
            {
                return true;
            }

            // STATUS=ERROR z TIMEOUT lub HTTP 500 bez KSEF_NUMBER
            if (status == "ERROR" && (statusCode == "TIMEOUT" || statusCode == "500") && string.IsNullOrEmpty(ksefNumber))
            {
                return true;
            }

            // STATUS=OK bez KSEF_NUMBER
            if (status == "OK" && string.IsNullOrEmpty(ksefNumber))
            {
                return true;
            }

            // Any other combination, including a missing or unknown STATUS, counts as not waiting.
            return false;
        }

        /// <summary>
        /// Odczytuje ERROR_MESSAGE z pliku .error
        /// </summary>
        public string ReadErrorMessage(string filePath)
        {
            // A missing file gives "", the same as a file without the key.
            if (!File.Exists(filePath))
            {
                return "";
            }

            var lines = File.ReadAllLines(filePath, Win1250);

            foreach (var lineRaw in lines)
            {
                // The key prefix ignores case but is not trimmed, so leading spaces prevent a
                // match. The first matching line wins, and its value is trimmed.
                if (lineRaw.StartsWith("ERROR_MESSAGE=", StringComparison.OrdinalIgnoreCase))
                {
                    return lineRaw.Substring("ERROR_MESSAGE=".Length).Trim();
                }
            }

            return "";
        }

        /// <summary>
        /// Sanityzuje nazwę pliku, zastępując podejrzane znaki podkreślnikami
        /// </summary>
        public static string SanitizeFilename(string fileName)
        {
            // Null or empty input gets the fixed name "unnamed".
            if (string.IsNullOrEmpty(fileName))
            {
                return "unnamed";
            }

            var sb = new StringBuilder(fileName.Length);

            for (int i = 0; i < fileName.Length; i++)
            {
                char c = fileName[i];
                // Only ASCII letters, digits, '-' and '_' pass unchanged. Every other character
                // becomes one '_', including Polish letters, so "Fa ktura/1.xml" becomes
                // "Fa_ktura_1.xml".
                if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-' || c == '_')
                {
                    sb.Append(c);
                }
                else if (c == '.')
                {
                    // A dot is dropped when the last kept character is already a dot: "a..b"
                    // becomes "a.b", while "a._.b" keeps both dots.
                    if (sb.Length == 0 || sb[sb.Length - 1] != '.')
                    {
                        sb.Append(c);
                    }
                }
                else
                {
                    sb.Append('_');
                }
            }

            // Leading and trailing dots are stripped, so "..." becomes "." and then "", which
            // falls back to "unnamed".
            var cleaned = sb.ToString().Trim('.', ' ');
            if (!string.IsNullOrEmpty(cleaned))
            {
                return cleaned;
            }

            return "unnamed";
        }

        /// <summary>
        /// Wyciąga numer faktury z bloku P_2 w XML
        /// </summary>
        public static string ExtractInvoiceNumber(string xmlContent)
        {
            if (string.IsNullOrEmpty(xmlContent))
            {
                return "";
            }

            // Finds the first P_2 element with no prefix or the "fa:" prefix, ignoring case. '.'
            // does not cross line breaks, so a value spread over lines is not found, and entities
            // such as "&amp;" are returned unescaped.
            var match = System.Text.RegularExpressions.Regex.Match(
                xmlContent,
                "<(?:fa:)?P_2>(.*?)</(?:fa:)?P_2>",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            if (!match.Success)
            {
                return "";
            }

            return match.Groups[1].Value.Trim();
        }

        /// <summary>
        /// Wyciąga numer faktury z pliku XML
        /// </summary>
        public string ExtractInvoiceNumberFromFile(string xmlPath)
        {
            if (!File.Exists(xmlPath))
            {
                return "";
            }

            try
            {
                // The file is read as UTF-8 whatever encoding its XML declaration names.
                var content = File.ReadAllText(xmlPath, Encoding.UTF8);
                return ExtractInvoiceNumber(content);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Sprawdza status faktury na podstawie plików w katalogu
        /// </summary>
        public string CheckInvoiceStatus(string xmlFilePath)
        {
            // The extension is stripped, so "C:\out\FV1.xml" becomes "C:\out\FV1". The .info test
            // runs first, so it wins when both files exist, and its content is not checked.
            var basePath = Path.ChangeExtension(xmlFilePath, null);

            if (File.Exists(basePath + ".info"))
            {
                return "SENT";
            }

            if (File.Exists(basePath + ".error"))
            {
                return "ERROR";
            }

            return "PENDING";
        }
    }
}
