/*
 * Reads and writes the client's settings in one INI file, with a main section for the current
 * context and sections named "KSeF_<nip>" for each taxpayer profile. The load methods return
 * case-insensitive string dictionaries with defaults filled in. They pick the active "Token" from
 * Token_TEST, Token_DEMO or Token_PROD by Environment, moving an older single "Token" value into
 * the matching key as they read. The save methods require a normalized 10-character NIP before
 * writing; SaveConfigForNIP writes the per-NIP section first and then mirrors it into the main
 * section. The class also works out per-NIP folder trees, repairs folder paths stored in the wrong
 * section, and keeps certificate auth settings with per-NIP-then-main fallback. The load, save,
 * repair and folder-creation methods catch exceptions and log them through the injected Logger
 * rather than throw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using KSeFClient.Infrastructure;
using KSeFClient.Models;
using KSeFClient.Constants;

namespace KSeFClient.Services
{
    /// <summary>
    /// Every read and write goes through ReadIni and WriteIni against AppConstants.ConfigFile, so
    /// all sections share one file. The class caches nothing, so each call sees the file as it is
    /// at that moment.
    /// </summary>
    public class ConfigService
    {
        /// <summary>
        /// Receives errors from the catch blocks; RepairConfigFolders logs to its own logger
        /// argument instead.
        /// </summary>
        private readonly Logger _logger;

        public ConfigService(Logger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// A normalized value that is empty or "0" selects the main section, and any other value
        /// becomes "KSeF_" plus the normalized text, e.g. "1234567890" gives "KSeF_1234567890". No
        /// length check is made here, so callers that must reject malformed NIPs check the length
        /// themselves.
        /// </summary>
        public string GetConfigSectionForNIP(string nip)
        {
            string normalized = NipValidator.NormalizeNIP(nip);
            if (string.IsNullOrEmpty(normalized) || normalized == "0")
                return AppConstants.ConfigSection;
            return "KSeF_" + normalized;
        }

        /// <summary>
        /// Reads the main section only, never a per-NIP section, into a dictionary keyed
        /// case-insensitively, so "token" and "Token" find the same entry. Besides the stored keys
        /// it adds a derived "Token" entry. It returns null when anything throws, so callers must
        /// check for null.
        /// </summary>
        public Dictionary<string, string> LoadConfig()
        {
            try
            {
                // Creating the base folder makes even a load touch the disk, and the legacy-token
                // step below may also write to the file.
                EnsureBaseFolder();
                var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                result["NIP"] = ReadIni(AppConstants.ConfigSection, "NIP", "");
                result["Environment"] = ReadIni(AppConstants.ConfigSection, "Environment", "TEST");
                result["SyncDays"] = ReadIni(AppConstants.ConfigSection, "SyncDays", "30");
                result["DownloadUpo"] = ReadIni(AppConstants.ConfigSection, "DownloadUpo", "0");
                result["SyncFolder"] = ReadIni(AppConstants.ConfigSection, "SyncFolder", AppConstants.DefaultInFolder);
                result["BatchFolder"] = ReadIni(AppConstants.ConfigSection, "BatchFolder", AppConstants.DefaultOutFolder);
                result["UpoFolder"] = ReadIni(AppConstants.ConfigSection, "UpoFolder", AppConstants.DefaultUpoFolder);
                result["Token_TEST"] = ReadIni(AppConstants.ConfigSection, "Token_TEST", "");
                result["Token_DEMO"] = ReadIni(AppConstants.ConfigSection, "Token_DEMO", "");
                result["Token_PROD"] = ReadIni(AppConstants.ConfigSection, "Token_PROD", "");

                // Legacy Token (jednotokenowy) -> przypisz do aktualnego srodowiska jesli nowe klucze puste
                string legacyToken = ReadIni(AppConstants.ConfigSection, "Token", "");
                // Example: Environment "demo" with a legacy Token "abc" and an empty Token_DEMO
                // gives envKey "Token_DEMO", which receives "abc" both in the result and in the
                // file. A non-empty Token_DEMO is kept, and the legacy value is ignored.
                if (!string.IsNullOrEmpty(legacyToken))
                {
                    string apiEnv = result["Environment"].ToUpperInvariant();
                    string envKey = "Token_" + apiEnv;
                    // Guards the result[envKey] lookup below: an Environment outside the three
                    // known names would otherwise produce a key missing from the dictionary, and
                    // the indexer would throw KeyNotFoundException.
                    if (!envKey.EndsWith("TEST") && !envKey.EndsWith("DEMO") && !envKey.EndsWith("PROD")) envKey = "Token_TEST";
                    if (string.IsNullOrEmpty(result[envKey]))
                    {
                        result[envKey] = legacyToken;
                        // The legacy key itself stays in place, so every later load repeats this
                        // check but writes only while the target key is still empty.
                        WriteIni(AppConstants.ConfigSection, envKey, legacyToken);
                    }
                }

                // Token aktywny = token dla srodowiska API
                switch (result["Environment"].ToUpperInvariant())
                {
                    // ToUpperInvariant lets "prod" and "PROD" match; any other Environment value
                    // falls back to the TEST token, the same mapping GetTokenKeyForEnv uses.
                    case "TEST":  result["Token"] = result["Token_TEST"]; break;
                    case "DEMO":  result["Token"] = result["Token_DEMO"]; break;
                    case "PROD":  result["Token"] = result["Token_PROD"]; break;
                    default:      result["Token"] = result["Token_TEST"]; break;
                }

                result["DownloadEnvironment"] = ReadIni(AppConstants.ConfigSection, "DownloadEnvironment", "");
                result["DownloadToken"] = ReadIni(AppConstants.ConfigSection, "DownloadToken", "");
                result["AutoSyncEnabled"] = ReadIni(AppConstants.ConfigSection, "AutoSyncEnabled", "0");
                result["AutoSyncIntervalMinutes"] = ReadIni(AppConstants.ConfigSection, "AutoSyncIntervalMinutes", "15");
                // Numeric and flag values stay strings here; parsing them is left to the caller.
                return result;
            }
            catch (Exception ex)
            {
                _logger.Error("KSeF_LoadConfig: " + ex.Message);
                // Failure is signalled by null rather than an empty dictionary, and the reason
                // appears only in the log.
                return null;
            }
        }

        /// <summary>
        /// Writes the main section directly, without any per-NIP section. The token goes only under
        /// the key chosen by GetTokenKeyForEnv, so tokens saved for the other environments stay
        /// intact. Environment itself is stored exactly as passed.
        /// </summary>
        public void SaveConfig(
            string nip,
            string token,
            string environment,
            string syncDays,
            string downloadUpo,
            string syncFolder,
            string batchFolder,
            string upoFolder,
            string downloadEnvironment = "",
            string downloadToken = "",
            string autoSyncEnabled = "0",
            string autoSyncIntervalMinutes = "15")
        {
            try
            {
                string normalizedNip = NipValidator.NormalizeNIP(nip);
                // Rejects any NIP whose normalized form is not exactly 10 characters before the
                // first write, so a bad NIP leaves the section unchanged. Both the raw and the
                // normalized values go to the log.
                if (normalizedNip.Length != 10)
                {
                    // Chroniz przed zapisem bledniego NIP do [KSeF]
                    _logger.Error("SaveConfig: ODMOWA zapisu - NIP [" + nip + "] -> [" + normalizedNip + "] (" + normalizedNip.Length + " cyfr)");
                    return;
                }

                EnsureBaseFolder();
                // An unrecognized environment still maps to Token_TEST, so the token is stored
                // somewhere rather than dropped.
                string tokenKey = GetTokenKeyForEnv(environment);

                // Each key is written in its own call, so a failure part way stops the remaining
                // writes; the catch below only logs it.
                WriteIni(AppConstants.ConfigSection, "NIP", normalizedNip);
                WriteIni(AppConstants.ConfigSection, tokenKey, token);
                WriteIni(AppConstants.ConfigSection, "Environment", environment);
                WriteIni(AppConstants.ConfigSection, "SyncDays", syncDays);
                WriteIni(AppConstants.ConfigSection, "DownloadUpo", downloadUpo);
                WriteIni(AppConstants.ConfigSection, "SyncFolder", syncFolder);
                WriteIni(AppConstants.ConfigSection, "BatchFolder", batchFolder);
                WriteIni(AppConstants.ConfigSection, "UpoFolder", upoFolder);
                WriteIni(AppConstants.ConfigSection, "DownloadEnvironment", downloadEnvironment);
                WriteIni(AppConstants.ConfigSection, "DownloadToken", downloadToken);
                WriteIni(AppConstants.ConfigSection, "AutoSyncEnabled", autoSyncEnabled);
                WriteIni(AppConstants.ConfigSection, "AutoSyncIntervalMinutes", autoSyncIntervalMinutes);
            }
            catch (Exception ex)
            {
                _logger.Error("KSeF_SaveConfig: " + ex.Message);
            }
        }

        /// <summary>
        /// Finds the section holding this NIP's profile and reads it. The order is: the plain
        /// per-NIP section, then the dashed legacy section, then the main section if it already
        /// stores the same NIP. The chosen section name is returned under "Section". If none
        /// matches, a blank profile is returned without touching the file. Returns null on any
        /// exception.
        /// </summary>
        public Dictionary<string, string> LoadConfigForNIP(string nip)
        {
            try
            {
                var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                string section = GetConfigSectionForNIP(nip);
                // A stored NIP value is the only test for whether a section holds a profile; other
                // keys are not consulted.
                string storedNip = ReadIni(section, "NIP", "");

                // Fallback: sprawdź czy istnieje stara sekcja z myślnikami (KSeF_XXX-XXX-XX-XX)
                if (string.IsNullOrEmpty(storedNip))
                {
                    string normalized = NipValidator.NormalizeNIP(nip);
                    if (normalized.Length == 10)
                    {
                        // Builds the dashed form from the normalized value, e.g. "1234567890"
                        // gives "KSeF_123-456-78-90". The length check above keeps the Substring
                        // calls in range.
                        string legacySection = "KSeF_" + normalized.Substring(0, 3) + "-" +
                                               normalized.Substring(3, 3) + "-" +
                                               normalized.Substring(6, 2) + "-" +
                                               normalized.Substring(8, 2);
                        storedNip = ReadIni(legacySection, "NIP", "");
                        if (!string.IsNullOrEmpty(storedNip))
                        {
                            // This call still reads from the legacy section; the migration copies
                            // the data into the plain section so that later calls find it on the
                            // first lookup.
                            section = legacySection; // Użyj starej sekcji do odczytu
                            MigrateLegacyConfigSection(legacySection, GetConfigSectionForNIP(nip));
                        }
                    }
                }

                // Zweryfikuj NIP i dane kontekstowe. Nie kopiuj loginu/sciezek
                // z innego NIP-u: to spycha kontekst az do init, sync i batch.
                if (string.IsNullOrEmpty(storedNip))
                {
                    // Reached when neither per-NIP form exists. An empty or "0" NIP skips this
                    // block and keeps section as the main section, where GetConfigSectionForNIP
                    // already mapped it.
                    string normalized = NipValidator.NormalizeNIP(nip);
                    if (!string.IsNullOrEmpty(normalized) && normalized != "0")
                    {
                        string bareNip = NipValidator.NormalizeNIP(ReadIni(AppConstants.ConfigSection, "NIP", ""));
                        // The main section is reused only when it already belongs to this NIP,
                        // with both sides normalized before the comparison.
                        if (bareNip == normalized)
                            section = AppConstants.ConfigSection;
                        else
                        {
                            // Blank profile: NIP keeps the raw input, the folders are empty
                            // strings rather than the defaults, DownloadUpo is "1", and Section
                            // names a per-NIP section that does not exist yet. Nothing is written,
                            // so the profile appears in the file only after SaveConfigForNIP.
                            result["NIP"] = nip;
                            result["Token"] = "";
                            result["Token_TEST"] = "";
                            result["Token_DEMO"] = "";
                            result["Token_PROD"] = "";
                            result["Environment"] = "TEST";
                            result["SyncDays"] = "30";
                            result["DownloadUpo"] = "1";
                            result["SyncFolder"] = "";
                            result["BatchFolder"] = "";
                            result["UpoFolder"] = "";
                            result["DownloadEnvironment"] = "";
                            result["DownloadToken"] = "";
                            result["AutoSyncEnabled"] = "0";
                            result["AutoSyncIntervalMinutes"] = "15";
                            result["Section"] = section;
                            return result;
                        }
                    }
                }

                // The defaults differ from LoadConfig: DownloadUpo falls back to "1" here instead
                // of "0".
                result["NIP"] = NipValidator.NormalizeNIP(ReadIni(section, "NIP", ""));
                result["Environment"] = ReadIni(section, "Environment", "TEST");
                result["SyncDays"] = ReadIni(section, "SyncDays", "30");
                result["DownloadUpo"] = ReadIni(section, "DownloadUpo", "1");
                result["SyncFolder"] = ReadIni(section, "SyncFolder", AppConstants.DefaultInFolder);
                result["BatchFolder"] = ReadIni(section, "BatchFolder", AppConstants.DefaultOutFolder);
                result["UpoFolder"] = ReadIni(section, "UpoFolder", AppConstants.DefaultUpoFolder);
                result["DownloadEnvironment"] = ReadIni(section, "DownloadEnvironment", "");
                result["DownloadToken"] = ReadIni(section, "DownloadToken", "");
                result["AutoSyncEnabled"] = ReadIni(section, "AutoSyncEnabled", "0");
                result["AutoSyncIntervalMinutes"] = ReadIni(section, "AutoSyncIntervalMinutes", "15");
                // Section tells the caller which section was actually read, which may be the
                // dashed legacy one or the main section rather than KSeF_<nip>.
                result["Section"] = section;

                // Per-environment tokens
                result["Token_TEST"] = ReadIni(section, "Token_TEST", "");
                result["Token_DEMO"] = ReadIni(section, "Token_DEMO", "");
                result["Token_PROD"] = ReadIni(section, "Token_PROD", "");

                // Legacy Token (jednotokenowy) -> przypisz do aktualnego srodowiska
                string legacyToken = ReadIni(section, "Token", "");
                if (!string.IsNullOrEmpty(legacyToken))
                {
                    string apiEnv = result["Environment"].ToUpperInvariant();
                    string envKey = "Token_" + apiEnv;
                    // The ContainsKey check covers an Environment outside TEST, DEMO and PROD: its
                    // key was never added to the result, so it counts as empty.
                    if (string.IsNullOrEmpty(result.ContainsKey(envKey) ? result[envKey] : ""))
                    {
                        result[envKey] = legacyToken;
                        // The value is written back to the section actually read, so when that is
                        // the legacy section, this step does not update the plain section.
                        WriteIni(section, envKey, legacyToken);
                    }
                }

                // Token aktywny = token dla srodowiska API
                switch (result["Environment"].ToUpperInvariant())
                {
                    // Same resolution as LoadConfig: an unknown environment uses the TEST token.
                    case "TEST":  result["Token"] = result["Token_TEST"]; break;
                    case "DEMO":  result["Token"] = result["Token_DEMO"]; break;
                    case "PROD":  result["Token"] = result["Token_PROD"]; break;
                    default:      result["Token"] = result["Token_TEST"]; break;
                }

                return result;
            }
            catch (Exception ex)
            {
                _logger.Error("KSeF_LoadConfigForNIP: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Saves a profile to KSeF_&lt;nip&gt; and then mirrors it into the main section, which
        /// makes this NIP the current context. Unlike SaveConfig, the auto-sync parameters default
        /// to empty here, and an empty value means keep what is stored, so callers that omit them
        /// do not reset those settings.
        /// </summary>
        public void SaveConfigForNIP(
            string nip,
            string token,
            string environment,
            string syncDays,
            string downloadUpo,
            string syncFolder,
            string batchFolder,
            string upoFolder,
            string downloadEnvironment = "",
            string downloadToken = "",
            string autoSyncEnabled = "",
            string autoSyncIntervalMinutes = "")
        {
            try
            {
                string normalizedNip = NipValidator.NormalizeNIP(nip);
                // Same 10-character guard as SaveConfig; it also ensures that
                // GetConfigSectionForNIP below returns a per-NIP section and never the main one.
                if (normalizedNip.Length != 10)
                {
                    // Chroniz przed zapisem bledniego NIP do [KSeF_*]
                    _logger.Error("SaveConfigForNIP: ODMOWA zapisu - NIP [" + nip + "] -> [" + normalizedNip + "] (" + normalizedNip.Length + " cyfr)");
                    return;
                }

                string section = GetConfigSectionForNIP(normalizedNip);
                EnsureBaseFolder();
                string tokenKey = GetTokenKeyForEnv(environment);

                // Zapisz do sekcji per-NIP
                WriteIni(section, "NIP", normalizedNip);
                // Only the token for the given environment is written; the other environments'
                // tokens in the section are untouched.
                WriteIni(section, tokenKey, token);
                WriteIni(section, "Environment", environment);
                WriteIni(section, "SyncDays", syncDays);
                WriteIni(section, "DownloadUpo", downloadUpo);
                WriteIni(section, "SyncFolder", syncFolder);
                WriteIni(section, "BatchFolder", batchFolder);
                WriteIni(section, "UpoFolder", upoFolder);
                // In the per-NIP section the download settings are written even when empty, which
                // clears earlier values; the main-section copy below skips empty ones.
                WriteIni(section, "DownloadEnvironment", downloadEnvironment);
                WriteIni(section, "DownloadToken", downloadToken);
                // Empty auto-sync values are skipped, so an omitted parameter keeps the stored
                // setting.
                if (!string.IsNullOrEmpty(autoSyncEnabled)) WriteIni(section, "AutoSyncEnabled", autoSyncEnabled);
                if (!string.IsNullOrEmpty(autoSyncIntervalMinutes)) WriteIni(section, "AutoSyncIntervalMinutes", autoSyncIntervalMinutes);

                // Zapisz NIP i ustawienia rowniez do [KSeF] jako aktualny kontekst
                WriteIni(AppConstants.ConfigSection, "NIP", normalizedNip);
                // The mirror overwrites whatever NIP was current before, so LoadConfig and the
                // auth fallbacks will now see this profile.
                WriteIni(AppConstants.ConfigSection, tokenKey, token);
                WriteIni(AppConstants.ConfigSection, "Environment", environment);
                WriteIni(AppConstants.ConfigSection, "SyncDays", syncDays);
                WriteIni(AppConstants.ConfigSection, "DownloadUpo", downloadUpo);
                WriteIni(AppConstants.ConfigSection, "SyncFolder", syncFolder);
                WriteIni(AppConstants.ConfigSection, "BatchFolder", batchFolder);
                WriteIni(AppConstants.ConfigSection, "UpoFolder", upoFolder);
                // Empty download values are not mirrored, so the main section keeps any download
                // settings left by an earlier profile.
                if (!string.IsNullOrEmpty(downloadEnvironment)) WriteIni(AppConstants.ConfigSection, "DownloadEnvironment", downloadEnvironment);
                if (!string.IsNullOrEmpty(downloadToken)) WriteIni(AppConstants.ConfigSection, "DownloadToken", downloadToken);
                if (!string.IsNullOrEmpty(autoSyncEnabled)) WriteIni(AppConstants.ConfigSection, "AutoSyncEnabled", autoSyncEnabled);
                if (!string.IsNullOrEmpty(autoSyncIntervalMinutes)) WriteIni(AppConstants.ConfigSection, "AutoSyncIntervalMinutes", autoSyncIntervalMinutes);
            }
            catch (Exception ex)
            {
                _logger.Error("KSeF_SaveConfigForNIP: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the NIP of the only profile on disk, or null when there are none, several, or
        /// the scan throws. A profile counts only when a subfolder of the base folder has a
        /// 10-digit name and the matching KSeF_&lt;name&gt; section stores a NIP. A folder alone or
        /// a section alone is not enough.
        /// </summary>
        public string FindSingleProfileNIP()
        {
            try
            {
                string root = AppConstants.BaseFolder;
                if (!Directory.Exists(root))
                    return null;
                string foundNip = null;
                int count = 0;
                foreach (string dir in Directory.GetDirectories(root))
                {
                    string dirName = Path.GetFileName(dir);
                    if (dirName.Length == 10 && IsAllDigits(dirName)
                        && !string.IsNullOrEmpty(ReadIni("KSeF_" + dirName, "NIP", "")))
                    {
                        foundNip = dirName;
                        count++;
                    }
                }
                // Example: two qualifying folders give count 2 and so null; exactly one gives that
                // folder's name.
                return count == 1 ? foundNip : null;
            }
            catch
            {
                // Failures are swallowed without logging, and the caller gets the same null as for
                // zero or many profiles.
                return null;
            }
        }

        /// <summary>
        /// Accepts only the ASCII characters '0' to '9', so other Unicode digits that char.IsDigit
        /// would accept are rejected. The final length test makes an empty string return false.
        /// </summary>
        private static bool IsAllDigits(string s)
        {
            foreach (char c in s)
                if (c < '0' || c > '9') return false;
            return s.Length > 0;
        }

        /// <summary>Zwraca zapisany token dla srodowiska. Najpierw szuka w sekcji NIP, potem globalnie.</summary>
        public string GetTokenForEnv(string envName, string nip = "")
        {
            // A NIP that normalizes to "0" still goes through GetConfigSectionForNIP, which maps
            // it to the main section, so the fallback below is skipped.
            string section = !string.IsNullOrEmpty(NipValidator.NormalizeNIP(nip))
                ? GetConfigSectionForNIP(nip) : AppConstants.ConfigSection;
            string tokenKey = GetTokenKeyForEnv(envName);
            // Example: GetTokenForEnv("prod", "1234567890") reads Token_PROD from KSeF_1234567890.
            // If that is empty, it reads Token_PROD from the main section instead.
            string token = ReadIni(section, tokenKey, "");
            // fallback: jeśli NIP-specific sekcja nie ma tokenu, spróbuj globalnie
            if (string.IsNullOrEmpty(token) && section != AppConstants.ConfigSection)
                token = ReadIni(AppConstants.ConfigSection, tokenKey, "");
            return token;
        }

        // === Per-NIP Folders ===

        public Dictionary<string, string> GetFoldersForNIP(string nip)
        {
            // Only computes paths and creates nothing; EnsureFoldersForNIP does the creating. For
            // "1234567890" the out folder is BaseFolder\1234567890\out, while an empty or "0" NIP
            // puts the tree directly under BaseFolder.
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string baseRoot = AppConstants.BaseFolder;
            string normalized = NipValidator.NormalizeNIP(nip);
            string baseFolder = string.IsNullOrEmpty(normalized) || normalized == "0"
                ? baseRoot
                : Path.Combine(baseRoot, normalized);

            result["BaseFolder"] = baseFolder;
            result["OutFolder"] = Path.Combine(baseFolder, "out");
            result["InFolder"] = Path.Combine(baseFolder, "in");
            result["UpoFolder"] = Path.Combine(baseFolder, "upo");
            result["BatchFolder"] = Path.Combine(baseFolder, "batch");
            // SignalFolder is the same shared path for every NIP, not a folder under baseFolder.
            result["SignalFolder"] = AppConstants.SignalFolder;
            result["ArchiveFolder"] = Path.Combine(baseFolder, "in", "archive");
            result["InfoFolder"] = Path.Combine(baseFolder, "out", "info");
            result["ErrorFolder"] = Path.Combine(baseFolder, "out", "error");
            result["OutArchiveFolder"] = Path.Combine(baseFolder, "out", "archive");
            result["OutSkippedFolder"] = Path.Combine(baseFolder, "out", "skipped");
            result["InSalesFolder"] = Path.Combine(baseFolder, "in_sprzedaz");
            result["InSalesArchiveFolder"] = Path.Combine(baseFolder, "in_sprzedaz", "archive");
            result["InSalesErrorFolder"] = Path.Combine(baseFolder, "in_sprzedaz", "error");
            result["InSalesSkippedFolder"] = Path.Combine(baseFolder, "in_sprzedaz", "skipped");
            return result;
        }

        public void EnsureFoldersForNIP(string nip)
        {
            try
            {
                // Directory.CreateDirectory also creates missing parents and does nothing for
                // folders that already exist, so repeat calls change nothing. If one call throws,
                // the error is logged and the folders after it in this list are not created.
                var folders = GetFoldersForNIP(nip);
                Directory.CreateDirectory(folders["BaseFolder"]);
                Directory.CreateDirectory(folders["OutFolder"]);
                Directory.CreateDirectory(folders["InFolder"]);
                Directory.CreateDirectory(folders["UpoFolder"]);
                Directory.CreateDirectory(folders["BatchFolder"]);
                Directory.CreateDirectory(folders["SignalFolder"]);
                Directory.CreateDirectory(folders["ArchiveFolder"]);
                Directory.CreateDirectory(folders["InfoFolder"]);
                Directory.CreateDirectory(folders["ErrorFolder"]);
                Directory.CreateDirectory(folders["OutArchiveFolder"]);
                Directory.CreateDirectory(folders["OutSkippedFolder"]);
                Directory.CreateDirectory(folders["InSalesFolder"]);
                Directory.CreateDirectory(folders["InSalesArchiveFolder"]);
                Directory.CreateDirectory(folders["InSalesErrorFolder"]);
                Directory.CreateDirectory(folders["InSalesSkippedFolder"]);
            }
            catch (Exception ex)
            {
                _logger.Error("EnsureFoldersForNIP: " + ex.Message);
            }
        }

        // === Download environment & security ===

        public string GetDownloadBaseUrl(string environment)
        {
            // The environment name is matched in any case and with surrounding spaces trimmed;
            // null is treated as empty.
            switch ((environment ?? "").Trim().ToUpperInvariant())
            {
                case "TEST": return AppConstants.EnvTest;
                case "DEMO": return AppConstants.EnvDemo;
                case "PROD": return AppConstants.EnvProd;
            }
            // Any other value, including empty, falls back to the BaseUrl of the configuration
            // currently held in AppState.
            return AppState.Instance.Config.BaseUrl;
        }

        public bool IsProdDownloadAllowed()
        {
            // DateTime.Today is the local date with no time part, and the comparison is inclusive,
            // so downloads are allowed from the start date itself onward.
            return DateTime.Today >= Constants.AppConstants.ProdDownloadStartDate;
        }

        /// <summary>
        /// Takes the current NIP from the main section and rewrites folder paths stored in the
        /// wrong section. Per-NIP paths in the main section are reset to the defaults, and base
        /// paths in KSeF_&lt;nip&gt; become BaseFolder\&lt;nip&gt;\in, out and upo. Only this one
        /// NIP's section is examined. It logs through the logger argument, with a single OK line
        /// when nothing changed.
        /// </summary>
        public void RepairConfigFolders(Logger logger)
        {
            try
            {
                string batchFolder = ReadIni(AppConstants.ConfigSection, "BatchFolder", "");
                string nip = NipValidator.NormalizeNIP(ReadIni(AppConstants.ConfigSection, "NIP", ""));
                // Without a current NIP there is no per-NIP section to compare against, so nothing
                // is repaired.
                if (string.IsNullOrEmpty(nip) || nip == "0") return;

                // Napraw [KSeF] - usuń per-NIP ścieżki przypisane do głównej sekcji
                bool anyRepaired = false;
                // The NIP is matched between backslashes so it only counts as a whole folder name,
                // e.g. C:\DALNEMEX\KSEF2027\1234567890\out matches 1234567890.
                if (batchFolder.IndexOf(@"\" + nip + @"\", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // BatchFolder w [KSeF] jest per-NIP - przywróć do domyślnych
                    WriteIni(AppConstants.ConfigSection, "SyncFolder", AppConstants.DefaultInFolder);
                    // All three folder keys are reset as a set, even though only BatchFolder was
                    // tested.
                    WriteIni(AppConstants.ConfigSection, "BatchFolder", AppConstants.DefaultOutFolder);
                    WriteIni(AppConstants.ConfigSection, "UpoFolder", AppConstants.DefaultUpoFolder);
                    logger.Log("RepairConfigFolders: Naprawiono [KSeF] - usunięto per-NIP ścieżki");
                    anyRepaired = true;
                }

                // Napraw [KSeF_<NIP>] - jeśli ma BatchFolder bazowy (bez NIP), zamień na per-NIP
                string section = GetConfigSectionForNIP(nip);
                // An empty BatchFolder is left alone; only a non-empty path lacking the \<nip>\
                // segment is rewritten.
                string ksefNipBatchFolder = ReadIni(section, "BatchFolder", "");
                if (!string.IsNullOrEmpty(ksefNipBatchFolder) &&
                    ksefNipBatchFolder.IndexOf(@"\" + nip + @"\", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    // BatchFolder bez NIP - zamień na per-NIP
                    WriteIni(section, "SyncFolder", AppConstants.BaseFolder + @"\" + nip + @"\in");
                    // The new paths contain \<nip>\ followed by a subfolder, e.g.
                    // BaseFolder\1234567890\out contains \1234567890\, so the next run sees them
                    // as correct and does not write them again.
                    WriteIni(section, "BatchFolder", AppConstants.BaseFolder + @"\" + nip + @"\out");
                    WriteIni(section, "UpoFolder", AppConstants.BaseFolder + @"\" + nip + @"\upo");
                    logger.Log("RepairConfigFolders: Naprawiono [" + section + "] - dodano per-NIP ścieżki (SyncFolder, BatchFolder, UpoFolder)");
                    anyRepaired = true;
                }

                // Napraw NIP w [KSeF_<NIP>] jeśli jest niepoprawny (np. z myślnikami)
                string storedNip = ReadIni(section, "NIP", "");
                string normalized = NipValidator.NormalizeNIP(storedNip);
                // The stored NIP is rewritten only when it exists, does not normalize to 10
                // characters, and the main-section NIP does.
                if (!string.IsNullOrEmpty(storedNip) && normalized.Length != 10 && nip.Length == 10)
                {
                    WriteIni(section, "NIP", nip);
                    logger.Log("RepairConfigFolders: Naprawiono NIP w [" + section + "]: [" + storedNip + "] -> [" + nip + "]");
                    anyRepaired = true;
                }

                // Napraw [KSeF_<NIP>] jeśli ma bazowe UpoFolder (bez \NIP\)
                string upoFolder = ReadIni(section, "UpoFolder", "");
                // This check on UpoFolder catches sections whose BatchFolder is already per-NIP
                // but whose UpoFolder is not. It writes the same three values as the branch above,
                // so running both branches gives the same result.
                if (!string.IsNullOrEmpty(upoFolder) && nip.Length == 10 &&
                    upoFolder.IndexOf(@"\" + nip + @"\", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    WriteIni(section, "SyncFolder", AppConstants.BaseFolder + @"\" + nip + @"\in");
                    WriteIni(section, "BatchFolder", AppConstants.BaseFolder + @"\" + nip + @"\out");
                    WriteIni(section, "UpoFolder", AppConstants.BaseFolder + @"\" + nip + @"\upo");
                    logger.Log("RepairConfigFolders: Naprawiono sciezki w [" + section + "] - UpoFolder byl: [" + upoFolder + "]");
                    anyRepaired = true;
                }

                if (!anyRepaired)
                {
                    logger.Log("RepairConfigFolders: Konfiguracja OK - brak napraw");
                }
            }
            catch (Exception ex)
            {
                logger.Error("RepairConfigFolders: " + ex.Message);
            }
        }

        public string ReadUpdateSetting(string key, string defaultValue)
        {
            // Reads any key from the main section, for settings kept outside the per-NIP profiles;
            // WriteUpdateSetting below writes to the same place.
            return IniFileHelper.ReadValue(AppConstants.ConfigSection, key, defaultValue, AppConstants.ConfigFile);
        }

        public void WriteUpdateSetting(string key, string value)
        {
            IniFileHelper.WriteValue(AppConstants.ConfigSection, key, value, AppConstants.ConfigFile);
        }

        // ---- private helpers ----

        private string ReadIni(string section, string key, string defaultValue)
        {
            // Both helpers target AppConstants.ConfigFile, so every section of the class lives in
            // that one file.
            return IniFileHelper.ReadValue(section, key, defaultValue, AppConstants.ConfigFile);
        }

        private void WriteIni(string section, string key, string value)
        {
            IniFileHelper.WriteValue(section, key, value, AppConstants.ConfigFile);
        }

        /// <summary>
        /// Builds a key for one environment, e.g. prefix "AuthCertThumbprint" with " prod " gives
        /// "AuthCertThumbprint_PROD". A null, empty or unknown name falls to the _TEST suffix.
        /// </summary>
        private string GetAuthKeyForEnv(string prefix, string envName)
        {
            switch ((envName ?? "").Trim().ToUpperInvariant())
            {
                case "DEMO": return prefix + "_DEMO";
                case "PROD": return prefix + "_PROD";
                default:     return prefix + "_TEST";
            }
        }

        // ==========================================================
        // Auth configuration persistence
        // ==========================================================

        public KSeFAuthSettings LoadAuthConfig(string nip, string environment)
        {
            // The object is created before the try, so after an exception the caller still gets
            // it, holding whatever fields were read so far, rather than null. Thumbprint and
            // serial keys carry the environment suffix, while AuthMethod, the PFX path and
            // password, and the subject type are shared across environments.
            var result = new KSeFAuthSettings();
            try
            {
                string section = GetConfigSectionForNIP(nip);
                string thumbKey = GetAuthKeyForEnv("AuthCertThumbprint", environment);
                string serialKey = GetAuthKeyForEnv("KsefCertSerial", environment);

                // Each field prefers a non-empty value from the NIP's section and reads the main
                // section only when that value is empty, so an empty per-NIP value cannot hide the
                // main one.
                result.AuthMethod = ReadIni(section, "AuthMethod", "");
                if (string.IsNullOrEmpty(result.AuthMethod))
                    result.AuthMethod = ReadIni(AppConstants.ConfigSection, "AuthMethod", KSeFAuthMethods.Token);

                result.CertThumbprint = ReadIni(section, thumbKey, "");
                if (string.IsNullOrEmpty(result.CertThumbprint))
                    result.CertThumbprint = ReadIni(AppConstants.ConfigSection, thumbKey, "");

                result.PfxPath = ReadIni(section, "AuthPfxPath", "");
                if (string.IsNullOrEmpty(result.PfxPath))
                    result.PfxPath = ReadIni(AppConstants.ConfigSection, "AuthPfxPath", "");

                result.PfxPasswordProtected = ReadIni(section, "AuthPfxPassword", "");
                if (string.IsNullOrEmpty(result.PfxPasswordProtected))
                    result.PfxPasswordProtected = ReadIni(AppConstants.ConfigSection, "AuthPfxPassword", "");

                // The subject identifier type falls back to "certificateSubject" when neither
                // section sets it.
                result.SubjectIdentifierType = ReadIni(section, "AuthSubjectIdType", "");
                if (string.IsNullOrEmpty(result.SubjectIdentifierType))
                    result.SubjectIdentifierType = ReadIni(AppConstants.ConfigSection, "AuthSubjectIdType", "certificateSubject");

                result.KsefCertSerial = ReadIni(section, serialKey, "");
                if (string.IsNullOrEmpty(result.KsefCertSerial))
                    result.KsefCertSerial = ReadIni(AppConstants.ConfigSection, serialKey, "");

                // Offline24 certificate
                string offThumbKey = GetAuthKeyForEnv("OfflineCertThumbprint", environment);
                string offSerialKey = GetAuthKeyForEnv("OfflineCertSerial", environment);
                result.OfflineCertThumbprint = ReadIni(section, offThumbKey, "");
                if (string.IsNullOrEmpty(result.OfflineCertThumbprint))
                    result.OfflineCertThumbprint = ReadIni(AppConstants.ConfigSection, offThumbKey, "");
                result.OfflineCertSerial = ReadIni(section, offSerialKey, "");
                if (string.IsNullOrEmpty(result.OfflineCertSerial))
                    result.OfflineCertSerial = ReadIni(AppConstants.ConfigSection, offSerialKey, "");

                // Ensures AuthMethod is not empty after a normal run, whatever the fallback read
                // returned.
                if (string.IsNullOrEmpty(result.AuthMethod))
                    result.AuthMethod = KSeFAuthMethods.Token;
            }
            catch (Exception ex)
            {
                // The error is only logged; the partly filled result is still returned below.
                _logger.Error("LoadAuthConfig: " + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Writes the auth settings to the NIP's section, and when that is not the main section,
        /// writes the same values there too. Saving for PROD changes only the _PROD thumbprint and
        /// serial keys, so the TEST and DEMO certificates stay in place. A null settings object
        /// writes nothing.
        /// </summary>
        public void SaveAuthConfig(string nip, string environment, KSeFAuthSettings settings)
        {
            try
            {
                if (settings == null)
                    return;

                EnsureBaseFolder();
                string section = GetConfigSectionForNIP(nip);
                string thumbKey = GetAuthKeyForEnv("AuthCertThumbprint", environment);
                string serialKey = GetAuthKeyForEnv("KsefCertSerial", environment);

                // Each value goes through WriteAuthValue, so a null field clears its stored key
                // and an overlong value is skipped while the remaining keys are still written.
                WriteAuthValue(section, "AuthMethod", settings.AuthMethod);
                WriteAuthValue(section, thumbKey, settings.CertThumbprint);
                WriteAuthValue(section, "AuthPfxPath", settings.PfxPath);
                WriteAuthValue(section, "AuthPfxPassword", settings.PfxPasswordProtected);
                WriteAuthValue(section, "AuthSubjectIdType", settings.SubjectIdentifierType);
                WriteAuthValue(section, serialKey, settings.KsefCertSerial);

                // Offline24 certificate
                string offThumbKey = GetAuthKeyForEnv("OfflineCertThumbprint", environment);
                string offSerialKey = GetAuthKeyForEnv("OfflineCertSerial", environment);
                WriteAuthValue(section, offThumbKey, settings.OfflineCertThumbprint);
                WriteAuthValue(section, offSerialKey, settings.OfflineCertSerial);

                // Dublowanie jako fallback dla frameworka i starych czesci
                if (section != AppConstants.ConfigSection)
                {
                    // Keeps the main section in step with the last NIP saved, which is what
                    // LoadAuthConfig falls back to for any NIP with an empty field.
                    WriteAuthValue(AppConstants.ConfigSection, "AuthMethod", settings.AuthMethod);
                    WriteAuthValue(AppConstants.ConfigSection, thumbKey, settings.CertThumbprint);
                    WriteAuthValue(AppConstants.ConfigSection, "AuthPfxPath", settings.PfxPath);
                    WriteAuthValue(AppConstants.ConfigSection, "AuthPfxPassword", settings.PfxPasswordProtected);
                    WriteAuthValue(AppConstants.ConfigSection, "AuthSubjectIdType", settings.SubjectIdentifierType);
                    WriteAuthValue(AppConstants.ConfigSection, serialKey, settings.KsefCertSerial);
                    WriteAuthValue(AppConstants.ConfigSection, offThumbKey, settings.OfflineCertThumbprint);
                    WriteAuthValue(AppConstants.ConfigSection, offSerialKey, settings.OfflineCertSerial);
                }
            }
            catch (Exception ex)
            {
                _logger.Error("SaveAuthConfig: " + ex.Message);
            }
        }

        private void WriteAuthValue(string section, string key, string value)
        {
            // Null becomes an empty string, so the key is written with an empty value rather than
            // skipped.
            value = value ?? "";
            // A value longer than 1000 characters is refused and logged, and the value stored
            // earlier under that key stays as it was.
            if (value.Length > 1000)
            {
                _logger.Error("SaveAuthConfig: ODMOWA zapisu " + key + " - wartosc " + value.Length + " znakow przekracza limit bufora INI (1000). Sekrety trzymamy w magazynie Windows.");
                return;
            }
            WriteIni(section, key, value);
        }

        private void EnsureBaseFolder()
        {
            // CreateDirectory returns without error when the folder already exists.
            Directory.CreateDirectory(AppConstants.BaseFolder);
        }

        /// <summary>Zwraca pelny klucz tokena dla srodowiska: Token_TEST, Token_DEMO lub Token_PROD</summary>
        private string GetTokenKeyForEnv(string envName)
        {
            // Same mapping as GetAuthKeyForEnv with the prefix "Token"; every unknown environment
            // shares Token_TEST.
            switch ((envName ?? "").Trim().ToUpperInvariant())
            {
                case "TEST": return "Token_TEST";
                case "DEMO": return "Token_DEMO";
                case "PROD": return "Token_PROD";
                default:     return "Token_TEST";
            }
        }

        /// <summary>
        /// Kopiuje dane ze starej sekcji KSeF_&lt;NIP&gt; (z myślnikami) do nowej sekcji KSeF_&lt;10cyfr&gt;.
        /// </summary>
        private void MigrateLegacyConfigSection(string oldSection, string newSection)
        {
            // Called from LoadConfigForNIP when the dashed section is found; a section is never
            // copied onto itself.
            if (oldSection == newSection)
                return;
            // Nie kopiuj jeśli nowa sekcja już ma dane
            if (!string.IsNullOrEmpty(ReadIni(newSection, "Token", "")))
                return;

            // Only these 13 keys are copied; auto-sync and authentication keys stay in the dashed
            // section.
            string[] keys = { "NIP", "Token", "Environment", "SyncDays", "DownloadUpo",
                              "SyncFolder", "BatchFolder", "UpoFolder",
                              "DownloadEnvironment", "DownloadToken",
                              "Token_TEST", "Token_DEMO", "Token_PROD" };
            foreach (var key in keys)
            {
                string val = ReadIni(oldSection, key, "");
                // Empty values are skipped, so blank keys in the old section never erase values in
                // the new one, while non-empty values overwrite them.
                if (!string.IsNullOrEmpty(val))
                {
                    // Normalizuj NIP przy kopiowaniu
                    if (key == "NIP")
                        val = NipValidator.NormalizeNIP(val);
                    // The old section is not removed, and nothing here marks it as migrated.
                    WriteIni(newSection, key, val);
                }
            }
        }
    }
}
