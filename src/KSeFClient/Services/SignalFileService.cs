/*
 * Exchanges plain-text signal files with another program through the shared folder
 * AppConstants.SignalFolder. Request files are parsed as a command on the first line followed by
 * KEY=VALUE lines. Results, progress, done, error and busy-lock files are written back into the
 * same folder. Every file uses Windows-1250 except the progress file, which is UTF-8 without a
 * BOM. I/O errors are swallowed almost everywhere, so callers get defaults or silent no-ops
 * instead of exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using KSeFClient.Constants;

namespace KSeFClient.Services
{
    public class SignalFileService
    {
        private const string SignalDir = AppConstants.SignalFolder;
        private static readonly Encoding Win1250 = Encoding.GetEncoding(1250);

        public Dictionary<string, string> ParseSignalFile(string filePath)
        {
            // All five keys are always present, starting empty, so callers can index without
            // checking. The comparer also lets them look keys up in any case.
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "Command", "" },
                { "NIP", "" },
                { "Scope", "" },
                { "DateFrom", "" },
                { "DateTo", "" }
            };

            // A missing file, or a read error caught below, yields this default or partly filled
            // dictionary rather than an error.
            if (!File.Exists(filePath)) return result;

            try
            {
                string[] lines = File.ReadAllLines(filePath, Win1250);

                if (lines.Length > 0)
                    result["Command"] = lines[0].Trim();

                for (int i = 1; i < lines.Length; i++)
                {
                    string line = lines[i].Trim();
                    int pos = line.IndexOf('=');
                    // pos > 0 skips lines without '=' and lines that start with '='. Splitting at
                    // the first '=' keeps later '=' characters in the value. Unrecognized keys are
                    // ignored, and a repeated key keeps its last value.
                    if (pos > 0)
                    {
                        string key = line.Substring(0, pos).Trim().ToUpperInvariant();
                        string val = line.Substring(pos + 1).Trim();

                        if (key == "NIP") result["NIP"] = NipValidator.NormalizeNIP(val);
                        else if (key == "SCOPE") result["Scope"] = val.ToUpperInvariant();
                        else if (key == "DATE_FROM") result["DateFrom"] = val;
                        else if (key == "DATE_TO") result["DateTo"] = val;
                    }
                }
            }
            catch { }

            return result;
        }

        public QrOfflineRequest ParseQrOfflineSignal(string filePath)
        {
            var result = new QrOfflineRequest();
            if (!File.Exists(filePath)) return result;

            try
            {
                string[] lines = File.ReadAllLines(filePath, Win1250);
                if (lines.Length > 0)
                    result.Command = lines[0].Trim().ToUpperInvariant();

                for (int i = 1; i < lines.Length; i++)
                {
                    string line = lines[i].Trim();
                    int pos = line.IndexOf('=');
                    if (pos <= 0) continue;

                    string key = line.Substring(0, pos).Trim().ToUpperInvariant();
                    string val = line.Substring(pos + 1).Trim();

                    if (key == "NIP")
                        result.NIP = NipValidator.NormalizeNIP(val);
                    else if (key.StartsWith("DOC_") && val.Length > 0)
                        result.Docs.Add(val);
                }
            }
            catch { }

            return result;
        }

        public void WriteQrOfflineResult(string status, string certSerial, string certValidTo,
            string certError, IList<QrOfflineDocResult> docs)
        {
            try
            {
                Directory.CreateDirectory(SignalDir);
                var sb = new StringBuilder();
                // A null status is written as ERROR. Lines end with an explicit CRLF whatever the
                // platform newline is.
                sb.Append("STATUS=").Append(status ?? "ERROR").Append("\r\n");
                if (!string.IsNullOrEmpty(certSerial)) sb.Append("CERT_SERIAL=").Append(certSerial).Append("\r\n");
                if (!string.IsNullOrEmpty(certValidTo)) sb.Append("CERT_VALID_TO=").Append(certValidTo).Append("\r\n");
                if (!string.IsNullOrEmpty(certError)) sb.Append("CERT_ERROR=").Append(certError).Append("\r\n");
                if (docs != null)
                {
                    for (int i = 0; i < docs.Count; i++)
                    {
                        // Output numbering is 1-based and follows list order. Two documents give
                        // DOC_1, HASH_1, URL1_1, URL2_1, then the same keys ending in _2. ERROR_n
                        // appears only for a document with an error.
                        int n = i + 1;
                        sb.Append("DOC_").Append(n).Append('=').Append(docs[i].Doc ?? "").Append("\r\n");
                        sb.Append("HASH_").Append(n).Append('=').Append(docs[i].Hash ?? "").Append("\r\n");
                        sb.Append("URL1_").Append(n).Append('=').Append(docs[i].Url1 ?? "").Append("\r\n");
                        sb.Append("URL2_").Append(n).Append('=').Append(docs[i].Url2 ?? "").Append("\r\n");
                        if (!string.IsNullOrEmpty(docs[i].Error))
                            sb.Append("ERROR_").Append(n).Append('=').Append(docs[i].Error).Append("\r\n");
                    }
                }
                // The whole result file is overwritten on each call, and a failed write is
                // silently ignored.
                File.WriteAllText(Path.Combine(SignalDir, AppConstants.SignalFileQrOfflineResult), sb.ToString(), Win1250);
            }
            catch { }
        }

        public bool SignalFileExists(string signalName) =>
            File.Exists(Path.Combine(SignalDir, signalName));

        /// <summary>
        /// Signal names are plain file names combined with the signal folder. Deletion errors are
        /// swallowed, so the file may remain afterwards.
        /// </summary>
        public void DeleteSignalFile(string signalName)
        {
            string path = Path.Combine(SignalDir, signalName);
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }

        public string GetSignalFilePath(string signalName) =>
            Path.Combine(SignalDir, signalName);

        public void WriteDoneSignal(string message = "")
        {
            try
            {
                Directory.CreateDirectory(SignalDir);
                // The message argument does not reach the file; the content is always "OK".
                File.WriteAllText(Path.Combine(SignalDir, AppConstants.SignalFileDone), "OK" + Environment.NewLine, Win1250);
            }
            catch { }
        }

        /// <summary>
        /// Unlike the other writers, this reports failure by returning false, so the caller can
        /// tell whether the counts were written.
        /// </summary>
        public bool WriteNoweFakturySignal(int zakupowe, int sprzedazowe)
        {
            try
            {
                Directory.CreateDirectory(SignalDir);
                File.WriteAllText(Path.Combine(SignalDir, AppConstants.SignalFileNoweFaktury),
                    "ZAKUPY=" + zakupowe + Environment.NewLine +
                    "SPRZEDAZ=" + sprzedazowe + Environment.NewLine, Win1250);
                return true;
            }
            catch { return false; }
        }

        public void WriteErrorSignal(string errorCode)
        {
            try
            {
                Directory.CreateDirectory(SignalDir);
                File.WriteAllText(Path.Combine(SignalDir, AppConstants.SignalFileError), errorCode + Environment.NewLine, Win1250);
            }
            catch { }
        }

        static string BezPolskichLiter(string s)
        {
            // The two strings map by position, so they must stay the same length and in the same
            // order. Characters not in from pass through unchanged.
            const string from = "ąćęłńóśźżĄĆĘŁŃÓŚŹŻ";
            const string to = "acelnoszzACELNOSZZ";
            var sb = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                int i = from.IndexOf(c);
                sb.Append(i >= 0 ? to[i] : c);
            }
            return sb.ToString();
        }

        public void UpdateProgress(string message)
        {
            try
            {
                Directory.CreateDirectory(SignalDir);
                // This is the one file written as UTF-8 without a BOM, so a reader expecting
                // Windows-1250 would garble the Polish letters.
                File.WriteAllText(
                    Path.Combine(SignalDir, AppConstants.SignalFileProgress),
                    message + Environment.NewLine,
                    new UTF8Encoding(false));
            }
            catch { }
        }

        /// <summary>
        /// Marks the folder busy by writing the local time of creation. RemoveBusyLock clears the
        /// mark by deleting the same file name.
        /// </summary>
        public void CreateBusyLock()
        {
            try
            {
                Directory.CreateDirectory(SignalDir);
                File.WriteAllText(Path.Combine(SignalDir, AppConstants.SignalFileBusy),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), Win1250);
            }
            catch { }
        }

        public void RemoveBusyLock() => DeleteSignalFile(AppConstants.SignalFileBusy);
    }
}
