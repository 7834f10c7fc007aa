/*
 * Handles the form's KSeF sign-in and download work: signal-driven sales downloads, offline QR
 * building, token sign-in with retries on the UI thread or in the background, switching the
 * KSeF-mode checkbox off after failed sign-in and back on after success, status labels, and the
 * configured invoice sync. Outcomes reach the calling side as numeric codes in error.cmd, as a
 * done file, or as a qr_offline.result file, each written through helper methods. Sign-in state
 * lives in the shared AppState config and the auth service, and the later steps here check
 * IsTokenValid rather than a local flag. UI-thread paths keep the window alive with
 * Application.DoEvents, while the background path changes controls only through BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using KSeFClient.Infrastructure;
using KSeFClient.Models;
using KSeFClient.Services;
using KSeFClient.Constants;

namespace KSeFClient.Forms
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Przetwarza scope=SALES - pobiera faktury sprzedażowe z KSeF do InSalesFolder.
        /// error.cmd = wyłącznie KODY NUMERYCZNE (9 = cooldown).
        /// </summary>
        private void ProcessSalesScope(Dictionary<string, string> signalData,
            Dictionary<string, string> folders, string errorFilePath, string doneFilePath)
        {
            // The finally block removes the busy lock on every exit: the early returns for
            // cooldown and missing folder, normal completion, and a caught exception.
            try
            {
                int cooldownSec;
                // Cooldown is checked before anything else, so a request during cooldown writes
                // code 9 and downloads nothing; cooldownSec holds the seconds left and is only
                // logged.
                if (_syncService.IsExportCooldownActive(out cooldownSec))
                {
                    _logger.Log("SCOPE=SALES: cooldown eksportu aktywny (jeszcze " + cooldownSec + "s) - error.cmd=9");
                    WriteErrorCode(errorFilePath, "9");
                    return;
                }

                DateTime dtTo;
                // A missing DateTo key makes the indexer throw, which lands in the catch and
                // writes code 3; a value that does not parse falls back to today.
                if (!DateTime.TryParse(signalData["DateTo"], CultureInfo.InvariantCulture, DateTimeStyles.None, out dtTo))
                    dtTo = DateTime.Today;

                DateTime dtFrom;
                // An unparsable DateFrom defaults to one month before dtTo, which is already
                // settled at this point.
                if (!DateTime.TryParse(signalData["DateFrom"], CultureInfo.InvariantCulture, DateTimeStyles.None, out dtFrom))
                    dtFrom = dtTo.AddMonths(-1);

                // Twarde ograniczenia zakresu dat.
                if (dtTo > DateTime.Today) dtTo = DateTime.Today;
                // The limits apply in order: dtTo no later than today, dtFrom no earlier than 24
                // months back, then a span of at most 3 months. Example: DateTo today and DateFrom
                // five months ago gives dtFrom = today minus 3 months.
                DateTime min24 = DateTime.Today.AddMonths(-24);
                if (dtFrom < min24) { _logger.Log("SCOPE=SALES: DATE_FROM ograniczone do 24 miesiecy wstecz"); dtFrom = min24; }
                if (dtFrom < dtTo.AddMonths(-3)) { _logger.Log("SCOPE=SALES: zakres ograniczony do 3 miesiecy"); dtFrom = dtTo.AddMonths(-3); }
                // If both dates are older than 24 months, the 24-month raise pushes dtFrom past dtTo. This
                // line then collapses the range to the single day dtTo.
                if (dtFrom > dtTo) dtFrom = dtTo;

                // A missing key and an empty path are handled the same way, logged and reported as
                // code 3.
                string inSalesFolder = folders.ContainsKey("InSalesFolder") ? folders["InSalesFolder"] : "";
                if (string.IsNullOrEmpty(inSalesFolder))
                {
                    _logger.Log("SCOPE=SALES: BLAD - brak sciezki InSalesFolder");
                    WriteErrorCode(errorFilePath, "3"); // etap 3 = pobieranie
                    return;
                }

                _logger.Log("=== POBIERANIE SPRZEDAZOWYCH (SCOPE=SALES) " + dtFrom.ToString("yyyy-MM-dd") + " -> " + dtTo.ToString("yyyy-MM-dd") + " ===");
                // Whole days are sent as UTC-marked times, from 00:00:00Z on dtFrom to 23:59:59Z
                // on dtTo.
                if (_syncService.SyncSalesRange(dtFrom.ToString("yyyy-MM-dd") + "T00:00:00Z",
                                                dtTo.ToString("yyyy-MM-dd") + "T23:59:59Z",
                                                inSalesFolder))
                {
                    // The done file carries the downloaded count from the service's last-run
                    // counter; the skipped count goes only to the log.
                    WriteSignalFile(doneFilePath, "OK\r\nSCOPE=SALES\r\nDOWNLOADED=" + _syncService.LastSyncDownloadedSales);
                    _logger.Log("SCOPE=SALES: zakonczone - pobrano " + _syncService.LastSyncDownloadedSales + ", pominieto " + _syncService.LastSyncSkippedSales);
                }
                else
                {
                    // A false result from SyncSalesRange writes code 3 with no extra log line
                    // here.
                    WriteErrorCode(errorFilePath, "3");
                }
            }
            catch (Exception ex)
            {
                _logger.Log("SCOPE=SALES: BLAD - " + ex.Message);
                _logger.LogErrorToFile("ProcessSalesScope", 0, ex.Message);
                WriteErrorCode(errorFilePath, "3");
            }
            finally
            {
                // Zdjęcie blokady busy po zakończeniu pobierania.
                try { _signalService.RemoveBusyLock(); } catch { }
            }
        }

        /// <summary>
        /// Przetwarza qr_offline.cmd - odczytuje XML z dysku, buduje QR KOD I/II i zapisuje qr_offline.result.
        /// </summary>
        private void ProcessQrOfflineSignal()
        {
            string qrFile = _signalService.GetSignalFilePath(AppConstants.SignalFileQrOffline);
            KSeFClient.Services.QrOfflineRequest req;
            try
            {
                // The signal is parsed before its file is deleted, and the previous result file is
                // removed so the caller cannot read a stale result while the new one is built.
                req = _signalService.ParseQrOfflineSignal(qrFile);
                try { System.IO.File.Delete(qrFile); } catch { }
                _signalService.DeleteSignalFile(AppConstants.SignalFileQrOfflineResult);

                // A wrong command word or an empty document list gives an ERROR result with
                // BAD_REQUEST and no per-document entries.
                if (req.Command != "QR_OFFLINE" || req.Docs.Count == 0)
                {
                    _signalService.WriteQrOfflineResult("ERROR", "", "", "BAD_REQUEST", null);
                    return;
                }
                _logger.Log("Timer: qr_offline.cmd - dokumentow: " + req.Docs.Count +
                           (string.IsNullOrEmpty(req.NIP) ? "" : " NIP=" + req.NIP));

                // Foldery dla NIP z żądania.
                string env = GetSelectedEnvironmentName();
                // Folders and auth settings come from the NIP in the request, not from the form's
                // NIP field.
                var folders = _configService.GetFoldersForNIP(req.NIP);
                string xmlFolder = folders["OutFolder"];
                string xmlArchive = folders["OutArchiveFolder"];

                // Certyfikat offline (KSeF Certificates Service) - bez niego jest tylko KOD I.
                KSeFClient.Models.KSeFAuthSettings authCfg = _configService.LoadAuthConfig(req.NIP, env);
                System.Security.Cryptography.X509Certificates.X509Certificate2 offCert = null;
                string certError = "";
                // An empty thumbprint gives NO_OFFLINE_CERT, a thumbprint not found gives
                // CERT_NOT_FOUND, and NotAfter before now gives CERT_EXPIRED. In all three cases
                // offCert ends up null and documents get only the KOD I URL.
                if (!string.IsNullOrEmpty(authCfg.OfflineCertThumbprint))
                {
                    var store = new KSeFClient.Services.KSeFCertificateStore(_logger);
                    offCert = store.FindByThumbprint(authCfg.OfflineCertThumbprint);
                    if (offCert == null) certError = "CERT_NOT_FOUND";
                    else if (offCert.NotAfter < DateTime.Now) { certError = "CERT_EXPIRED"; offCert = null; }
                }
                else certError = "NO_OFFLINE_CERT";

                var signer = new KSeFClient.Services.KSeFOfflineSigner(_logger);
                string qrHost = KSeFQRCodeService.GetQrHost(env);

                var results = new List<KSeFClient.Services.QrOfflineDocResult>();
                foreach (string docNum in req.Docs)
                {
                    var item = new KSeFClient.Services.QrOfflineDocResult { Doc = docNum };
                    // Each document is looked up in OutFolder first, then in OutArchiveFolder. If
                    // neither holds it, the archive path is still passed on and the build fails.
                    string xmlPath = Path.Combine(xmlFolder, docNum + ".xml");
                    if (!File.Exists(xmlPath))
                    {
                        xmlPath = Path.Combine(xmlArchive, docNum + ".xml");
                    }
                    string sellerNip, hash, url1;
                    // Any failure of TryBuildOfflineKod1 is reported as XML_NOT_FOUND for that
                    // document, and the loop continues with the next one.
                    if (!_qrService.TryBuildOfflineKod1(xmlPath, env, out sellerNip, out hash, out url1))
                    {
                        item.Error = "XML_NOT_FOUND";
                        results.Add(item);
                        continue;
                    }
                    item.Hash = hash;
                    item.Url1 = url1;
                    if (offCert != null)
                    {
                        // The seller NIP read from the XML fills both NIP arguments, and a null
                        // URL from the signer becomes an empty Url2.
                        item.Url2 = signer.BuildCertificateQrUrl(qrHost, "Nip", sellerNip, sellerNip, offCert, hash) ?? "";
                    }
                    results.Add(item);
                }

                // The status is OK even when certError is set, because the certificate problem
                // travels in its own field. Serial number and expiry are empty when no certificate
                // is usable.
                _signalService.WriteQrOfflineResult(
                    "OK",
                    offCert != null ? offCert.SerialNumber : "",
                    offCert != null ? offCert.NotAfter.ToString("yyyy-MM-dd") : "",
                    certError,
                    results);
                _logger.Log("Timer: qr_offline.result zapisany (" + results.Count + " dok." +
                           (string.IsNullOrEmpty(certError) ? "" : ", CERT_ERROR=" + certError) + ")");
            }
            catch (Exception ex)
            {
                _logger.Log("BLAD qr_offline: " + ex.Message);
                _logger.LogErrorToFile("ProcessQrOfflineSignal", 0, ex.Message);
                // Writing the error result is wrapped again so a failure there does not escape the
                // handler.
                try { _signalService.WriteQrOfflineResult("ERROR", "", "", "EXCEPTION", null); } catch { }
            }
        }

        /// <summary>
        /// Automatyczne uwierzytelnienie - pojedyncza próba logowania tokenem.
        /// </summary>
        private bool AutoAuthenticate()
        {
            try
            {
                // A token that is empty, only whitespace or the placeholder fails at once, with no
                // network call.
                if (String.IsNullOrEmpty(txtToken.Text.Trim()) || IsTokenPlaceholder(txtToken.Text))
                {
                    return false;
                }

                var config = AppState.Instance.Config;
                // The NIP text is parsed and written into the shared config before any network
                // call, so even a failed attempt leaves NIP, IdentifierType and BaseUrl changed.
                var (identifierType, nip) = NipValidator.ParseIdentifier(txtNIP.Text.Trim());
                config.NIP = nip;
                config.IdentifierType = identifierType;
                config.BaseUrl = GetSelectedEnvironmentUrl();

                // The steps run in this order: Initialize with the config, load public keys, fetch
                // a challenge, then send the token with that challenge. A failure at any step
                // returns false.
                _authService.Initialize(config);

                if (!_authService.LoadPublicKeys())
                {
                    return false;
                }

                var challenge = _authService.GetAuthChallenge("nip");
                if (challenge == null || !challenge.Success)
                {
                    return false;
                }

                var authResult = _authService.AuthenticateWithToken(txtToken.Text.Trim(), challenge);
                if (authResult != null && authResult.Success && !String.IsNullOrEmpty(authResult.AccessToken))
                {
                    config.AccessToken = authResult.AccessToken;
                    // Expiry is counted from the local clock when the response is handled; for
                    // example, ExpiresIn 900 gives now plus 15 minutes.
                    config.TokenExpiry = DateTime.Now.AddSeconds(authResult.ExpiresIn);
                    return true;
                }

                return false;
            }
            catch
            {
                // Every exception is swallowed, so callers see only true or false and must do
                // their own logging.
                return false;
            }
        }

        /// <summary>
        /// Automatyczne uwierzytelnianie przy starcie - do 3 prób z opóźnieniem między nimi.
        /// </summary>
        private void AutoAuthenticateOnStartup()
        {
            try
            {
                // Without valid configuration it returns before touching the status label or KSeF
                // mode.
                if (!IsConfigurationValid())
                {
                    _logger.Log("Auto-auth: Brak tokena lub NIP - pomijam automatyczne uwierzytelnianie");
                    return;
                }

                // Sprawdź ważność tokenu - jeśli token jest ważny, pomiń logowanie
                if (_authService.IsTokenValid())
                {
                    // A still-valid token only refreshes the labels and enables buttons; no
                    // network call is made.
                    _logger.Log("Auto-auth: Token nadal ważny - pomijam ponowne uwierzytelnianie");
                    lblStatus.Text = "Status: Token ważny (NIP " + txtNIP.Text + ")";
                    UpdateStatusLabels();
                    EnableAuthenticatedButtons(true);
                    return;
                }

                _logger.Log("========================================");
                _logger.Log("Automatyczne uwierzytelnianie przy starcie...");
                _logger.Log("========================================");

                lblStatus.Text = "Status: Automatyczne uwierzytelnianie...";
                // This runs on the UI thread, and DoEvents lets the status label repaint before
                // the blocking sign-in calls.
                Application.DoEvents();

                bool authSuccess = false;
                for (int i = 1; i <= MAX_AUTH_RETRIES; i++)
                {
                    _logger.Log($"Próba {i} z {MAX_AUTH_RETRIES}...");
                    lblStatus.Text = $"Status: Uwierzytelnianie - próba {i}/{MAX_AUTH_RETRIES}";
                    Application.DoEvents();

                    if (AutoAuthenticate())
                    {
                        authSuccess = true;
                        _logger.Log("Automatyczne uwierzytelnienie UDANE!");
                        lblStatus.Text = "Status: Uwierzytelniono jako NIP " + txtNIP.Text;
                        UpdateStatusLabels();
                        EnableAuthenticatedButtons(true);
                        break;
                    }
                    _logger.Log($"Próba {i} nieudana");
                    if (i < MAX_AUTH_RETRIES)
                    {
                        // RETRY_DELAY_MS / 1000 is integer division, so for example 2500 ms would
                        // log as 2 seconds.
                        _logger.Log($"Czekam {RETRY_DELAY_MS / 1000} sek. przed kolejna proba...");
                        // The wait pumps messages every 100 ms instead of sleeping once, which
                        // keeps the window responsive. Other queued UI events, timer ticks
                        // included, can run during this wait.
                        int waitUntil = Environment.TickCount + RETRY_DELAY_MS;
                        while (Environment.TickCount < waitUntil)
                        {
                            Application.DoEvents();
                            System.Threading.Thread.Sleep(100);
                        }
                    }
                }

                if (!authSuccess)
                {
                    _logger.Log($"OSTRZEŻENIE: Automatyczne uwierzytelnienie nieudane po {MAX_AUTH_RETRIES} próbach");
                    _logger.Log("Użyj przycisku 'Uwierzytelnij' aby zalogować się ręcznie");
                    lblStatus.Text = "Status: Nie uwierzytelniono";
                    UpdateStatusLabels();
                    // KSeF mode is switched off only when every attempt failed; an exception
                    // caught below leaves the mode unchanged.
                    DisableKSeFModeAfterFailedAuth();
                }
            }
            catch (Exception ex)
            {
                _logger.Log($"BŁĄD AutoAuthenticateOnStartup: {ex.Message}");
                lblStatus.Text = "Status: Błąd auto-uwierzytelniania";
                UpdateStatusLabels();
            }
        }

        /// <summary>
        /// Auto-auth w tle - do 3 prób z opóźnieniem RETRY_DELAY_MS, UI aktualizowane przez BeginInvoke.
        /// </summary>
        private void RunAutoAuthBackground(string token, string nip, string url)
        {
            // Token, NIP and URL arrive as arguments, and controls are reached only through
            // UpdateUIFromBackground, so nothing is read from the form off the UI thread. Unlike
            // AutoAuthenticate, this method does not reject an empty or placeholder token.
            try
            {
                // Sprawdź ważność tokenu - jeśli token jest ważny, pomiń logowanie
                if (_authService.IsTokenValid())
                {
                    _logger.Log("Auto-auth: Token nadal ważny");
                    UpdateUIFromBackground(() =>
                    {
                        lblStatus.Text = "Status: Token ważny (NIP " + nip + ")";
                        UpdateStatusLabels();
                        EnableAuthenticatedButtons(true);
                    });
                    return;
                }

                _logger.Log("========================================");
                _logger.Log("Automatyczne uwierzytelnianie w tle...");
                _logger.Log("========================================");

                var config = AppState.Instance.Config;
                var (identifierType, parsedNip) = NipValidator.ParseIdentifier(nip);
                config.NIP = parsedNip;
                config.IdentifierType = identifierType;
                config.BaseUrl = url;

                // Initialize runs once before the loop, and each attempt repeats only key loading,
                // the challenge and the token sign-in.
                _authService.Initialize(config);

                bool authSuccess = false;
                for (int i = 1; i <= MAX_AUTH_RETRIES; i++)
                {
                    _logger.Log($"Próba {i} z {MAX_AUTH_RETRIES}...");

                    // Each attempt has its own try, so an exception counts as one failed attempt
                    // and the remaining tries still run.
                    try
                    {
                        if (!_authService.LoadPublicKeys())
                        {
                            _logger.Log($"Próba {i} nieudana (LoadPublicKeys)");
                        }
                        else
                        {
                            var challenge = _authService.GetAuthChallenge("nip");
                            if (challenge != null && challenge.Success)
                            {
                                var authResult = _authService.AuthenticateWithToken(token, challenge);
                                if (authResult != null && authResult.Success && !String.IsNullOrEmpty(authResult.AccessToken))
                                {
                                    config.AccessToken = authResult.AccessToken;
                                    config.TokenExpiry = DateTime.Now.AddSeconds(authResult.ExpiresIn);
                                    authSuccess = true;
                                    _logger.Log("Automatyczne uwierzytelnienie UDANE!");

                                    UpdateUIFromBackground(() =>
                                    {
                                        lblStatus.Text = "Status: Uwierzytelniono jako NIP " + nip;
                                        UpdateStatusLabels();
                                        EnableAuthenticatedButtons(true);
                                    });
                                    break;
                                }
                            }

                            _logger.Log($"Próba {i} nieudana");
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Log($"Próba {i} wyjątek: {ex.Message}");
                    }

                    if (i < MAX_AUTH_RETRIES)
                    {
                        // A plain Thread.Sleep is enough here because this thread has no window to
                        // keep responsive.
                        Thread.Sleep(RETRY_DELAY_MS);
                    }
                }

                if (!authSuccess)
                {
                    _logger.Log($"OSTRZEŻENIE: Auto-auth nieudane po {MAX_AUTH_RETRIES} próbach");
                    UpdateUIFromBackground(() =>
                    {
                        lblStatus.Text = "Status: Nie uwierzytelniono";
                        UpdateStatusLabels();
                        DisableKSeFModeAfterFailedAuth();
                    });
                }
            }
            catch (Exception ex)
            {
                // The outer catch only logs, so the status label keeps whatever text it had.
                _logger.Log($"BŁĄD RunAutoAuthBackground: {ex.Message}");
            }
        }

        /// <summary>
        /// Aktualizuje UI z background thread
        /// </summary>
        private void UpdateUIFromBackground(Action action)
        {
            // The action is dropped silently when the form is disposed or its handle does not
            // exist yet.
            if (IsDisposed || !IsHandleCreated) return;
            try
            {
                // BeginInvoke queues the action on the UI thread and returns without waiting, so
                // the caller carries on before the UI has changed.
                BeginInvoke(action);
            }
            catch (InvalidOperationException)
            {
                // Form się zamknął między sprawdzeniem a wykonaniem
            }
        }

        /// <summary>
        /// The checkbox state is read before it is cleared, so _modeRestore can record whether the
        /// mode was on. The log line appears only when DisableAfterFailedAuth returns true.
        /// </summary>
        private void DisableKSeFModeAfterFailedAuth()
        {
            bool prevMode = chkKSeFMode.Checked;
            SetKSeFModeCheckedByProgram(false);
            if (_modeRestore.DisableAfterFailedAuth(prevMode))
            {
                _logger.Log($"Tryb KSeF wyłączony po {MAX_AUTH_RETRIES} nieudanych próbach logowania - włączy się sam po udanym logowaniu");
            }
        }

        /// <summary>
        /// Does nothing unless the mode was switched off automatically. Otherwise the restore is
        /// queued through UpdateUIFromBackground, so this may be called from any thread, but the
        /// restore is lost if the form handle is unavailable.
        /// </summary>
        private void OnKSeFAuthSucceeded()
        {
            if (!_modeRestore.IsAutoDisabled)
            {
                return;
            }

            UpdateUIFromBackground(RestoreKSeFModeAfterAuth);
        }

        private void RestoreKSeFModeAfterAuth()
        {
            try
            {
                // Token validity is checked again when the queued call actually runs, because it
                // may have been queued some time earlier.
                if (!_authService.IsTokenValid()) return;
                // _modeRestore receives the current checkbox state and decides; when it returns
                // false, the checkbox and buttons stay as they are.
                if (!_modeRestore.RestoreAfterSuccessfulAuth(chkKSeFMode.Checked)) return;

                SetKSeFModeCheckedByProgram(true);
                _logger.Log("Przywrócono tryb KSeF wyłączony po nieudanym logowaniu");
                EnableAuthenticatedButtons(true);
                UpdateStatusLabels();
            }
            catch (Exception ex)
            {
                _logger.Log($"BŁĄD przywracania trybu KSeF: {ex.Message}");
            }
        }

        /// <summary>
        /// The flag is set around the assignment so that code reacting to the change, raised
        /// synchronously by the Checked setter, sees it set. The finally clears it even if a
        /// handler throws.
        /// </summary>
        private void SetKSeFModeCheckedByProgram(bool value)
        {
            _ignoreKSeFModeChange = true;
            try
            {
                chkKSeFMode.Checked = value;
            }
            finally
            {
                _ignoreKSeFModeChange = false;
            }
        }
        
        /// <summary>
        /// Aktualizuje labele statusu uwierzytelnienia i sesji
        /// </summary>
        private void UpdateStatusLabels()
        {
            // The auth label follows IsTokenValid and the session label follows a non-empty
            // SessionId in the shared config; green is (0,128,0) and red (192,0,0). It touches
            // controls, so background paths reach it only through UpdateUIFromBackground.
            var config = AppState.Instance.Config;
            
            // Status uwierzytelnienia
            if (_authService.IsTokenValid())
            {
                lblAuthStatus.Text = "Uwierzytelnienie: aktywne (NIP " + txtNIP.Text + ")";
                lblAuthStatus.BackColor = System.Drawing.Color.FromArgb(0, 128, 0);
            }
            else
            {
                lblAuthStatus.Text = "Uwierzytelnienie: brak";
                lblAuthStatus.BackColor = System.Drawing.Color.FromArgb(192, 0, 0);
            }
            
            // Status sesji KSeF
            if (!String.IsNullOrEmpty(config.SessionId))
            {
                lblSessionStatus.Text = "Sesja KSeF: aktywna";
                lblSessionStatus.BackColor = System.Drawing.Color.FromArgb(0, 128, 0);
            }
            else
            {
                lblSessionStatus.Text = "Sesja KSeF: nieaktywna";
                lblSessionStatus.BackColor = System.Drawing.Color.FromArgb(192, 0, 0);
            }
        }

        /// <summary>
        /// Only cmdBrowseInvoices depends on sign-in state here.
        /// </summary>
        private void EnableAuthenticatedButtons(bool enabled)
        {
            cmdBrowseInvoices.Enabled = enabled;
        }

        #region Synchronizacja

        /// <summary>
        /// The error codes written are 2 when sign-in fails, 3 on sync failure or exception, and 5
        /// for a partial sync with per-invoice errors. A fully successful sync writes no code here.
        /// </summary>
        private void SyncInvoicesFromConfig()
        {
            string errorFilePath = System.IO.Path.Combine(AppConstants.SignalFolder, AppConstants.SignalFileError);
            
            // The skip checkbox returns before any sign-in and writes no error code.
            if (chkPominPobieranie.Checked)
            {
                _logger.Log("Pobieranie faktur pominięte (ustawienie PominPobieranie)");
                return;
            }

            try
            {
                if (!_authService.IsTokenValid())
                {
                    lblStatus.Text = "Uwierzytelnianie...";
                    Application.DoEvents();

                    bool authOk = false;
                    // This is the same retry loop as in AutoAuthenticateOnStartup, but failure
                    // writes code 2 and returns without switching off KSeF mode.
                    for (int attempt = 1; attempt <= MAX_AUTH_RETRIES; attempt++)
                    {
                        _logger.Log("Próba uwierzytelnienia " + attempt + " z 3...");
                        Application.DoEvents();
                        if (AutoAuthenticate()) { authOk = true; _logger.Log("Uwierzytelnienie udane!"); break; }
                        _logger.Log("Próba " + attempt + " nieudana");
                        if (attempt < MAX_AUTH_RETRIES) { int waitUntil = Environment.TickCount + RETRY_DELAY_MS; while (Environment.TickCount < waitUntil) { Application.DoEvents(); System.Threading.Thread.Sleep(100); } }
                    }
                    if (!authOk)
                    {
                        lblStatus.Text = "Błąd uwierzytelniania";
                        _logger.Log("BŁĄD: Nie można się uwierzytelnić po 3 próbach");
                        WriteErrorCode(errorFilePath, "2");
                        return;
                    }
                }

                // 30 days is used when no combo item is selected.
                int syncDays = 30;
                DateTime dtTo = DateTime.Today;
                var cboItem = cboSyncDays.SelectedItem?.ToString();
                string dateTo = dtTo.ToString("yyyy-MM-dd");
                string dateFrom;
                // One combo entry selects a fixed start date instead of a day count.
                if (cboItem == "Od 01.04.2026")
                {
                    dateFrom = "2026-04-01";
                }
                else
                {
                    if (cboSyncDays.SelectedItem != null)
                    {
                        // Int32.TryParse sets syncDays to 0 when the text is not a number, so such
                        // an entry gives a range of today only; for example, "60" gives today
                        // minus 60 days.
                        Int32.TryParse(cboSyncDays.SelectedItem.ToString(), out syncDays);
                    }
                    DateTime dtFrom = DateTime.Today;
                    dtFrom = dtFrom.AddDays(-syncDays);
                    dateFrom = dtFrom.ToString("yyyy-MM-dd");
                }

                string invoiceFolder = txtSyncFolder.Text.Trim();
                if (String.IsNullOrEmpty(invoiceFolder))
                {
                    invoiceFolder = AppConstants.DefaultInFolder;
                }
                // Errors creating the folder are ignored, and a bad path then shows up as a sync
                // failure.
                try { System.IO.Directory.CreateDirectory(invoiceFolder); } catch { }

                lblStatus.Text = "Synchronizacja faktur...";
                Application.DoEvents();

                bool success = _syncService.SyncInvoices($"{dateFrom}T00:00:00Z", $"{dateTo}T23:59:59Z", invoiceFolder);

                // Jeden retry po odświeżeniu tokena lub ponownym logowaniu - gdy token wygasł
                // w trakcie synca.
                if (!success && !_authService.IsTokenValid())
                {
                    _logger.Log("Sync: Token wygasl w trakcie sync - proba refresh...");
                    // If the refresh fails, AutoAuthenticateOnStartup runs its full retry loop on
                    // the UI thread and, if every attempt fails, also switches off KSeF mode. The
                    // sync is repeated once, and only when a valid token exists afterward.
                    if (!_authService.RefreshToken().Success)
                    {
                        _logger.Log("Sync: Refresh nieudany - proba ponownego logowania...");
                        AutoAuthenticateOnStartup(); // idempotentne: gdy nadal ważny - no-op
                    }
                    if (_authService.IsTokenValid())
                    {
                        _logger.Log("Sync: Ponowne logowanie udane - ponawianie sync...");
                        success = _syncService.SyncInvoices($"{dateFrom}T00:00:00Z", $"{dateTo}T23:59:59Z", invoiceFolder);
                    }
                }

                if (success)
                {
                    // A partial sync still takes the success branch: the status shows partial and
                    // code 5 is written.
                    if (_syncService.LastSyncErrors > 0)
                    {
                        _logger.Log("Synchronizacja czesciowa: pobrano " + _syncService.LastSyncDownloaded +
                            ", pominieto " + _syncService.LastSyncSkipped + ", bledy " + _syncService.LastSyncErrors);
                        lblStatus.Text = "Status: Synchronizacja częściowa";
                        WriteErrorCode(errorFilePath, "5");
                    }
                    else
                    {
                        _logger.Log("Synchronizacja zakończona: OK");
                        lblStatus.Text = "Status: Synchronizacja zakończona";
                    }
                    
                    // Powiadomienie o zakresie ograniczonym przez platformę (limit 3 mies.)
                    if (_syncService.LastRangeWasTrimmed)
                    {
                        _logger.Log("Sync: " + _syncService.LastRangeTrimmedInfo.Replace(Environment.NewLine, " "));
                        // The trimmed-range notice overwrites the status text set just above,
                        // including the partial notice.
                        lblStatus.Text = "Status: Pobrano 3 miesiące (limit KSeF) — starsze faktury pobierz etapami";
                        try
                        {
                            // The tray manager may be null, and any toast error is ignored so it
                            // cannot turn a successful sync into an error.
                            _trayManager?.ShowToast("KSeF — zakres skrócony do 3 miesięcy", _syncService.LastRangeTrimmedInfo, "", "");
                        }
                        catch { }
                    }
                }
                else
                {
                    _logger.Log("Błąd synchronizacji");
                    lblStatus.Text = "Status: Błąd synchronizacji";
                    WriteErrorCode(errorFilePath, "3");
                }
            }
            catch (Exception ex)
            {
                // Any exception in sign-in, date handling or sync ends here and writes code 3.
                lblStatus.Text = "Błąd synchronizacji";
                _logger.Log($"BŁĄD cmdSync: {ex.Message}");
                WriteErrorCode(errorFilePath, "3");
            }
        }
        
        #endregion
    }
}
