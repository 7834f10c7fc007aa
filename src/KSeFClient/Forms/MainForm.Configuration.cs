/*
 * Holds the main window's configuration, background-sync, update and housekeeping logic. A UI
 * timer counts ticks until the interval that InitAutoSync takes from the combo is reached.
 * AutoSyncFromTimer then checks authentication, builds a date range from the sync-days combo and
 * downloads invoices through the sync service. It retries once after a token refresh or re-login,
 * then reports new invoices through a tray toast and a signal file. LoadConfiguration fills the
 * form from the global configuration and may overlay a per-NIP profile through LoadConfigForNIP;
 * SaveCurrentConfig writes the form back to either a per-NIP or the global section. Update checks
 * run on the thread pool and return to the UI thread with BeginInvoke before touching the form,
 * while the remaining helpers map the environment index to names and URLs, turn result text into
 * signal codes, and wrap file and registry writes so that failures are swallowed.
 */
using KSeFClient.Forms;
using KSeFClient.Infrastructure;
using KSeFClient.Models;
using KSeFClient.Services;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using KSeFClient.Constants;

namespace KSeFClient.Forms
{
    /// <summary>
    /// Główne okno aplikacji KSeF Client.
    /// </summary>
    public partial class MainForm : Form
    {
        /// <summary>
        /// Removes every line of processing_index.txt whose first pipe-separated field equals
        /// baseName, ignoring case. With baseName "FV_1", the lines "FV_1|x" and "fv_1 |y" are
        /// dropped while "FV_10|z" is kept. The file is read and written in Windows code page 1250,
        /// so the lines that are kept are written back in the same encoding.
        /// </summary>
        private void PruneProcessingIndexEntry(string infoFolder, string baseName)
        {
            // Any error is swallowed, so a missing, locked or unreadable index never stops the
            // caller.
            try
            {
                if (string.IsNullOrEmpty(baseName)) return;
                string indexPath = Path.Combine(infoFolder, "processing_index.txt");
                if (!File.Exists(indexPath)) return;
                string[] lines = File.ReadAllLines(indexPath, Encoding.GetEncoding(1250));
                List<string> kept = new List<string>();
                bool removed = false;
                foreach (string line in lines)
                {
                    // A null line counts as empty, and a line without a pipe uses the whole
                    // trimmed line as its key.
                    string[] parts = (line ?? "").Split('|');
                    string bn = parts.Length > 0 ? parts[0].Trim() : "";
                    if (string.Equals(bn, baseName, StringComparison.OrdinalIgnoreCase))
                    {
                        removed = true;
                        continue;
                    }
                    kept.Add(line);
                }
                // The file is rewritten only when at least one line matched, so an index with no
                // match is left untouched on disk.
                if (removed) File.WriteAllLines(indexPath, kept.ToArray(), Encoding.GetEncoding(1250));
            }
            catch { }
        }

        // -- AUTO SYNC TIMER -----------------------------------------------

        private void tmrAutoSync_Tick(object sender, EventArgs e)
        {
            try
            {
                // The counter grows by one per tick, and the sync runs only on the tick where it
                // reaches _autoSyncIntervalTicks. With 15, the 15th tick fires the sync and resets
                // the count to 0, so the next run comes 15 ticks later.
                _autoSyncTickCount++;
                if (_autoSyncTickCount < _autoSyncIntervalTicks) return;
                // The count is reset before the sync starts, so the next run is always a full
                // interval away, however this run ends.
                _autoSyncTickCount = 0;
                AutoSyncFromTimer();
            }
            catch (Exception ex)
            {
                // Any exception is only logged, so the timer keeps ticking and tries again at the
                // next interval.
                _logger.Log("BŁĄD tmrAutoSync: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs one background invoice sync. It does nothing while AppState marks a sync in
        /// progress or while the KSeF mode checkbox is off. Every failure ends in a log entry
        /// rather than an exception reaching the timer.
        /// </summary>
        private void AutoSyncFromTimer()
        {
            try
            {
                if (AppState.Instance.SyncInProgress) return;
                if (!chkKSeFMode.Checked) return;

                _logger.Log("AutoSync: Automatyczna synchronizacja w tle...");

                // The token is renewed up front only when it is no longer valid. If
                // EnsureTokenValid fails, the whole run is skipped until the next interval.
                if (!_authService.IsTokenValid())
                {
                    _logger.Log("AutoSync: Token nieaktualny - ponowne uwierzytelnianie...");
                    if (!_authService.EnsureTokenValid("AutoSync"))
                    {
                        _logger.Log("AutoSync: Nie można uwierzytelnić - pomijam");
                        return;
                    }
                }

                // The window defaults to 30 days when nothing is selected. int.TryParse sets
                // syncDays to 0 when the text is not a number, and the start date then equals
                // today.
                int syncDays = 30;
                string endDate, startDate;

                endDate = DateTime.Today.ToString("yyyy-MM-dd");
                // One fixed combo entry selects a fixed start date instead of a day count. Every
                // other entry is read as a number of days back from today, so "7" starts seven
                // days before today.
                if (cboSyncDays.SelectedItem?.ToString() == "Od 01.04.2026")
                {
                    startDate = "2026-04-01";
                }
                else
                {
                    if (cboSyncDays.SelectedItem != null)
                        int.TryParse(cboSyncDays.SelectedItem.ToString(), out syncDays);
                    startDate = DateTime.Today.AddDays(-syncDays).ToString("yyyy-MM-dd");
                }

                // A blank folder box falls back to the default input folder, so the sync always
                // has a target path.
                string syncFolder = txtSyncFolder.Text.Trim();
                if (string.IsNullOrEmpty(syncFolder))
                    syncFolder = AppConstants.DefaultInFolder;

                // A failure to create the folder is ignored here, and the sync is still attempted.
                try { Directory.CreateDirectory(syncFolder); } catch { }

                // Both bounds are full days marked as UTC with Z: from 00:00:00 on the start day
                // to 23:59:59 on the end day.
                bool syncOk = _syncService.SyncInvoices(
                    startDate + "T00:00:00Z",
                    endDate + "T23:59:59Z",
                    syncFolder);

                // A failed sync is retried once, and only when the token has also become invalid;
                // a failure while the token is still valid is not retried. The retry tries
                // RefreshToken first, falls back to AutoAuthenticate, and syncs again only if one
                // of them left a valid token.
                if (!syncOk && !_authService.IsTokenValid())
                {
                    _logger.Log("AutoSync: Token wygasl - proba refresh...");
                    var refreshResult = _authService.RefreshToken();
                    if (!refreshResult.Success)
                    {
                        _logger.Log("AutoSync: Refresh nieudany - proba ponownego logowania...");
                        AutoAuthenticate();
                    }
                    if (_authService.IsTokenValid())
                    {
                        syncOk = _syncService.SyncInvoices(
                            startDate + "T00:00:00Z",
                            endDate + "T23:59:59Z",
                            syncFolder);
                    }
                }

                // Partial errors are only logged. What follows depends on syncOk and the download
                // counts.
                if (_syncService.LastSyncErrors > 0)
                    _logger.Log("AutoSync: Synchronizacja czesciowa - bledy " + _syncService.LastSyncErrors);

                // Toast zbiorczy - raz za całą synchronizację: jeden komunikat z numerami
                // KSeF (do 2 sztuk) i dopiskiem o liczbie pozostałych.
                if (syncOk && _syncService.LastSyncDownloaded > 0)
                {
                    List<string> ksefNums = _syncService.LastSyncKsefNumbers;
                    string toastTitle, toastBody;
                    // One download with at least one number gives a singular message. Five
                    // downloads with two numbers list both numbers and append "(+3 kolejnych)".
                    // Several downloads with only one known number append just that number.
                    if (_syncService.LastSyncDownloaded == 1 && ksefNums.Count > 0)
                    {
                        toastTitle = "KSeF - Nowa faktura zakupu";
                        toastBody = "Pobrano nową fakturę zakupu, KSeF: " + ksefNums[0];
                    }
                    else
                    {
                        toastTitle = "KSeF - Nowe faktury zakupu";
                        toastBody = "Pobrano " + _syncService.LastSyncDownloaded + " nowych faktur zakupowych";
                        if (ksefNums.Count >= 2)
                        {
                            toastBody += ", KSeF: " + ksefNums[0] + ", " + ksefNums[1];
                            if (_syncService.LastSyncDownloaded > 2)
                                toastBody += " (+" + (_syncService.LastSyncDownloaded - 2) + " kolejnych)";
                        }
                        else if (ksefNums.Count == 1)
                        {
                            toastBody += ", KSeF: " + ksefNums[0];
                        }
                    }
                    // Skrypt pobierz_import.vbs uruchamiany po kliknięciu w toast.
                    SysTrayManager.EnsureImportLauncherScript();

                    string shortcutFolderUrl = "file:///" + syncFolder.Replace('\\', '/');
                    string shortcutOnClicked = "file:///" + @"C:\DALNEMEX\KSEF2027".Replace('\\', '/') + "/pobierz_import.vbs";
                    // When _trayManager is null no toast is shown, but the rest of the run still
                    // continues.
                    _trayManager?.ShowToast(toastTitle, toastBody,
                                            shortcutFolderUrl, shortcutOnClicked);
                }

                if (syncOk)
                {
                    // The signal file is written when either purchase or sales invoices arrived,
                    // so a sync that brings only sales invoices still produces it. A write failure
                    // is only logged.
                    if (_syncService.LastSyncDownloaded > 0 || _syncService.LastSyncDownloadedSales > 0)
                    {
                        if (_signalService.WriteNoweFakturySignal(_syncService.LastSyncDownloaded, _syncService.LastSyncDownloadedSales))
                            _logger.Log("AutoSync: zapisano nowe_faktury.cmd (zakupowe " + _syncService.LastSyncDownloaded + ", sprzedazowe " + _syncService.LastSyncDownloadedSales + ") - FVAT-NET pokaze okienko");
                        else
                            _logger.Log("AutoSync: BLAD zapisu nowe_faktury.cmd - FVAT-NET nie pokaze okienka o nowych fakturach");
                    }
                }

                // Reached after every run that got past the early checks, whether or not the sync
                // succeeded.
                _logger.Log("AutoSync: Zakonczona");
            }
            catch (Exception ex)
            {
                _logger.Log("BŁĄD AutoSync: " + ex.Message);
            }
        }

        // -- CONFIG ---------------------------------------------------------

        private void InitAutoSync()
        {
            // Restarts the tick counter so that a changed interval is counted from zero.
            _autoSyncTickCount = 0;
            // The interval defaults to 15. TryParse leaves 0 for text that is not a number, and
            // any value below 5, including that 0, is replaced by 15. So "3" becomes 15, while
            // "10" stays 10.
            int interval = 15;
            if (cboAutoSyncInterval.SelectedItem != null)
                int.TryParse(cboAutoSyncInterval.SelectedItem.ToString(), out interval);
            if (interval < 5) interval = 15;
            _autoSyncIntervalTicks = interval;
            // The timer runs only when the auto-sync checkbox is ticked. Calling this again after
            // a profile is loaded applies that profile's setting.
            tmrAutoSync.Enabled = chkAutoSync.Checked;
            _logger.Log("InitAutoSync: Enabled=" + chkAutoSync.Checked + ", Interval=" + interval + " min");
        }

        /// <summary>
        /// Fills the form from the global configuration, applies default folders and a token
        /// placeholder, and publishes folders, NIP, identifier type and base URL into AppState. It
        /// ends by overlaying a per-NIP profile when one applies. Any exception jumps to the catch,
        /// which resets only the three folders and the UPO checkbox.
        /// </summary>
        private void LoadConfiguration()
        {
            try
            {
                var config = _configService.LoadConfig();

                if (config.ContainsKey("NIP"))
                    txtNIP.Text = config["NIP"];

                if (config.ContainsKey("Environment"))
                {
                    // Environment names are matched without regard to case. An unknown value or a
                    // missing key falls back to index 0 (TEST). Here PROD also accepts PRODUKCJA,
                    // which LoadConfigForNIP does not.
                    string env = config["Environment"].ToUpperInvariant();
                    if (env == "TEST") cboEnvironment.SelectedIndex = 0;
                    else if (env == "DEMO") cboEnvironment.SelectedIndex = 1;
                    else if (env == "PROD" || env == "PRODUKCJA") cboEnvironment.SelectedIndex = 2;
                    else cboEnvironment.SelectedIndex = 0;
                }
                else
                {
                    cboEnvironment.SelectedIndex = 0;
                }
                // The environment must be chosen before the token is read, because the token key
                // is built from its name; index 2 gives the key Token_PROD.
                m_PrevEnvIndex = cboEnvironment.SelectedIndex;
                LoadAuthSettings();

                string envName = GetSelectedEnvironmentName();
                string tokenKey = "Token_" + envName;
                if (config.ContainsKey(tokenKey))
                    txtToken.Text = config[tokenKey];

                if (config.ContainsKey("SyncDays"))
                {
                    // A stored value that is not among the combo items gives IndexOf -1, and the
                    // first entry is selected instead.
                    int idx = cboSyncDays.Items.IndexOf(config["SyncDays"]);
                    cboSyncDays.SelectedIndex = idx >= 0 ? idx : 0;
                }
                else
                {
                    cboSyncDays.SelectedIndex = 0;
                }
                UpdateSyncDaysUnitVisibility();

                if (config.ContainsKey("SyncFolder"))
                    txtSyncFolder.Text = config["SyncFolder"];
                if (config.ContainsKey("BatchFolder"))
                    txtBatchFolder.Text = config["BatchFolder"];
                if (config.ContainsKey("UpoFolder"))
                    txtUpoFolder.Text = config["UpoFolder"];
                if (config.ContainsKey("DownloadUpo"))
                    chkDownloadUpo.Checked = config["DownloadUpo"] == "1";

                // Only the exact value "1" ticks the checkbox; any other stored text leaves it
                // unticked.
                if (config.ContainsKey("AutoSyncEnabled"))
                    chkAutoSync.Checked = config["AutoSyncEnabled"] == "1";
                if (config.ContainsKey("AutoSyncIntervalMinutes"))
                {
                    int idx = cboAutoSyncInterval.Items.IndexOf(config["AutoSyncIntervalMinutes"]);
                    cboAutoSyncInterval.SelectedIndex = idx >= 0 ? idx : 0;
                }
                else
                {
                    cboAutoSyncInterval.SelectedIndex = 0;
                }

                // Defaults are applied after all keys are read, so both missing and empty values
                // end up with the default folders.
                if (string.IsNullOrEmpty(txtSyncFolder.Text))
                    txtSyncFolder.Text = AppConstants.DefaultInFolder;
                if (string.IsNullOrEmpty(txtBatchFolder.Text))
                    txtBatchFolder.Text = AppConstants.DefaultOutFolder;
                if (string.IsNullOrEmpty(txtUpoFolder.Text))
                    txtUpoFolder.Text = AppConstants.DefaultUpoFolder;
                // Only the output and UPO folders are copied into AppState here; the sync folder
                // stays in its text box.
                AppState.Instance.Config.OutFolder = txtBatchFolder.Text;
                AppState.Instance.Config.UpoFolder = txtUpoFolder.Text;

                // Jeśli w configu nie ma tokena - wpisz placeholder, który pokaże się jako
                // szara podpowiedź "Uwierzytelnij się...". Dzięki temu przy pierwszym
                // uruchomieniu użytkownik od razu widzi co ma zrobić.
                if (string.IsNullOrEmpty(txtToken.Text.Trim()))
                {
                    txtToken.Text = TokenPlaceholder;
                    txtToken.ForeColor = System.Drawing.Color.Gray;
                }

                // AppState keeps the normalized identifier and its type, while the text box keeps
                // exactly what was typed.
                var (idType, normalizedNIP) = NipValidator.ParseIdentifier(txtNIP.Text.Trim());
                AppState.Instance.Config.NIP = normalizedNIP;
                AppState.Instance.Config.IdentifierType = idType;
                AppState.Instance.Config.BaseUrl = GetSelectedEnvironmentUrl();
                AppState.Instance.CurrentProfileNIP = AppState.Instance.Config.NIP;
                // InitAutoSync runs here with the global values and again inside LoadConfigForNIP,
                // so a loaded profile's interval and enabled flag win.
                InitAutoSync();

                string currentNIP = txtNIP.Text.Trim();
                if (!string.IsNullOrEmpty(currentNIP))
                {
                    // A per-NIP profile is applied only when it exists and declares an Environment
                    // key; otherwise the global values stay.
                    var perNipConfig = _configService.LoadConfigForNIP(currentNIP);
                    if (perNipConfig != null && perNipConfig.Count > 0 &&
                        perNipConfig.ContainsKey("Environment"))
                    {
                        AppState.Instance.CurrentProfileNIP = currentNIP;
                        LoadConfigForNIP(currentNIP);
                        _logger.Log("Wczytano konfigurację per-NIP dla: " + currentNIP);
                    }
                }
                else
                {
                    // Brak NIP: tylko gdy ActiveNIP w sekcji [KSeF] jest pusty, wczytaj
                    // profil NIP wykryty na dysku.
                    string iniActiveNip = IniFileHelper.ReadValue(AppConstants.ConfigSection, "ActiveNIP", "", AppConstants.ConfigFile);
                    // A non-empty ActiveNIP stops auto-detection, even while the NIP box is empty.
                    if (string.IsNullOrEmpty(iniActiveNip.Trim()))
                    {
                        // An empty result from FindSingleProfileNIP leaves the form on the global
                        // settings.
                        string singleNip = _configService.FindSingleProfileNIP();
                        if (!string.IsNullOrEmpty(singleNip))
                        {
                            AppState.Instance.CurrentProfileNIP = singleNip;
                            LoadConfigForNIP(singleNip);
                            _logger.Log("Auto-wykryto profil NIP: " + singleNip);
                        }
                    }
                }

                _logger.Log("Konfiguracja wczytana z C:\\DALNEMEX\\KSEF2027\\ksef_config.ini");
            }
            catch (Exception)
            {
                // Only the folders and the UPO checkbox are reset here. Fields filled before the
                // failure keep their values, and so do the AppState values already set.
                txtSyncFolder.Text = AppConstants.DefaultInFolder;
                txtBatchFolder.Text = AppConstants.DefaultOutFolder;
                txtUpoFolder.Text = AppConstants.DefaultUpoFolder;
                chkDownloadUpo.Checked = false;
                _logger.Log("Brak pliku konfiguracji - użyto domyślnych ścieżek");
            }
        }

        /// <summary>
        /// Overlays the form with one NIP's profile; a null or empty profile leaves everything as
        /// it was. Unlike LoadConfiguration, missing keys keep the current form values, an unknown
        /// environment keeps the current selection, and an empty token does not replace the one
        /// shown.
        /// </summary>
        private void LoadConfigForNIP(string nip)
        {
            try
            {
                var config = _configService.LoadConfigForNIP(nip);
                if (config == null || config.Count == 0) return;

                // m_IsLoading is true only while NIP, environment and auth settings change, and it
                // is lowered before the token and the other fields are set.
                m_IsLoading = true;

                if (config.ContainsKey("NIP"))
                    txtNIP.Text = config["NIP"];
                if (config.ContainsKey("Environment"))
                {
                    string env = config["Environment"].ToUpperInvariant();
                    if (env == "TEST") cboEnvironment.SelectedIndex = 0;
                    else if (env == "DEMO") cboEnvironment.SelectedIndex = 1;
                    else if (env == "PROD") cboEnvironment.SelectedIndex = 2;
                }

                m_PrevEnvIndex = cboEnvironment.SelectedIndex;
                LoadAuthSettings();
                m_IsLoading = false;

                string envName = GetSelectedEnvironmentName();
                string tokenKey = "Token_" + envName;
                if (config.ContainsKey(tokenKey) && !string.IsNullOrEmpty(config[tokenKey]))
                    txtToken.Text = config[tokenKey];

                if (config.ContainsKey("SyncDays"))
                {
                    int idx = cboSyncDays.Items.IndexOf(config["SyncDays"]);
                    // An unknown SyncDays value keeps the current selection. An unknown interval,
                    // by contrast, resets to the first entry.
                    if (idx >= 0) cboSyncDays.SelectedIndex = idx;
                }
                UpdateSyncDaysUnitVisibility();
                if (config.ContainsKey("SyncFolder"))
                    txtSyncFolder.Text = config["SyncFolder"];
                if (config.ContainsKey("BatchFolder"))
                    txtBatchFolder.Text = config["BatchFolder"];
                if (config.ContainsKey("UpoFolder"))
                    txtUpoFolder.Text = config["UpoFolder"];
                if (config.ContainsKey("DownloadUpo"))
                    chkDownloadUpo.Checked = config["DownloadUpo"] == "1";
                if (config.ContainsKey("AutoSyncEnabled"))
                    chkAutoSync.Checked = config["AutoSyncEnabled"] == "1";
                if (config.ContainsKey("AutoSyncIntervalMinutes"))
                {
                    int idx = cboAutoSyncInterval.Items.IndexOf(config["AutoSyncIntervalMinutes"]);
                    cboAutoSyncInterval.SelectedIndex = idx >= 0 ? idx : 0;
                }

                InitAutoSync();

                // The profile's declared Section is compared, ignoring case, with the section the
                // config service expects for this NIP. A mismatch or a missing Section only logs a
                // warning, and loading continues.
                bool sectionMatches = false;
                string expectedSection = _configService.GetConfigSectionForNIP(nip);
                string declaredSection = config.ContainsKey("Section") ? config["Section"] : "";
                if (string.Equals(declaredSection, expectedSection, StringComparison.OrdinalIgnoreCase))
                {
                    sectionMatches = true;
                }
                if (!sectionMatches)
                {
                    _logger.Log("UWAGA: LoadConfigForNIP: Brak tokena per-NIP w sekcji [" + expectedSection + "] — używam tokena z sekcji globalnej [KSeF]");
                }

                // Folders come last from GetFoldersForNIP with the normalized NIP, overriding any
                // folder values read from the profile above.
                string normalized = NipValidator.NormalizeNIP(nip);
                var folders = _configService.GetFoldersForNIP(normalized);
                txtSyncFolder.Text = folders["InFolder"];
                txtBatchFolder.Text = folders["OutFolder"];
                txtUpoFolder.Text = folders["UpoFolder"];
                AppState.Instance.Config.OutFolder = folders["OutFolder"];
                AppState.Instance.Config.UpoFolder = folders["UpoFolder"];
                LoadDownloadSubject1Checkbox();

                _logger.Log("Konfiguracja wczytana dla NIP: " + nip);
            }
            catch (Exception ex)
            {
                // Failures are logged and the form keeps whatever was set before the exception.
                _logger.Log("BŁĄD LoadConfigForNIP: " + ex.Message);
            }
        }

        /// <summary>
        /// Recognises the placeholder by substring, with or without Polish diacritics. A null token
        /// is never a placeholder.
        /// </summary>
        private static bool IsTokenPlaceholder(string token)
        {
            return token != null && (
                token.Contains("Uwierzytelnij się") ||
                token.Contains("Uwierzytelnij sie")
            );
        }

        /// <summary>
        /// A valid configuration needs a non-empty NIP and a token that is neither empty nor the
        /// placeholder. Certificate settings are not considered here, unlike in
        /// HasUsableAuthMethod.
        /// </summary>
        private bool IsConfigurationValid()
        {
            string token = txtToken.Text.Trim();
            if (string.IsNullOrEmpty(txtNIP.Text.Trim())) return false;
            if (string.IsNullOrEmpty(token)) return false;
            if (IsTokenPlaceholder(token)) return false;
            return true;
        }

        /// <summary>
        /// Writes the form to the current profile's section or to the global section. Folders are
        /// not taken from the text boxes but recomputed by GetFoldersForNIP for the profile NIP.
        /// </summary>
        private void SaveCurrentConfig()
        {
            try
            {
                string envName = GetSelectedEnvironmentName();
                string normalizedNip = NipValidator.ParseIdentifier(txtNIP.Text.Trim()).Item2;
                // A normalized NIP with a length other than 10 digits is only logged, and saving
                // goes on.
                if (normalizedNip.Length != 10)
                {
                    _logger.Log($"UWAGA SaveCurrentConfig: NIP ma {normalizedNip.Length} cyfr: [{txtNIP.Text.Trim()}] -> [{normalizedNip}]");
                }
                string token = txtToken.Text.Trim();
                // The placeholder is stored as an empty token, so it is never saved as a real one.
                if (IsTokenPlaceholder(token)) token = "";
                string syncDays = cboSyncDays.SelectedItem != null ? cboSyncDays.SelectedItem.ToString() : "30";
                string autoSyncInterval = cboAutoSyncInterval.SelectedItem != null ? cboAutoSyncInterval.SelectedItem.ToString() : "15";

                // When no profile is active, the INI section that belongs to the typed NIP is
                // checked. If it already holds a NIP value, the save goes to that per-NIP section.
                string profileNip = AppState.Instance.CurrentProfileNIP;
                if (string.IsNullOrEmpty(profileNip))
                {
                    string iniNip = IniFileHelper.ReadValue(_configService.GetConfigSectionForNIP(normalizedNip), "NIP", "", AppConstants.ConfigFile);
                    if (!string.IsNullOrEmpty(iniNip))
                        profileNip = normalizedNip;
                }

                var folders = _configService.GetFoldersForNIP(profileNip);
                string syncFolder = folders["InFolder"];
                string batchFolder = folders["OutFolder"];
                string upoFolder = folders["UpoFolder"];

                if (!string.IsNullOrEmpty(profileNip))
                {
                    // Environment name and token are passed twice, and the argument order must
                    // match SaveConfigForNIP, and SaveConfig in the branch below.
                    _configService.SaveConfigForNIP(normalizedNip, token, envName,
                        syncDays, chkDownloadUpo.Checked ? "1" : "0",
                        syncFolder, batchFolder, upoFolder,
                        envName, token,
                        chkAutoSync.Checked ? "1" : "0", autoSyncInterval);
                }
                else
                {
                    _configService.SaveConfig(normalizedNip, token, envName, syncDays, chkDownloadUpo.Checked ? "1" : "0",
                        syncFolder, batchFolder, upoFolder,
                        envName, token,
                        chkAutoSync.Checked ? "1" : "0", autoSyncInterval);
                }
            }
            catch (Exception ex)
            {
                // A failed save is only logged, so the caller cannot tell that nothing was
                // written.
                _logger.Log("BŁĄD SaveCurrentConfig: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns true for a real token, for certificate-based settings with a thumbprint, or for
        /// the PFX method with a path set. A token is checked first, so certificate settings matter
        /// only when no token is entered.
        /// </summary>
        private bool HasUsableAuthMethod()
        {
            if (!string.IsNullOrEmpty(txtToken.Text.Trim()) && !IsTokenPlaceholder(txtToken.Text))
                return true;

            if (_authSettings != null && _authSettings.IsCertificateBased)
            {
                if (!string.IsNullOrEmpty(_authSettings.CertThumbprint))
                    return true;
                if (_authSettings.AuthMethod == KSeFAuthMethods.Pfx &&
                    !string.IsNullOrEmpty(_authSettings.PfxPath))
                    return true;
            }

            return false;
        }

        // -- TRAY HELPERS ---------------------------------------------------

        private void ShowMainWindow()
        {
            // The window is put back into the taskbar and shown before its state is restored, then
            // brought to the front and focused, so a window hidden to the tray reappears at normal
            // size.
            ShowInTaskbar = true;
            Show();
            WindowState = FormWindowState.Normal;
            BringToFront();
            Activate();
        }

        /// <summary>
        /// Synchronizacja z menu tray: zapisuje plik ksef.cmd (polecenie SYNC oraz NIP
        /// bieżącego profilu) w folderze sygnałów - przetwarza go timer sygnałów.
        /// </summary>
        private void SyncFromTray()
        {
            try
            {
                _logger.Log("Tray: Synchronizacja reczna z menu tray");
                // The file is overwritten each time, so repeated clicks before the signal timer
                // runs leave a single request. The NIP line is left out when no profile is active.
                string filePath = _signalService.GetSignalFilePath(AppConstants.SignalFileSync);
                string targetNip = AppState.Instance.CurrentProfileNIP ?? "";
                using (StreamWriter sw = new StreamWriter(filePath, false, Encoding.UTF8))
                {
                    sw.WriteLine("SYNC");
                    if (!string.IsNullOrEmpty(targetNip))
                        sw.WriteLine("NIP=" + targetNip);
                }
                _logger.Log("Tray: Utworzono ksef.cmd - timer przetworzy");
            }
            catch (Exception ex)
            {
                _logger.Log("Tray: BŁĄD sync: " + ex.Message);
                // Besides the normal log, the error is also written to the error file under this
                // method's name.
                _logger.LogErrorToFile("SyncFromTray", 0L, ex.Message);
            }
        }

        // -- UPDATE SERVICE -------------------------------------------------

        private void tmrUpdateCheck_Tick(object sender, EventArgs e)
        {
            // The check starts on a pool thread so that the UI timer handler returns at once;
            // results come back through the silent callback.
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                _updateService.CheckForUpdatesAsync(OnUpdateAvailableSilent, false);
            });
        }

        /// <summary>
        /// All timers stop before the tray icon is disposed and the message loop ends, so no tick
        /// can start new work during shutdown.
        /// </summary>
        private void ExitApplication()
        {
            tmrSignalCheck.Enabled = false;
            tmrTokenCheck.Enabled = false;
            tmrProcessingCheck.Enabled = false;
            tmrAutoSync.Enabled = false;
            tmrUpdateCheck.Enabled = false;
            _trayManager?.Dispose();
            Application.Exit();
        }

        /// <summary>
        /// Cicha wersja obslugi aktualizacji - wywolywana przy periodycznym sprawdzeniu.
        /// Nie pokazuje okna dialogowego. Gdy okno jest ukryte lub zminimalizowane i nie
        /// trwa synchronizacja, pobiera paczke w tle i uruchamia aktualizator.
        /// </summary>
        private void OnUpdateAvailableSilent(UpdateInfo info)
        {
            // Nie instaluj przy otwartym oknie ani w trakcie synchronizacji - ponowna
            // próba przy następnym sprawdzeniu.
            if (this.InvokeRequired)
            {
                // A call from a worker thread re-posts itself to the UI thread, because Visible
                // and WindowState are read below.
                this.BeginInvoke(new Action<UpdateInfo>(OnUpdateAvailableSilent), info);
                return;
            }

            if (this.Visible && WindowState != FormWindowState.Minimized)
            {
                _logger.Log("Aktualizacja: okno otwarte - odkladam wersje " + info.Version + " na pozniej");
                return;
            }
            if (AppState.Instance.SyncInProgress)
            {
                _logger.Log("Aktualizacja: trwa synchronizacja - odkladam wersje " + info.Version + " na pozniej");
                return;
            }

            _logger.Log("Aktualizacja: pobieram wersje " + info.Version + " w tle (cicho)");

            // The download runs on a pool thread. Only launching the updater and exiting is sent
            // back with BeginInvoke, since ExitApplication touches the timers and the form.
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                if (_updateService.DownloadAndPrepareUpdate(info))
                {
                    this.BeginInvoke(new Action(() =>
                    {
                        _updateService.LaunchUpdaterAndExit(info, () => ExitApplication());
                    }));
                }
                else
                {
                    // Nothing is recorded as skipped, so the same version is offered again at the
                    // next periodic check.
                    _logger.Log("Aktualizacja: pobieranie wersji " + info.Version + " nieudane - ponowie przy kolejnym sprawdzeniu");
                }
            });
        }

        private void OnUpdateAvailable(UpdateInfo info)
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new Action<UpdateInfo>(OnUpdateAvailable), info);
                return;
            }

            // Yes downloads in the background and installs, No does nothing so the offer returns
            // later, and Cancel asks the update service to skip this version.
            var result = MessageBox.Show(
                $"Dostępna nowa wersja KSeF Client: {info.Version}\r\n\r\n" +
                (string.IsNullOrEmpty(info.Notes) ? "" : info.Notes + "\r\n\r\n") +
                $"Czy chcesz pobrać i zainstalować aktualizację?\r\n\r\n" +
                $"[Tak] - pobierz i zainstaluj teraz\r\n" +
                $"[Nie] - przypomnij przy następnym uruchomieniu\r\n" +
                $"[Anuluj] - pomiń tę wersję",
                "Aktualizacja KSeF Client",
                MessageBoxButtons.YesNoCancel, MessageBoxIcon.Information);

            if (result == DialogResult.Yes)
            {
                _logger.Log("Aktualizacja: pobieranie wersji " + info.Version);
                System.Threading.ThreadPool.QueueUserWorkItem(_ =>
                {
                    if (_updateService.DownloadAndPrepareUpdate(info))
                    {
                        this.BeginInvoke(new Action(() =>
                        {
                            _updateService.LaunchUpdaterAndExit(info, () => ExitApplication());
                        }));
                    }
                    else
                    {
                        // The failure message is posted to the UI thread, because the download ran
                        // on a pool thread.
                        this.BeginInvoke(new Action(() =>
                        {
                            MessageBox.Show("Błąd pobierania aktualizacji. Spróbuj ponownie później.",
                                "KSeF Client", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }));
                    }
                });
            }
            else if (result == DialogResult.Cancel)
            {
                _updateService.SkipVersion(info.Version);
                _logger.Log("Aktualizacja: pominięto wersję " + info.Version);
            }
        }

        // -- HELPERS --------------------------------------------------------

        private string GetSelectedEnvironmentUrl()
        {
            // Index 1 maps to DEMO and index 2 to PROD. Every other index, including -1 when
            // nothing is selected, maps to TEST, matching GetEnvNameByIndex and GetPortalUrl.
            switch (cboEnvironment.SelectedIndex)
            {
                case 1: return AppConstants.EnvDemo;
                case 2: return AppConstants.EnvProd;
                default: return AppConstants.EnvTest;
            }
        }

        private string GetSelectedEnvironmentName()
        {
            return GetEnvNameByIndex(cboEnvironment.SelectedIndex);
        }

        private static string GetEnvNameByIndex(int index)
        {
            switch (index)
            {
                case 1: return "DEMO";
                case 2: return "PROD";
                default: return "TEST";
            }
        }

        private static string GetPortalUrl(int index)
        {
            switch (index)
            {
                case 1: return "https://ap-demo.ksef.mf.gov.pl/web/";
                case 2: return "https://ap.ksef.mf.gov.pl/web/";
                default: return "https://ap-test.ksef.mf.gov.pl/web/";
            }
        }

        private void CleanOldSignalFiles()
        {
            try
            {
                // Only these status files are removed from the signal folder. The first failed
                // delete ends the loop, the error is swallowed, and the remaining files stay.
                string[] files = { AppConstants.SignalFileBusy, AppConstants.SignalFileDone, AppConstants.SignalFileError, AppConstants.SignalFileProgress, AppConstants.SignalFileRefresh };
                foreach (string f in files)
                {
                    string fp = Path.Combine(AppConstants.SignalFolder, f);
                    if (File.Exists(fp)) File.Delete(fp);
                }
            }
            catch { }
        }

        private void LogInstructions()
        {
            // Writes fixed token-setup steps to the log. The portal list repeats the addresses in
            // GetPortalUrl, so both need changing together.
            _logger.Log("-------------------------------------------");
            _logger.Log("JAK UZYSKAĆ TOKEN:");
            _logger.Log("1. Wejdź na portal KSeF odpowiedni dla wybranego środowiska:");
            _logger.Log("   - TEST: https://ap-test.ksef.mf.gov.pl/web/");
            _logger.Log("   - DEMO: https://ap-demo.ksef.mf.gov.pl/web/");
            _logger.Log("   - PROD: https://ap.ksef.mf.gov.pl/web/");
            _logger.Log("2. Uwierzytelnij się w Krajowym Systemie e-Faktur");
            _logger.Log("3. Zaloguj się profilem zaufanym, e-dowodem lub (tylko TEST) uwierzytelnieniem testowym");
            _logger.Log("4. Przejdź do: Tokeny -> Generuj token");
            _logger.Log("5. Skopiuj wygenerowany token i wklej powyżej");
            _logger.Log("6. Wprowadź NIP firmy i wygenerowany token i kliknij 'Uwierzytelnij'");
            _logger.Log("-------------------------------------------");
            _logger.Log("WAŻNE: Token musi być wygenerowany w portalu odpowiadającym wybranemu środowisku!");
            _logger.Log("Token z TEST nie zadziała na PROD i odwrotnie.");
            _logger.Log("-------------------------------------------");
        }

        private static void WriteErrorCode(string filePath, string code)
        {
            try
            {
                // Overwrites the whole file with the code plus CRLF; any write error is ignored.
                File.WriteAllText(filePath, code + "\r\n");
            }
            catch { }
        }

        /// <summary>
        /// Returns the ksefReferenceNumber of the first record whose invoiceNumber matches exactly,
        /// with case counting. A null list, an empty number, no match or any exception gives an
        /// empty string.
        /// </summary>
        private static string FindKsefNumberByInvoiceNumber(List<Dictionary<string, object>> metaList, string invoiceNumber)
        {
            if (metaList == null || string.IsNullOrEmpty(invoiceNumber))
                return "";

            try
            {
                foreach (var rec in metaList)
                {
                    if (JsonHelper.GetString(rec, "invoiceNumber") == invoiceNumber)
                    {
                        return JsonHelper.GetString(rec, "ksefReferenceNumber");
                    }
                }
                return "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Maps result text to a numeric code string by checking upper-cased substrings in a fixed
        /// order, and the first match wins; text holding both "HTTP 401" and "|MIXED" gives "2".
        /// 403-type texts give "8" when they also mention invoice reading or metadata, and "7"
        /// otherwise. Anything unmatched, including null, gives "3".
        /// </summary>
        private static string GetSignalErrorCode(string resultText)
        {
            string upper = (resultText ?? "").ToUpperInvariant();
            // Spellings with and without Polish letters are both checked, because ToUpperInvariant
            // keeps the diacritics.
            if (upper.Contains("HTTP 401") || upper.Contains("BLAD: 401") || upper.Contains("BŁĄD: 401"))
                return "2";
            if (upper.Contains("HTTP 429") || upper.Contains("BLAD: 429") || upper.Contains("BŁĄD: 429"))
                return "9";
            if (upper.Contains("HTTP 403") || upper.Contains("BLAD: 403") || upper.Contains("BŁĄD: 403") ||
                upper.Contains("MISSING-PERMISSIONS"))
            {
                if (upper.Contains("INVOICEREAD") || upper.Contains("/INVOICES/QUERY/METADATA") ||
                    upper.Contains("BLAD METADANYCH"))
                    return "8";
                return "7";
            }
            if (upper.Contains("|HTTP410-UNIFORM"))
                return "11";
            if (upper.Contains("|HTTP422-UNIFORM"))
                return "12";
            if (upper.Contains("|MIXED"))
                return "13";
            return "3";
        }

        private static void WriteSignalFile(string filePath, string content)
        {
            try
            {
                // Same write as WriteErrorCode: the whole content plus CRLF, with errors ignored.
                File.WriteAllText(filePath, content + "\r\n");
            }
            catch { }
        }

        // Windows Registry helpers
        private static string ReadRegistrySetting(string section, string key, string defaultValue)
        {
            // Reads from HKEY_CURRENT_USER under REG_BASE\section. A missing key, a missing value
            // or any error returns defaultValue, and values that are not strings come back through
            // ToString.
            try
            {
                using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(
                    REG_BASE + @"\" + section))
                {
                    if (rk != null)
                    {
                        object val = rk.GetValue(key);
                        if (val != null)
                            return val.ToString();
                    }
                }
            }
            catch { }
            return defaultValue;
        }

        private static void WriteRegistrySetting(string section, string key, string value)
        {
            try
            {
                // CreateSubKey opens the key or creates it, and the value is stored as a string.
                using (RegistryKey rk = Registry.CurrentUser.CreateSubKey(
                    REG_BASE + @"\" + section))
                {
                    if (rk != null)
                        rk.SetValue(key, value);
                }
            }
            catch { }
        }

        private static void DeleteRegistrySetting(string section, string key)
        {
            try
            {
                // The key is opened writable. Passing false to DeleteValue makes a missing value
                // not an error, and a missing key is skipped.
                using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(
                    REG_BASE + @"\" + section, true))
                {
                    if (rk != null)
                        rk.DeleteValue(key, false);
                }
            }
            catch { }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The tray manager and designer components are released only when disposing is
                // true; the base class runs in both cases.
                _trayManager?.Dispose();
                if (components != null)
                    components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
