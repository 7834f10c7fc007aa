/*
 * Reads and writes single INI values by parsing the whole file as text on every call. Both public
 * entry points take one static lock, so reads and writes from this process never interleave.
 * ReadValue scans the lines, tracking the current section header, and returns the first matching
 * key. WriteValue loads the lines together with their detected encoding, replaces or inserts the
 * entry, and Save rewrites the whole file in that same encoding with CRLF line endings. Failures
 * are swallowed: a failed read returns the default and a failed write is lost.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace KSeFClient.Infrastructure
{
    /// <summary>
    /// Odczyt i zapis pliku INI w kodzie zarządzanym (bez kernel32), z zachowaniem
    /// GetPrivateProfileString/WritePrivateProfileString: section and key names match ignoring
    /// case, values are trimmed, the file is ANSI (code page 1250) unless it starts with a BOM.
    /// </summary>
    public static class IniFileHelper
    {
        private static readonly object _lock = new object();
        private static readonly Encoding Win1250 = Encoding.GetEncoding(1250);

        /// <summary>Never returns null: a missing file, section or key gives the default ("" for null).</summary>
        public static string ReadValue(string section, string key, string defaultValue, string iniPath)
        {
            string fallback = defaultValue ?? "";
            try
            {
                lock (_lock)
                {
                    if (!File.Exists(iniPath)) return fallback;
                    // The current section stays null until the first header, so keys written above
                    // any header are never found.
                    string current = null;
                    foreach (string raw in ReadLines(iniPath, out _))
                    {
                        string line = raw.Trim();
                        if (line.StartsWith("["))
                        {
                            int end = line.IndexOf(']');
                            // A line like "[KSeF" with no ']' sets current to null, which hides
                            // every line after it until the next valid header; "[]" gives the
                            // empty section name.
                            current = end > 0 ? line.Substring(1, end - 1).Trim() : null;
                            continue;
                        }
                        if (current == null || !current.Equals(section, StringComparison.OrdinalIgnoreCase)) continue;
                        if (line.StartsWith(";")) continue;
                        int eq = line.IndexOf('=');
                        // This skips lines without '=' and lines starting with '=', which would
                        // have an empty key.
                        if (eq <= 0) continue;
                        // The first match wins and later duplicates are ignored; for example
                        // "Licznik = 5 " returns "5".
                        if (line.Substring(0, eq).Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
                            return line.Substring(eq + 1).Trim();
                    }
                    return fallback;
                }
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// Replaces the key in place, or adds it at the end of its section (created at the end of
        /// the file). Like WritePrivateProfileString it never throws: a failed write is dropped.
        /// </summary>
        public static void WriteValue(string section, string key, string value, string iniPath)
        {
            try
            {
                lock (_lock) WriteLocked(section, key, value, iniPath);
            }
            catch { }
        }

        private static void WriteLocked(string section, string key, string value, string iniPath)
        {
            {
                Encoding encoding = Win1250;
                // A new file keeps Win1250, while an existing file keeps the encoding its BOM
                // shows, so a rewrite does not change it.
                var lines = File.Exists(iniPath) ? ReadLines(iniPath, out encoding) : new List<string>();
                string entry = key + "=" + (value ?? "");
                string current = null;
                // This ends as the header index or the last non-empty line of the section. For
                // example, with "[A]","x=1","","[B]" it ends at 1 and the new key is inserted at
                // 2, before the blank line.
                int lastLineOfSection = -1;
                for (int i = 0; i < lines.Count; i++)
                {
                    string line = lines[i].Trim();
                    if (line.StartsWith("["))
                    {
                        int end = line.IndexOf(']');
                        current = end > 0 ? line.Substring(1, end - 1).Trim() : null;
                        // If the section header appears twice, the later block becomes the target
                        // for a new key; a key in the earlier block is replaced first and the
                        // method returns.
                        if (current != null && current.Equals(section, StringComparison.OrdinalIgnoreCase))
                            lastLineOfSection = i;
                        continue;
                    }
                    if (current == null || !current.Equals(section, StringComparison.OrdinalIgnoreCase)) continue;
                    if (line.Length > 0) lastLineOfSection = i;
                    int eq = line.IndexOf('=');
                    if (eq > 0 && !line.StartsWith(";") &&
                        line.Substring(0, eq).Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
                    {
                        // Only the first matching line is replaced, and its original spacing
                        // around '=' and its indentation are lost.
                        lines[i] = entry;
                        Save(iniPath, lines, encoding);
                        return;
                    }
                }

                if (lastLineOfSection >= 0)
                {
                    lines.Insert(lastLineOfSection + 1, entry);
                }
                else
                {
                    lines.Add("[" + section + "]");
                    lines.Add(entry);
                }
                Save(iniPath, lines, encoding);
            }
        }

        private static List<string> ReadLines(string path, out Encoding encoding)
        {
            byte[] data = File.ReadAllBytes(path);
            encoding = Win1250;
            // Only the UTF-8 and UTF-16 LE BOMs are detected. Both encodings chosen here write
            // their BOM back through File.WriteAllText, so the BOM survives a save.
            if (data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF) encoding = new UTF8Encoding(true);
            else if (data.Length >= 2 && data[0] == 0xFF && data[1] == 0xFE) encoding = Encoding.Unicode;
            string text = encoding.GetString(data);
            // GetString keeps the BOM character, which would stop the first line from starting
            // with '['.
            if (text.Length > 0 && text[0] == '\uFEFF') text = text.Substring(1);
            // A file ending in CRLF yields a last empty element; Save trims such elements before
            // writing.
            return new List<string>(text.Replace("\r\n", "\n").Split('\n'));
        }

        private static void Save(string path, List<string> lines, Encoding encoding)
        {
            while (lines.Count > 0 && lines[lines.Count - 1].Length == 0) lines.RemoveAt(lines.Count - 1);
            // Trailing empty lines were just removed, so the file always ends with exactly one
            // CRLF.
            File.WriteAllText(path, string.Join("\r\n", lines) + "\r\n", encoding);
        }
    }
}
