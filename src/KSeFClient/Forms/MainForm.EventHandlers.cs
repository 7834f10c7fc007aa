/*
 * Handles the main window's user actions and its periodic timers: manual authentication with a
 * KSeF token, settings checkboxes saved to the registry or the ini file, and polling of a signal
 * folder where command files drive unattended work. The signal timer checks the close, show,
 * offline-QR and sync command files in a fixed priority order. A sync command goes through
 * ProcessSignalFile, which loads the per-NIP profile, validates it, authenticates again when
 * needed, uploads outgoing invoices in a batch and then downloads purchase invoices, reporting
 * back through done and error command files that carry numeric codes. Shared state lives in
 * AppState.Instance (Config, CurrentProfileNIP, SyncInProgress), and m_IsLoading stops change
 * handlers from writing while controls are filled in by code.
 */
using System;
using System.IO;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;
using KSeFClient.Models;
using KSeFClient.Infrastructure;
using KSeFClient.Services;
using KSeFClient.Constants;

namespace KSeFClient.Forms
{
    public partial class MainForm : Form
    {
        #region Event Handlers - Connection

        /// <summary>
        /// Manual login. It validates and cleans the token, points the shared config at the NIP and
        /// environment shown in the form, loads public keys, fetches a challenge, and then
        /// exchanges the token plus the challenge for an access token. That access token is stored
        /// in the AppState config with an absolute expiry. Each failure path logs and returns
        /// without throwing, and any unexpected exception is caught and only logged.
        /// </summary>
        private void cmdAuthenticate_Click(Object sender, System.EventArgs e)
        {
            try
            {
                // Validate token
                if (String.IsNullOrEmpty(txtToken.Text) || IsTokenPlaceholder(txtToken.Text))
                {
                    MessageBox.Show("Wprowadź token KSeF!", "KSeF Client", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Auto-clean token: remove whitespace, new lines, tabs
                String cleanedToken = txtToken.Text.Trim().Replace("\r", "").Replace("\n", "").Replace("\t", "").Replace(" ", "");
                // A cleaned token under 20 characters is rejected as probably truncated, before
                // any network call is made.
                if (cleanedToken.Length < 20)
                {
                    _logger.Log("BŁĄD: Token jest za krótki (" + cleanedToken.Length + " znaków). Upewnij się, że skopiowałeś caly token!");
                    MessageBox.Show("Token jest za krótki (" + cleanedToken.Length + " znaków).\r\nUpewnij się, że skopiowałeś CALY token z portalu KSeF.", "KSeF Client", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // The text box is rewritten only when cleaning changed something, so it then shows
                // exactly the token that will be sent.
                if (cleanedToken != txtToken.Text)
                {
                    txtToken.Text = cleanedToken;
                    _logger.Log("Token wyczyszczony z białych znaków/enterów.");
                }

                _logger.Log("Rozpoczynam uwierzytelnianie...");
                _logger.Log("Długość tokena: " + cleanedToken.Length + " znaków");

                // Configure auth service
                KSeFConfig config = AppState.Instance.Config;
                // ParseIdentifier splits the typed identifier into a value and a mode. Both go
                // into the shared config, which the timers and ProcessSignalFile read later.
                var identity = NipValidator.ParseIdentifier(txtNIP.Text.Trim());
                config.NIP = identity.Value;
                config.IdentifierType = identity.Mode;
                config.BaseUrl = GetSelectedEnvironmentUrl();

                // Initialize runs only after NIP, identifier type and BaseUrl are set, so the
                // service works against the environment currently selected.
                _authService.Initialize(config);

                // Log environment
                _logger.Log("Srodowisko API: " + config.BaseUrl);

                // Get auth challenge
                _logger.Log("Pobieranie auth challenge...");

                // Public keys must be loaded before the challenge step. On failure only the log
                // records it; the status label stays as it was.
                if (!_authService.LoadPublicKeys())
                {
                    _logger.Log("BŁĄD: Nie udało się pobrać kluczy publicznych");
                    return;
                }

                // The challenge is requested with the fixed context "nip", whatever identifier
                // mode was parsed above.
                var challenge = _authService.GetAuthChallenge("nip");
                if (challenge == null || !challenge.Success)
                {
                    _logger.Log("========================================");
                    _logger.Log("BŁĄD POBIERANIA CHALLENGE!");
                    if (challenge != null)
                    {
                        _logger.Log("Kod: " + challenge.ErrorCode);
                        _logger.Log("Szczegoly: " + challenge.ErrorMessage);
                    }
                    _logger.Log("========================================");
                    if (challenge != null)
                    {
                        // At most one hint is logged. It is chosen first from the message text and
                        // then from the error code.
                        if (!String.IsNullOrEmpty(challenge.ErrorMessage) && challenge.ErrorMessage.Contains("połączenie"))
                            _logger.Log("WSKAZÓWKA: Sprawdź połączenie internetowe.");
                        else if (challenge.ErrorCode == "400" || challenge.ErrorCode == "21405")
                            _logger.Log("WSKAZÓWKA: Sprawdź poprawność NIP: " + txtNIP.Text);
                    }
                    lblStatus.Text = "Status: Błąd pobierania challenge";
                    return;
                }

                // Only the first 20 characters of the challenge reach the log.
                _logger.Log("Challenge: " + (challenge.Challenge.Length > 20 ? challenge.Challenge.Substring(0, 20) + "..." : challenge.Challenge));
                _logger.Log("Timestamp: " + challenge.Timestamp);

                _logger.Log("Uwierzytelnianie tokenem KSeF...");

                var result = _authService.AuthenticateWithToken(cleanedToken, challenge);

                if (result != null && result.Success && !String.IsNullOrEmpty(result.AccessToken))
                {
                    _logger.Log("SUKCES! Uwierzytelnienie zakonczone.");
                    // The access token is cut to 30 characters in the log, so the full value is
                    // never written there.
                    _logger.Log("Access Token: " + (result.AccessToken.Length > 30 ? result.AccessToken.Substring(0, 30) + "..." : result.AccessToken));
                    _logger.Log("Token wygasa za: " + result.ExpiresIn + " sekund");

                    config.AccessToken = result.AccessToken;
                    // ExpiresIn is in seconds and is turned into absolute local time; for example,
                    // 900 gives now plus 15 minutes. tmrTokenCheck_Tick later compares against
                    // this value.
                    config.TokenExpiry = DateTime.Now.AddSeconds(result.ExpiresIn);
                    // Recording the profile NIP makes later environment switches save tokens into
                    // that NIP's ini section.
                    AppState.Instance.CurrentProfileNIP = config.NIP;

                    lblStatus.Text = "Status: Uwierzytelniono jako NIP " + txtNIP.Text;
                    UpdateStatusLabels();
                    SaveCurrentConfig();
                }
                else
                {
                    _logger.Log("========================================");
                    _logger.Log("BŁĄD UWIERZYTELNIANIA!");
                    if (result != null)
                    {
                        _logger.Log("Kod: " + result.ErrorCode);
                        _logger.Log("Szczegoly: " + result.ErrorMessage);
                        string errMsg = result.ErrorMessage ?? "";
                        // Hints are checked in order: "token" (case-insensitive), then connection
                        // or server words, then NIP. A message that mentions both "token" and
                        // "NIP" therefore gets only the token hint.
                        if (errMsg.IndexOf("token", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            _logger.Log("WSKAZÓWKA: Sprawdź czy token jest aktualny i prawidlowy.");
                            _logger.Log("           Możesz wygenerować nowy token w portalu KSeF.");
                        }
                        else if (errMsg.Contains("połączenie") || errMsg.Contains("serwer"))
                        {
                            _logger.Log("WSKAZÓWKA: Sprawdź połączenie internetowe.");
                            _logger.Log("           Sprawdz czy serwer KSeF jest dostepny.");
                        }
                        else if (errMsg.Contains("NIP") || result.ErrorCode == "21405")
                            _logger.Log("WSKAZÓWKA: Sprawdź poprawność NIP.");
                    }
                    _logger.Log("========================================");
                    lblStatus.Text = "Status: Błąd uwierzytelniania";
                    UpdateStatusLabels();
                }
            }
            catch (Exception ex)
            {
                _logger.Log("BŁĄD: " + ex.Message);
            }
        }

        /// <summary>
        /// Opens the invoice list modally and hands it the same service instances this form uses.
        /// The using block disposes the dialog once it closes.
        /// </summary>
        private void cmdBrowseInvoices_Click(Object sender, System.EventArgs e)
        {
            using (var listForm = new InvoiceListForm())
            {
                listForm.SetServices(_invoiceService, _correctionService, _sessionService, _configService, _fileService, _logger);
                listForm.ShowDialog(this);
            }
        }

        private void cmdCopyLog_Click(Object sender, System.EventArgs e)
        {
            // The length check also keeps an empty string away from Clipboard.SetText, which
            // throws on empty text.
            if (txtLog.Text.Length > 0)
            {
                Clipboard.Clear();
                Clipboard.SetText(txtLog.Text);
                MessageBox.Show("Log skopiowany do schowka!", "KSeF Client", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                MessageBox.Show("Log jest pusty.", "KSeF Client", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        #endregion

        #region Timer

        /// <summary>
        /// Handles one command per tick at most. Close beats show, and both return at once. Then an
        /// ActiveNIP change is applied, the offline QR signal is checked, and only if none of these
        /// returned is ksef.cmd processed. Exceptions are logged so the timer keeps running.
        /// </summary>
        private void tmrSignalCheck_Tick(Object sender, System.EventArgs e)
        {
            try
            {
                // Check for close.cmd
                if (_signalService.SignalFileExists(AppConstants.SignalFileClose))
                {
                    // The file is deleted before the app exits, so the close request is not picked
                    // up again on the next start.
                    _signalService.DeleteSignalFile(AppConstants.SignalFileClose);
                    _logger.Log("Timer: Wykryto close.cmd - zamykam aplikację dla aktualizacji");
                    ExitApplication();
                    return;
                }

                // Check for show.cmd
                if (_signalService.SignalFileExists(AppConstants.SignalFileShow))
                {
                    // Deleted first so the window is not shown again on every following tick.
                    _signalService.DeleteSignalFile(AppConstants.SignalFileShow);
                    _logger.Log("Timer: Wykryto show.cmd - pokazuje okno ustawień");
                    ShowMainWindow();
                    return;
                }

                // Check ActiveNIP change
                string activeNIP = NipValidator.NormalizeNIP(IniFileHelper.ReadValue(AppConstants.ConfigSection, "ActiveNIP", "", AppConstants.ConfigFile));
                // MainForm_Load records the start-up value. A tick reloads the profile only when
                // the value changes to another non-empty NIP; a value cleared in the ini is
                // ignored.
                if (!string.IsNullOrEmpty(activeNIP) && activeNIP != _lastActiveNIP)
                {
                    _lastActiveNIP = activeNIP;
                    AppState.Instance.CurrentProfileNIP = activeNIP;
                    LoadConfigForNIP(activeNIP);
                    // The session NIP follows the loaded profile (as in LoadConfiguration), so the
                    // previous NIP's token no longer counts as valid and the timers log in again.
                    AppState.Instance.Config.NIP = NipValidator.ParseIdentifier(txtNIP.Text.Trim()).Value;
                    // The change is logged after the profile is reloaded and the session NIP is
                    // updated.
                    _logger.Log("Timer: ActiveNIP zmieniony na " + activeNIP);
                }

                // The "checking folder" line is logged only in KSeF mode, and at most once a
                // minute. The MinValue test covers the first tick, before any log time is
                // recorded.
                if (chkKSeFMode.Checked && ((DateTime.Now - _lastSignalLogTime).TotalSeconds > 60 || _lastSignalLogTime == DateTime.MinValue))
                {
                    _logger.Log("Timer: Sprawdzam signal folder...");
                    _lastSignalLogTime = DateTime.Now;
                }

                // Check for qr_offline.cmd
                if (_signalService.SignalFileExists(AppConstants.SignalFileQrOffline))
                {
                    // The offline QR signal takes precedence: if ksef.cmd also exists, it waits
                    // for a later tick.
                    ProcessQrOfflineSignal();
                    return;
                }

                // Check for main signal (ksef.cmd)
                if (!_signalService.SignalFileExists(AppConstants.SignalFileSync))
                    return;

                _logger.Log("Timer: Wykryto plik ksef.cmd - przetwarzam...");
                // ProcessSignalFile deletes ksef.cmd itself after reading it.
                ProcessSignalFile();
            }
            catch (Exception ex)
            {
                _logger.Log("BŁĄD TIMERA: " + ex.Message);
            }
        }

        /// <summary>
        /// Keeps the session token alive. The handler counts ticks and acts only when the counter
        /// reaches TOKEN_CHECK_MINUTES. It does nothing during a sync, outside KSeF mode, or when
        /// no usable auth method is configured.
        /// </summary>
        private void tmrTokenCheck_Tick(Object sender, System.EventArgs e)
        {
            try
            {
                // Run only every 5th tick
                if (++_tokenCheckTicks < TOKEN_CHECK_MINUTES)
                    return;
                // The counter is reset before the skip checks, so a skipped check still waits a
                // full period before the next try.
                _tokenCheckTicks = 0;

                if (AppState.Instance.SyncInProgress)
                    return;

                if (!chkKSeFMode.Checked)
                    return;

                // Skip silent token check when no usable auth method is set up
                if (!HasUsableAuthMethod())
                    return;

                KSeFConfig config = AppState.Instance.Config;

                // Sprawdź czy token wkrótce wygaśnie (5 min przed końcem)
                if (!String.IsNullOrEmpty(config.AccessToken))
                {
                    // The cast truncates toward zero. With 5 minutes 59 seconds left the value is
                    // 5 and a refresh starts; an expired token gives zero or less and also
                    // triggers one.
                    long minLeft = (long)(config.TokenExpiry - DateTime.Now).TotalMinutes;
                    if (minLeft <= 5)
                    {
                        _logger.Log("Timer: Token wygasa za " + minLeft + " min - proba odswiezenia...");
                        lblStatus.Text = "Status: Odświeżanie tokena...";
                        // DoEvents lets the status label repaint before the blocking refresh call.
                        Application.DoEvents();

                        // If the refresh fails, the fallback order is a new login with a real
                        // typed token first. Without one, the certificate callback runs if it is
                        // registered; nothing else is tried.
                        var refreshResult = _authService.RefreshToken();
                        if (!refreshResult.Success)
                        {
                            _logger.Log("Timer: Refresh nieudany - proba ponownego logowania...");

                            if (!String.IsNullOrEmpty(txtToken.Text.Trim()) && !IsTokenPlaceholder(txtToken.Text))
                            {
                                AutoAuthenticateOnStartup();
                            }
                            else if (_authService.CertReAuthCallback != null)
                            {
                                _authService.CertReAuthCallback();
                            }
                        }

                        UpdateStatusLabels();
                    }
                }
                else if (!String.IsNullOrEmpty(txtToken.Text.Trim()) && !IsTokenPlaceholder(txtToken.Text) && !_authService.IsTokenValid())
                {
                    _logger.Log("Timer: Brak waznego tokena sesji - automatyczne logowanie...");
                    AutoAuthenticateOnStartup();
                }
            }
            catch (Exception ex)
            {
                _logger.Log("BŁĄD tmrTokenCheck: " + ex.Message);
            }
        }

        /// <summary>
        /// On every second tick, and only outside a running sync and in KSeF mode, invoices still
        /// in PROCESSING state are checked again.
        /// </summary>
        private void tmrProcessingCheck_Tick(Object sender, System.EventArgs e)
        {
            try
            {
                // Run only every 2nd tick
                if (++_processingCheckTicks < 2)
                    return;
                // The counter is reset before the skip checks, as in tmrTokenCheck_Tick.
                _processingCheckTicks = 0;

                if (AppState.Instance.SyncInProgress)
                    return;

                if (!chkKSeFMode.Checked)
                    return;

                _logger.Log("Timer: Sprawdzam statusy faktur PROCESSING...");
                CheckAndUpdateProcessingInvoices();
            }
            catch (Exception ex)
            {
                _logger.Log("BŁĄD tmrProcessingCheck: " + ex.Message);
            }
        }

        #endregion

        #region Event Handlers - Settings

        /// <summary>
        /// Swaps environment-specific tokens. The token in the box is saved as Token_&lt;old
        /// environment&gt; in the current profile's NIP section, or in the global section when no
        /// profile is set. The token for the new environment is then loaded, or the box is cleared
        /// and instructions are shown. m_PrevEnvIndex tracks which environment the box's token
        /// belongs to.
        /// </summary>
        private void cboEnvironment_SelectedIndexChanged(Object sender, System.EventArgs e)
        {
            if (m_IsLoading) return;

            // Selecting the same item again does nothing, so a stored token is not rewritten.
            if (cboEnvironment.SelectedIndex == m_PrevEnvIndex)
                return;

            try
            {
                string oldEnvName = GetEnvNameByIndex(m_PrevEnvIndex);
                string newEnvName = GetEnvNameByIndex(cboEnvironment.SelectedIndex);
                string portalUrl = GetPortalUrl(cboEnvironment.SelectedIndex);

                // Zapisz obecny token dla OLD środowiska (in NIP_xxx section if logged in)
                string currentToken = txtToken.Text.Trim();
                // An empty box or placeholder text is never saved, so a token already stored for
                // the old environment is kept.
                if (!String.IsNullOrEmpty(currentToken) && !IsTokenPlaceholder(currentToken))
                {
                    string profileNip = AppState.Instance.CurrentProfileNIP;
                    string section = !String.IsNullOrEmpty(profileNip) ? _configService.GetConfigSectionForNIP(profileNip) : AppConstants.ConfigSection;
                    IniFileHelper.WriteValue(section, "Token_" + oldEnvName, currentToken, AppConstants.ConfigFile);
                }

                // Wczytaj token dla NEW środowiska (from NIP_xxx section if logged in)
                string newToken = _configService.GetTokenForEnv(newEnvName, AppState.Instance.CurrentProfileNIP);

                if (!String.IsNullOrEmpty(newToken))
                {
                    txtToken.Text = newToken;
                    txtToken.ForeColor = SystemColors.WindowText;
                    _logger.Log("Przełączono na środowisko " + newEnvName + " - token wczytany z konfiguracji");
                }
                else
                {
                    txtToken.Text = "";
                    txtToken.ForeColor = SystemColors.WindowText;
                    MessageBox.Show("Przełączyłeś na środowisko " + newEnvName + ".\r\n\r\nBrak zapisanego tokena dla tego środowiska.\r\n\r\nAby wygenerować token:\r\n" +
                                  "1. Wejdź na portal: " + portalUrl + "\r\n" +
                                  "2. Zaloguj się profilem zaufanym, e-dowodem lub certyfikatem\r\n" +
                                  "3. Przejdź do: Tokeny -> Generuj token\r\n" +
                                  "4. Skopiuj token i wklej w pole powyżej\r\n\r\n" +
                                  "WAŻNE: Token z innego środowiska NIE zadziała!",
                                  "KSeF Client - Nowy token wymagany", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    _logger.Log("-------------------------------------------");
                    _logger.Log("PRZELACZONO NA SRODOWISKO: " + newEnvName);
                    _logger.Log("BRAK TOKENA - wymagane wygenerowanie nowego");
                    _logger.Log("Portal: " + portalUrl);
                    _logger.Log("-------------------------------------------");
                }

                // Updated both here and in the catch, so the next switch never saves the token
                // under the name of an environment that is no longer selected.
                m_PrevEnvIndex = cboEnvironment.SelectedIndex;
                // Auth settings are reloaded after the index update, so they are read for the new
                // environment.
                LoadAuthSettings();
            }
            catch (Exception ex)
            {
                m_PrevEnvIndex = cboEnvironment.SelectedIndex;
                _logger.Log("BŁĄD cboEnvironment: " + ex.Message);
            }
        }

        /// <summary>
        /// Clears the placeholder when the box gets focus so the user types into an empty field.
        /// The hosting panel is repainted in either case.
        /// </summary>
        private void txtToken_Enter(Object sender, System.EventArgs e)
        {
            if (IsTokenPlaceholder(txtToken.Text))
            {
                txtToken.Text = "";
                txtToken.ForeColor = Color.Black;
            }
            pnlToken.Invalidate();
        }

        /// <summary>
        /// Turning KSeF mode on requires a NIP and a usable auth method; otherwise the box is
        /// unchecked again and the stored mode is set to "0". Turning it on without a valid token
        /// starts a login. Turning it off with a valid token ends the session and disables the
        /// buttons that need authentication.
        /// </summary>
        private void chkKSeFMode_CheckedChanged(Object sender, System.EventArgs e)
        {
            if (m_IsLoading) return;
            // Lets other code change the checkbox without running this logic.
            if (_ignoreKSeFModeChange) return;

            try
            {
                // Detect user manual change: auto-detected, but user changed back → don't restore
                if (_modeRestore.OnUserChangedMode())
                    _logger.Log("Tryb KSeF zmieniony ręcznie - automatyczne przywracanie trybu anulowane");

                // Wymuszenie: tryb KSeF wymaga NIP i uwierzytelnienia
                // (sposób: token lub certyfikat)
                if (chkKSeFMode.Checked)
                {
                    bool nipEmpty = String.IsNullOrEmpty(txtNIP.Text.Trim());
                    bool noCredentials = !HasUsableAuthMethod();
                    if (nipEmpty || noCredentials)
                    {
                        // If this handler is subscribed to CheckedChanged, unchecking here
                        // re-enters it. That nested call runs the disabled path before this call
                        // continues to the message box.
                        chkKSeFMode.Checked = false;
                        // The mode is stored explicitly as "0", so a restart does not begin in
                        // KSeF mode.
                        WriteRegistrySetting(KSeFModeAutoRestore.Section, KSeFModeAutoRestore.ModeKey, "0");
                        string missing;
                        string credMissingTxt = "sposobu logowania (tokena albo certyfikatu)";
                        if (nipEmpty && noCredentials) missing = "brak NIP i " + credMissingTxt;
                        else if (nipEmpty) missing = "brak NIP";
                        else missing = "brak " + credMissingTxt;
                        _logger.Log("Tryb KSeF niedostepny: " + missing + ". Wypelnij dane i kliknij 'Uwierzytelnij'.");
                        MessageBox.Show("Nie można włączyć trybu KSeF - " + missing + ".\r\n\r\n" +
                            "Aby włączyć tryb KSeF:\r\n" +
                            "1. Wpisz NIP firmy\r\n" +
                            "2. Wklej token KSeF\r\n" +
                            "3. Kliknij 'Uwierzytelnij'\r\n\r\n" +
                            "Po udanym uwierzytelnieniu zaznacz 'Tryb KSeF'.",
                            "KSeF Client - Tryb KSeF niedostępny",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
                        return;
                    }
                }

                // Save config regardless of auth status
                WriteRegistrySetting(KSeFModeAutoRestore.Section, KSeFModeAutoRestore.ModeKey, chkKSeFMode.Checked ? "1" : "0");

                if (chkKSeFMode.Checked)
                {
                    _logger.Log("Tryb KSeF WLACZONY - blokada edycji/usuwania zsynchronizowanych faktur");

                    // Authenticate in KSeF mode when no valid token
                    if (!_authService.IsTokenValid())
                    {
                        // The checkbox is disabled during login so it cannot be toggled while
                        // DoEvents pumps messages.
                        chkKSeFMode.Enabled = false;
                        Application.DoEvents();
                        AutoAuthenticateOnStartup();
                        chkKSeFMode.Enabled = true;
                    }
                    else
                    {
                        _logger.Log("Tryb KSeF: Token już aktywny");
                        EnableAuthenticatedButtons(true);
                        UpdateStatusLabels();
                    }
                }
                else
                {
                    _logger.Log("Tryb KSeF WYLACZONY - brak blokad");

                    // Close active session when disabling KSeF mode
                    if (_authService.IsTokenValid())
                    {
                        _logger.Log("Tryb KSeF: Zamykanie aktywnej sesji...");
                        lblStatus.Text = "Status: Zamykanie sesji KSeF...";
                        Application.DoEvents();

                        // A false result still leaves the client disconnected; per the log text,
                        // the local session data is cleared anyway.
                        bool closed = _authService.TerminateSession();
                        if (closed)
                        {
                            _logger.Log("Sesja KSeF zamknięta pomyslnie");
                            lblStatus.Text = "Status: Sesja zamknięta";
                        }
                        else
                        {
                            _logger.Log("Ostrzeżenie: Nie udało się zamknąć sesji (dane wyczyszczone lokalnie)");
                            lblStatus.Text = "Status: Rozłączono";
                        }

                        UpdateStatusLabels();

                        // Disable auth-required buttons after closing session
                        EnableAuthenticatedButtons(false);
                    }
                }
            }
            catch (Exception ex)
            {
                // Re-enables the checkbox in case the exception came while it was disabled for
                // login.
                chkKSeFMode.Enabled = true;
                _logger.Log("BŁĄD chkKSeFMode_Click: " + ex.Message);
            }
        }

        /// <summary>
        /// Each filter handler stores a "1" or "0" flag in the registry settings and logs the new
        /// state. m_IsLoading prevents writes while the form fills its controls.
        /// </summary>
        private void chkWysylajZagraniczne_CheckedChanged(Object sender, System.EventArgs e)
        {
            if (m_IsLoading) return;
            WriteRegistrySetting("Filtrowanie", "WysylajZagraniczne", chkWysylajZagraniczne.Checked ? "1" : "0");
            _logger.Log(chkWysylajZagraniczne.Checked ? "Filtrowanie: faktury zagraniczne beda wysylane do KSeF" : "Filtrowanie: faktury zagraniczne NIE beda wysylane do KSeF");
        }

        private void chkWysylajPrywatne_CheckedChanged(Object sender, System.EventArgs e)
        {
            if (m_IsLoading) return;
            WriteRegistrySetting("Filtrowanie", "WysylajPrywatne", chkWysylajPrywatne.Checked ? "1" : "0");
            _logger.Log(chkWysylajPrywatne.Checked ? "Filtrowanie: faktury do osob prywatnych beda wysylane do KSeF" : "Filtrowanie: faktury do osob prywatnych NIE beda wysylane do KSeF");
        }

        private void chkOgraniczNazwa_CheckedChanged(Object sender, System.EventArgs e)
        {
            if (m_IsLoading) return;
            WriteRegistrySetting("Konfiguracja", "OgraniczDlugoscNazwy", chkOgraniczNazwa.Checked ? "1" : "0");
            _logger.Log(chkOgraniczNazwa.Checked ? "Ograniczenie dlugosci nazwy do 256 znakow: WLACZONE" : "Ograniczenie dlugosci nazwy do 256 znakow: WYLACZONE");
        }

        private void chkWyciszKomunikaty_CheckedChanged(Object sender, System.EventArgs e)
        {
            if (m_IsLoading) return;
            WriteRegistrySetting("Konfiguracja", "WyciszKomunikaty", chkWyciszKomunikaty.Checked ? "1" : "0");
            _logger.Log(chkWyciszKomunikaty.Checked ? "Wyciszenie komunikatow o bledach: WLACZONE (faktury pomijane automatycznie jak przy NIE)" : "Wyciszenie komunikatow o bledach: WYLACZONE (fvat2026 bedzie pytal Tak/Nie/Anuluj)");
        }

        /// <summary>
        /// ProcessSignalFile reads this checkbox and skips the batch upload step when it is
        /// checked.
        /// </summary>
        private void chkPominWysylke_CheckedChanged(Object sender, System.EventArgs e)
        {
            if (m_IsLoading) return;
            WriteRegistrySetting("Filtrowanie", "PominWysylke", chkPominWysylke.Checked ? "1" : "0");
            _logger.Log(chkPominWysylke.Checked ? "Ustawienie: wysyłka faktur do KSeF POMINIĘTA (tylko pobieranie)" : "Ustawienie: wysyłka faktur do KSeF WŁĄCZONA");
        }

        /// <summary>
        /// ProcessSignalFile reads this checkbox and skips the purchase download step when it is
        /// checked.
        /// </summary>
        private void chkPominPobieranie_CheckedChanged(Object sender, System.EventArgs e)
        {
            if (m_IsLoading) return;
            WriteRegistrySetting("Filtrowanie", "PominPobieranie", chkPominPobieranie.Checked ? "1" : "0");
            _logger.Log(chkPominPobieranie.Checked ? "Ustawienie: pobieranie faktur z KSeF POMINIĘTE (tylko wysyłka)" : "Ustawienie: pobieranie faktur z KSeF WŁĄCZONE");
        }

        /// <summary>
        /// Auto sync is set up again from the new checkbox state.
        /// </summary>
        private void chkAutoSync_CheckedChanged(Object sender, System.EventArgs e)
        {
            if (m_IsLoading) return;
            InitAutoSync();
        }

        /// <summary>
        /// Unlike the registry-backed settings, this flag goes to the ini section of the NIP
        /// currently typed, so each company keeps its own value.
        /// </summary>
        private void chkPobierajSprzedazowe_CheckedChanged(Object sender, System.EventArgs e)
        {
            if (m_IsLoading) return;
            string nip = NipValidator.NormalizeNIP(txtNIP.Text.Trim());
            string section = _configService.GetConfigSectionForNIP(nip);
            IniFileHelper.WriteValue(section, "DownloadSubject1", chkPobierajSprzedazowe.Checked ? "1" : "0", AppConstants.ConfigFile);
            _logger.Log(chkPobierajSprzedazowe.Checked ? "Ustawienie: pobieranie faktur sprzedazowych (Subject1) WLACZONE - sekcja [" + section + "]" : "Ustawienie: pobieranie faktur sprzedazowych (Subject1) WYLACZONE - sekcja [" + section + "]");
        }

        /// <summary>
        /// Reads the per-NIP value and falls back to the global section when it is empty. Only "1"
        /// counts as checked, so a value missing in both places leaves the box unchecked.
        /// </summary>
        private void LoadDownloadSubject1Checkbox()
        {
            try
            {
                string nip = NipValidator.NormalizeNIP(txtNIP.Text.Trim());
                string section = _configService.GetConfigSectionForNIP(nip);
                // Odczyt: section > fallback [KSeF]
                string val = IniFileHelper.ReadValue(section, "DownloadSubject1", "", AppConstants.ConfigFile);
                if (string.IsNullOrEmpty(val) && section != AppConstants.ConfigSection)
                    val = IniFileHelper.ReadValue(AppConstants.ConfigSection, "DownloadSubject1", "", AppConstants.ConfigFile);
                // m_IsLoading is raised around the assignment so
                // chkPobierajSprzedazowe_CheckedChanged does not write the loaded value back. The
                // previous value is restored so this also works inside a larger load.
                bool oldIsLoading = m_IsLoading;
                m_IsLoading = true;
                chkPobierajSprzedazowe.Checked = (val == "1");
                m_IsLoading = oldIsLoading;
            }
            catch { }
        }

        #endregion

        #region Signal Processing

        /// <summary>
        /// Runs the ksef.cmd command. Only SYNC does work; any other command is read, logged and
        /// deleted. SYNC checks, in order: NIP match (error 4), configuration (error 1), folders,
        /// and session validity with retried login (error 2). It then takes a busy lock and either
        /// hands over to sales-scope processing or does batch upload followed by purchase download.
        /// done.cmd is written unless error.cmd exists, and any exception writes code 3.
        /// </summary>
        private void ProcessSignalFile()
        {
            string errorFile = System.IO.Path.Combine(AppConstants.SignalFolder, AppConstants.SignalFileError);
            string doneFile = System.IO.Path.Combine(AppConstants.SignalFolder, AppConstants.SignalFileDone);
            string ksefFile = _signalService.GetSignalFilePath(AppConstants.SignalFileSync);

            try
            {
                // Parse signal file - odczytaj NIP z ksef.cmd
                Dictionary<String, String> signalData = _signalService.ParseSignalFile(ksefFile);
                // If ParseSignalFile leaves out a key, the dictionary indexer throws and the catch
                // writes code 3. Command is upper-cased, so "sync" also matches.
                string command = signalData["Command"].Trim().ToUpperInvariant(); // Normalize command (uppercase)
                string currentProfileNIP = NipValidator.NormalizeNIP(signalData["NIP"]);
                AppState.Instance.CurrentProfileNIP = currentProfileNIP;
                if (!string.IsNullOrEmpty(currentProfileNIP))
                    _logger.Log("Timer: Tryb per-NIP, profil: " + currentProfileNIP);

                // Delete signal file early (before long operations)
                try { System.IO.File.Delete(ksefFile); } catch { }

                // By this point the signal file is already deleted, so a long run is not started a
                // second time by the next tick.
                _logger.Log("Timer: Komenda odczytana: " + command);

                if (command == "SYNC")
                {
                    // A signal without a NIP forces the default folders into the form before any
                    // profile logic runs.
                    if (string.IsNullOrEmpty(currentProfileNIP))
                    {
                        txtSyncFolder.Text = AppConstants.DefaultInFolder;
                        txtBatchFolder.Text = AppConstants.DefaultOutFolder;
                        txtUpoFolder.Text = AppConstants.DefaultUpoFolder;
                        _logger.Log("Sygnal bez NIP= (fvat2026 START) - wymuszono sciezki bez NIP");
                    }

                    // Per-NIP: wczytaj config z [KSeF_NIP] (token, env, NIP)
                    if (!string.IsNullOrEmpty(currentProfileNIP))
                        LoadConfigForNIP(currentProfileNIP);

                    // Zabezpieczenie: jeśli sygnał z NIP, to musi zgadzać się z wczytanym config
                    if (!string.IsNullOrEmpty(currentProfileNIP) && txtNIP.Text.Trim() != currentProfileNIP.Trim())
                    {
                        // The compare is exact after trimming. If the loaded profile does not put
                        // the same NIP into txtNIP, code 4 is written and nothing else runs.
                        _logger.Log("BŁĄD: NIP w konfiguracji (" + txtNIP.Text + ") nie zgadza się z NIP firmy (" + currentProfileNIP + ")");
                        WriteErrorCode(errorFile, "4");
                        _logger.Log("Utworzono error.cmd z kodem 4 (niezgodność NIP)");
                        return;
                    }

                    // Walidacja konfiguracji uwierzytelniania
                    if (!IsConfigurationValid())
                    {
                        _logger.Log("BŁĄD: Brak prawidłowej konfiguracji dla NIP=" + currentProfileNIP +
                            " - Token pusty lub brak sekcji [KSeF_" + currentProfileNIP + "]");
                        WriteErrorCode(errorFile, "1");
                        _logger.Log("Utworzono error.cmd z kodem 1 (brak konfiguracji)");
                        return;
                    }

                    // Uses the profile's folder set, falling back to the global set when it is
                    // null or empty.
                    Dictionary<String, String> folders = _configService.GetFoldersForNIP(currentProfileNIP);
                    if (folders == null || folders.Count == 0) folders = _configService.GetFoldersForNIP("");

                    // Mantis #9146: subfolder jest identyfikatorem wyboru firmy.
                    // Gdy NIP z [KSeF] istnieje i pliki sa pod <basefolder>\<NIP>\out\,
                    // a primary folder jest pusty, przelaczamy sie na subfolder odpowiadajacy NIP-owi.
                    if (string.IsNullOrEmpty(currentProfileNIP))
                    {
                        // Applies only to a signal without a NIP. If the primary out folder is
                        // missing or has no .xml files, the global NIP is tried; it must be
                        // exactly 10 characters after normalizing. If <BaseFolder>\<NIP>\out holds
                        // .xml files, processing switches to that NIP's profile and folders.
                        string primaryOut = folders.ContainsKey("OutFolder") ? folders["OutFolder"] : "";
                        bool primaryEmpty = string.IsNullOrEmpty(primaryOut)
                            || !System.IO.Directory.Exists(primaryOut)
                            || System.IO.Directory.GetFiles(primaryOut, "*.xml").Length == 0;
                        if (primaryEmpty)
                        {
                            string nipFromGlobal = NipValidator.NormalizeNIP(
                                IniFileHelper.ReadValue(AppConstants.ConfigSection, "NIP", "", AppConstants.ConfigFile));
                            if (nipFromGlobal.Length == 10)
                            {
                                string nipSubFolder = System.IO.Path.Combine(AppConstants.BaseFolder, nipFromGlobal, "out");
                                if (System.IO.Directory.Exists(nipSubFolder) &&
                                    System.IO.Directory.GetFiles(nipSubFolder, "*.xml").Length > 0)
                                {
                                    _logger.Log("Mantis #9146 fallback: primary '" + primaryOut + "' pusty, przelaczam na '" + nipSubFolder + "' (NIP z [KSeF])");
                                    currentProfileNIP = nipFromGlobal;
                                    AppState.Instance.CurrentProfileNIP = nipFromGlobal;
                                    folders = _configService.GetFoldersForNIP(nipFromGlobal);
                                }
                            }
                        }
                    }

                    // Runs after any fallback switch, so the folders created belong to the final
                    // profile.
                    _configService.EnsureFoldersForNIP(currentProfileNIP);

                    // Configure session for current command execution (do NOT reload full config)
                    KSeFConfig config = AppState.Instance.Config;
                    // NIP z GUI = identyfikator firmy
                    var identity = NipValidator.ParseIdentifier(txtNIP.Text.Trim());
                    // The session identity comes from the form, not from the signal, after the NIP
                    // match check above.
                    config.NIP = identity.Value;
                    config.IdentifierType = identity.Mode;

                    // Ustaw URL środowiska przed użyciem usługi uwierzytelniania
                    config.BaseUrl = GetSelectedEnvironmentUrl();
                    _authService.Initialize(config);
                    // Sprawdź token oraz zgodność NIP i środowiska sesji
                    bool sessionMatches = _authService.IsTokenValid()
                        && string.Equals(config.TokenNIP ?? "",
                                         NipValidator.ParseIdentifier(txtNIP.Text.Trim()).Value,
                                         StringComparison.Ordinal)
                        && string.Equals(config.TokenBaseUrl ?? "",
                                         GetSelectedEnvironmentUrl(),
                                         StringComparison.OrdinalIgnoreCase);
                    // The existing token is reused only if it is valid and was issued for the same
                    // NIP (ordinal compare) and the same environment URL (case-insensitive). Any
                    // mismatch forces a new login.
                    if (!sessionMatches)
                    {
                        _logger.Log("Token nieaktualny - ponowne uwierzytelnianie...");

                        // Auto-uwierzytelnianie z małym opóźnieniem i ponownymi próbami
                        bool authSuccess = false;
                        // Makes up to MAX_AUTH_RETRIES login attempts and waits RETRY_DELAY_MS
                        // between failures, but not after the last one.
                        for (int attempt = 1; attempt <= MAX_AUTH_RETRIES; attempt++)
                        {
                            _logger.Log("Próba uwierzytelnienia " + attempt + " z 3...");
                            Application.DoEvents();
                            authSuccess = AutoAuthenticate();
                            if (authSuccess)
                            {
                                _logger.Log("Uwierzytelnienie udane!");
                                break;
                            }
                            _logger.Log("Próba " + attempt + " nieudana");
                            if (attempt < MAX_AUTH_RETRIES)
                            {
                                // The wait pumps messages every 100 ms so the window stays
                                // responsive during the delay.
                                int delayEnd = Environment.TickCount + RETRY_DELAY_MS;
                                while (Environment.TickCount < delayEnd)
                                {
                                    Application.DoEvents();
                                    System.Threading.Thread.Sleep(100);
                                }
                            }
                        }

                        if (!authSuccess)
                        {
                            _logger.Log("BŁĄD: Nie można uwierzytelnić po 3 próbach dla NIP=" + currentProfileNIP);
                            WriteErrorCode(errorFile, "2");
                            _logger.Log("Utworzono error.cmd z kodem 2 (błąd uwierzytelniania)");
                            return;
                        }
                    }
                    else
                    {
                        _logger.Log("Token OK - sesja wazna");
                    }

                    // The lock is taken only after authentication succeeds. The batch error path
                    // and the normal end release it here; the sales branch hands over to
                    // ProcessSalesScope.
                    _signalService.CreateBusyLock();

                    // Handle scope for selected stream
                    if (signalData["Scope"] == "SALES")
                    {
                        ProcessSalesScope(signalData, folders, errorFile, doneFile);
                        return;
                    }

                    bool batchOk = false;

                    // 1. BATCH - first (check before sync)
                    if (!chkPominWysylke.Checked)
                    {
                        _logger.Log("=== WYSYLKA BATCH FAKTUR SPRZEDAZOWYCH ===");
                        string outFolder = folders.ContainsKey("OutFolder") ? folders["OutFolder"] : "";
                        string infoFolder = folders.ContainsKey("InfoFolder") ? folders["InfoFolder"] : "";
    string errorFolder = folders.ContainsKey("ErrorFolder") ? folders["ErrorFolder"] : "";
    string archiveFolder = folders.ContainsKey("OutArchiveFolder") ? folders["OutArchiveFolder"] : "";
    string skippedFolder = folders.ContainsKey("OutSkippedFolder") ? folders["OutSkippedFolder"] : "";
                        string envName = GetSelectedEnvironmentName();
                        bool rejectForeign = !chkWysylajZagraniczne.Checked;
                        bool rejectPrivate = !chkWysylajPrywatne.Checked;
                        // One particular cboSyncDays item switches the upload to the newer minimum
                        // status date.
                        bool useNewMinStatusDate = cboSyncDays.SelectedItem?.ToString() == "Od 01.04.2026";

                        // An empty out folder skips the upload silently, and batchOk stays false.
                        if (!string.IsNullOrEmpty(outFolder))
                        {
                            string batchReferenceId = _syncService.BatchUploadFromFolder(outFolder, infoFolder, errorFolder, archiveFolder, skippedFolder, envName, rejectForeign, rejectPrivate, useNewMinStatusDate);
                            // A non-empty result that does not start with "ERROR" counts as
                            // success. A result starting with "ERROR:" writes the classified error
                            // code, releases the lock and skips the download. An empty result, or
                            // one starting with "ERROR" but no colon, is neither; it continues to
                            // the download with batchOk false.
                            if (!string.IsNullOrEmpty(batchReferenceId) && !batchReferenceId.StartsWith("ERROR"))
                            {
                                _logger.Log("Batch: Wyslano/przetworzono faktury");
                                batchOk = true;
                                UpdateStatusLabels();
                            }
                            else if (!string.IsNullOrEmpty(batchReferenceId) && batchReferenceId.StartsWith("ERROR:"))
                            {
                                // Klasyfikacja ERROR: kod error.cmd zależny od typu awarii
                                string errCode = GetSignalErrorCode(batchReferenceId);
                                _logger.Log("Batch: Blad - klasyfikacja error.cmd=" + errCode);
                                WriteErrorCode(errorFile, errCode);
                                _signalService.RemoveBusyLock();
                                return; // stop processing - don't sync invoices
                            }
                        }
                    }
                    else
                    {
                        _logger.Log("Wysylka faktur pominieta (ustawieńie PominWysylke)");
                    }

                    // 2. SYNC - then (download purchase invoices)
                    _logger.Log("=== AUTO-SYNCHRONIZACJA FAKTUR ZAKUPOWYCH ===");
                    if (!chkPominPobieranie.Checked)
                    {
                        // SyncInvoicesFromConfig may write error.cmd itself, which the checks
                        // below rely on.
                        SyncInvoicesFromConfig();
                    }
                    else
                    {
                        _logger.Log("Pobieranie faktur pominięte (ustawienie PominPobieranie)");
                    }

                    _signalService.RemoveBusyLock();

                    // Create done.cmd only if no error.cmd exists (sync may have created it on failure)
                    if (!System.IO.File.Exists(errorFile))
                    {
                        // done.cmd is written only when no error.cmd exists, so the two files are
                        // not both produced by one run.
                        WriteSignalFile(doneFile, "OK");
                    }

                    // Batch OK ale sync zwrócił "3" - zmień na inny kod
                    if (batchOk && System.IO.File.Exists(errorFile))
                    {
                        // If the upload succeeded but the download left code 3, the code is
                        // rewritten as 6, marking that the upload went through while the download
                        // failed.
                        string existing = System.IO.File.ReadAllText(errorFile).Trim();
                        if (existing == "3")
                        {
                            _logger.Log("Batch OK ale sync blad - zmieniam error kod 3 na 6");
                            System.IO.File.WriteAllText(errorFile, "6");
                        }
                    }

                    _logger.Log("=== AUTO-SYNCHRONIZACJA ZAKONCZONA ===");
                    // A failure while refreshing labels does not turn a finished sync into error
                    // code 3.
                    try { UpdateStatusLabels(); } catch { }
                }
            }
            catch (Exception ex)
            {
                // Releasing the lock is tried first, then code 3 is written for any unexpected
                // exception, including one raised after batch or download work had started.
                try { _signalService.RemoveBusyLock(); } catch { }
                WriteErrorCode(errorFile, "3");
                _logger.Log("BŁĄD TIMERA: " + ex.Message);
                _logger.LogErrorToFile("ProcessSignalFile", 0, ex.Message);
            }
        }

        #endregion
    }
}
