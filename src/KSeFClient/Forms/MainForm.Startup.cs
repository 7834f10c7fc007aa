/*
 * Startup and certificate part of the main settings window. The constructor builds the controls
 * and hooks the sync-period combo. Load then creates the logger and services in dependency order,
 * reads INI and registry settings, decides whether KSeF mode may stay on, starts the timers and
 * hands startup login and QR generation to the thread pool. m_IsLoading is true for the whole of
 * Load so that control changes made while loading don't write config back. A user close only hides
 * the window to the tray. The certificate methods run the request and revoke flows through
 * _certService and _csrBuilder and persist the chosen auth data in _authSettings.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using KSeFClient.Constants;
using KSeFClient.Infrastructure;
using KSeFClient.Models;
using KSeFClient.Services;

namespace KSeFClient.Forms
{
    public partial class MainForm : Form
    {
        #region === Pola reczne ===

        /// <summary>
        /// Holds the chosen auth method and certificate thumbprints and serials. RequestCertificate
        /// and cmdCertRevoke_Click change it, and each change is persisted with SaveAuthSettings.
        /// </summary>
        private KSeFClient.Models.KSeFAuthSettings _authSettings = new KSeFClient.Models.KSeFAuthSettings();
        private string _pfxPasswordPlain = "";

        // --- Stan UI ---
        private DateTime _procMetaCacheUntil = DateTime.MinValue;
        private string _procMetaCacheKey = "";
        /// <summary>
        /// Set in Load to the normalized ActiveNIP read from INI, even when that value fails the
        /// 10-character check.
        /// </summary>
        private string _lastActiveNIP = "";
        private int _autoSyncIntervalTicks = 15;

        // --- Automatyczne przywracanie trybu KSeF (rejestr Windows) ---
        private readonly KSeFModeAutoRestore _modeRestore = new KSeFModeAutoRestore(
            key => ReadRegistrySetting(KSeFModeAutoRestore.Section, key, ""),
            (key, value) => WriteRegistrySetting(KSeFModeAutoRestore.Section, key, value),
            key => DeleteRegistrySetting(KSeFModeAutoRestore.Section, key));

        #endregion

        #region === Konstruktor ===

        /// <summary>
        /// Parameterless form: behaves like startHidden false, so the window shows normally.
        /// </summary>
        public MainForm() : this(false) { }

        public MainForm(bool startHidden)
        {
            // Read once in OnShown; it must be stored before InitializeComponent so the first
            // showing can still hide the window.
            _startHidden = startHidden;
            // Creates the controls, so it must run before ApplyButtonIcons and before the combo
            // handler below is attached.
            InitializeComponent();
            ApplyButtonIcons();

            // Aktualizuj jednostkę "dni"/"mies." przy zmianie wyboru
            cboSyncDays.SelectedIndexChanged += (s, e) =>
            {
                UpdateSyncDaysUnitVisibility();
                // During Load, LoadConfiguration may change the selection; the m_IsLoading guard
                // stops that change from being saved straight back.
                if (!m_IsLoading) SaveCurrentConfig();
            };
        }

        /// <summary>
        /// Ukrywa okno po pierwszym wyświetleniu (uruchomienie z rejestru Windows).
        /// Używamy OnShown zamiast SetVisibleCore, bo WinForms ignoruje SetVisibleCore(false)
        /// przy ShowInTaskbar=true i okno jest widoczne mimo Hide() w Load.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            // Base first so Shown subscribers still run before the window is hidden.
            base.OnShown(e);
            if (_startHidden)
            {
                // Cleared so later Show calls from the tray display the window instead of hiding
                // it again.
                _startHidden = false;
                ShowInTaskbar = false;
                this.Hide();
            }
        }

        /// <summary>
        /// Jednostka "dni"/"mies." ukryta dla opcji "Od 01.04.2026".
        /// </summary>
        private void UpdateSyncDaysUnitVisibility()
        {
            // A null selection becomes "", which keeps the unit label visible.
            string sel = cboSyncDays.SelectedItem?.ToString() ?? "";
            // The fixed start-date option is not a count of days or months, so only that exact
            // text hides the unit label.
            lblSyncDaysUnit.Visible = sel != "Od 01.04.2026";
        }

        #endregion

        #region === Ikony przycisków ===

        /// <summary>
        /// Called from the constructor after InitializeComponent. Each command button gets its icon
        /// placed left of its text; the two picture boxes only get an image.
        /// </summary>
        private void ApplyButtonIcons()
        {
            cmdTokenHelp.Image = IconResources.HelpOutline;
            cmdTokenHelp.TextImageRelation = TextImageRelation.ImageBeforeText;

            cmdAuthenticate.Image = IconResources.VerifiedUser;
            cmdAuthenticate.TextImageRelation = TextImageRelation.ImageBeforeText;

            cmdCopyLog.Image = IconResources.ContentCopy;
            cmdCopyLog.TextImageRelation = TextImageRelation.ImageBeforeText;

            cmdBrowseInvoices.Image = IconResources.Search;
            cmdBrowseInvoices.TextImageRelation = TextImageRelation.ImageBeforeText;

            picConfigIcon.Image = IconResources.Settings;

            picKSeFLogo.Image = IconResources.KSeFLogoFull;
        }

        // --- picKSeFLogo_Paint: napis 40px nad dolną krawędzią logo ---
        private void picKSeFLogo_Paint(object sender, PaintEventArgs e)
        {
            // The font and brush are created and disposed on every paint, so nothing leaks across
            // repaints.
            using (Font font = new Font("Segoe UI", 9f, FontStyle.Regular))
            using (SolidBrush brush = new SolidBrush(Color.White))
            {
                SizeF textSize = e.Graphics.MeasureString("KSEF 2.0 Integration Client by DALNEMEX.NET", font);
                // Centres the text horizontally. Example: logo 400 wide and text 300 wide gives x
                // = 50.
                float textX = (picKSeFLogo.Width - textSize.Width) / 2;
                // Bottom-anchored. Example: logo 200 high and text 15 high gives y = 200 - 15 - 40
                // = 145.
                float textY = picKSeFLogo.Height - textSize.Height - 40;
                e.Graphics.DrawString("KSEF 2.0 Integration Client by DALNEMEX.NET", font, brush, textX, textY);
            }
        }

        #endregion

        #region === Inicjalizacja formularza ===

        /// <summary>
        /// Makes sure an empty lock file exists next to the executable, for example app.exe gets
        /// app.lock. An existing file is left untouched. Any I/O error is only logged, so startup
        /// continues. _logger must already be assigned, which Load does before calling this.
        /// </summary>
        private void EnsureUpdaterLockFile()
        {
            try
            {
                // ChangeExtension swaps the extension of the full executable path, so the lock
                // always sits in the executable's folder.
                string lockPath = Path.ChangeExtension(Application.ExecutablePath, ".lock");
                if (!File.Exists(lockPath))
                {
                    File.WriteAllText(lockPath, string.Empty, Encoding.ASCII);
                    _logger.LogStartup("Utworzono lock aktualizacji: " + lockPath);
                }
                else
                {
                    _logger.LogStartup("Lock aktualizacji istnieje: " + lockPath);
                }
            }
            catch (Exception ex)
            {
                _logger.LogStartup("UWAGA: Nie udalo sie utworzyc lock aktualizacji: " + ex.Message);
            }
        }

/// <summary>
/// Runs once on the UI thread. Every exception from setup is logged and shown, and the window stays
/// open in whatever state was reached. The finally block always clears m_IsLoading, refreshes the
/// status labels and re-registers autostart, even after a failure.
/// </summary>
private void MainForm_Load(object sender, EventArgs e)
        {
            // Suppresses config saves from control events until the finally block.
            m_IsLoading = true;
            try
            {
                // v10.0.3: wersja w tytule
                string ver = Constants.AppConstants.ModuleVersion;
                this.Text = $"KSeF 2.0 Client - v{ver} dla Faktura VAT 2027 DALNEMEX.NET";

                // Inicjalizacja serwisow
                // Loguj od razu — przed innymi operacjami
                _logger = AppState.Instance.Logger;
                // The logger is wired first because every later step, including
                // EnsureUpdaterLockFile, logs through it.
                _logger.SetLogTextBox(txtLog);
                _logger.LogStartup("=== KSeF Client START ===");
                _logger.LogStartup("Wersja: " + Constants.AppConstants.ModuleVersion);
                _logger.Log("Wersja: " + Constants.AppConstants.ModuleVersion);
                _logger.LogStartup("OS: " + Environment.OSVersion.ToString());
                _logger.LogStartup("CLR: " + Environment.Version.ToString());
                _logger.LogStartup("App.Path: " + Application.StartupPath);
                EnsureUpdaterLockFile();

                // Construction order follows the constructor arguments: the HTTP and crypto
                // services come before the auth service, and the auth service comes before the
                // invoice, session and sync services that take it.
                _configService = new ConfigService(_logger);
                _fileService = new FileService();
                _signalService = new SignalFileService();
                _cryptoService = new KSeFCryptoService(_logger);
                _httpClient = new KSeFHttpClient(_logger);
                _authService = new KSeFAuthService(_httpClient, _cryptoService, _logger);
            // Lets the auth service call back into the form for a full token login, or a
            // certificate login, when its session can't be refreshed.
            _authService.FullReAuthCallback = () => AutoAuthenticate();  // Fallback gdy token wygasł
            _authService.AuthSucceeded += OnKSeFAuthSucceeded;
            // v10.0.39: sesja certyfikatowa - po wygaśnięciu automatyczne ponowne logowanie certyfikatem
            _authService.CertReAuthCallback = () => AutoAuthenticateWithCert();
                _invoiceService = new KSeFInvoiceService(_httpClient, _cryptoService, _fileService, _logger, _authService);
                _sessionService = new KSeFSessionService(_httpClient, _cryptoService, _logger);
                // The session service gets the same auth service instance used by the invoice and
                // sync services.
                _sessionService.AuthService = _authService;  // v10.0.6: fallback do token gdy cert null
                _qrService = new KSeFQRCodeService(_logger);
                InitAuthTab();  // v10.0.21: certyfikaty KSeF 2.0
                _syncService = new KSeFSyncService(_authService, _invoiceService, _sessionService,
                    _configService, _fileService, _signalService, _qrService, _logger);
                _correctionService = new KSeFCorrectionService(_logger);
                _updateService = new UpdateService(_logger, _configService);

                // v10.0.19: sprawdź aktualizacje na starcie w tle
                ThreadPool.QueueUserWorkItem(_ =>
                    _updateService.CheckForUpdatesAsync(OnUpdateAvailableSilent, false));

                // Ikona aplikacji (ksef.ico) z zasobów
                var icoStream = System.Reflection.Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream("KSeFClient.ksef.ico");
                // The icon is replaced only when the embedded resource exists; otherwise the
                // default form icon stays and is passed to the tray.
                if (icoStream != null)
                    this.Icon = new System.Drawing.Icon(icoStream);

                // v10.0.19: System tray — wymaga this.Icon
                _trayManager = new SysTrayManager();
                // The tray manager is created after this.Icon is set because Initialize receives
                // that icon.
                _syncService.SetTrayManager(_trayManager);
                _trayManager.Initialize(this.Icon,
                    $"KSeF Client {Constants.AppConstants.ModuleVersion} - Faktura VAT 2027");
                
                // Double-click and the Settings menu entry both just bring the window back.
                _trayManager.IconDoubleClicked += (s, ev) => ShowMainWindow();
                _trayManager.SettingsClicked += (s, ev) => ShowMainWindow();
                _trayManager.ExitClicked += (s, ev) => ExitApplication();
                _trayManager.SyncClicked += (s, ev) => SyncFromTray();
                _trayManager.AboutClicked += (s, ev) =>
                {
                    using (var aboutForm = new AboutForm())
                        aboutForm.ShowDialog(this);
                };
                _trayManager.CheckUpdateClicked += (s, ev) =>
                    ThreadPool.QueueUserWorkItem(_ =>
                        _updateService.CheckForUpdatesAsync((info) =>
                        {
                            // This callback runs on the pool thread. The "already up to date"
                            // message is marshalled to the UI thread with BeginInvoke, while
                            // OnUpdateAvailable is called directly.
                            if (info != null)
                                OnUpdateAvailable(info);
                            else
                                this.BeginInvoke(new System.Action(() =>
                                    MessageBox.Show(
                                        "Masz aktualną wersję KSeF Client (" + KSeFClient.Constants.AppConstants.ModuleVersion + ").",
                                        "Sprawdzanie aktualizacji",
                                        MessageBoxButtons.OK,
                                        MessageBoxIcon.Information)));
                        }, true));

                // Czyszczenie starych plikow sygnalowych
                CleanOldSignalFiles();

                // v10.0.2: dodatkowe katalogi KSeF2027 ktore moga nie istniec
                try
                {
                    // Errors are swallowed here; RepairConfigFolders runs right after as a second
                    // attempt to create the folders.
                    Directory.CreateDirectory(AppConstants.BaseFolder);
                    Directory.CreateDirectory(AppConstants.SignalFolder);
                }
                catch { }

                // v10.0.3: Tytul z wersja
                this.Text = $"KSeF 2.0 Client - dla Faktura VAT 2027 KSEF v{AppConstants.ModuleVersion}";

                // Naprawa: upewnij sie, ze katalogi istnieja
                _configService.RepairConfigFolders(_logger);

                // Ladowanie konfiguracji
                LoadConfiguration();
                // At this point LoadConfiguration has finished, and m_IsLoading is still true.
                _logger.LogStartup("Konfiguracja zaladowana z INI");

                // v10.0.16: Weryfikacja wczytania NIP — diagnostyka problemu z NIP w configu
                string activeNIP = IniFileHelper.ReadValue(AppConstants.ConfigSection, "ActiveNIP", "",
                    AppConstants.ConfigFile).Trim();
                // The raw value is kept so the log can show both forms when normalization changed
                // anything.
                string cleanActiveNIP = NipValidator.NormalizeNIP(activeNIP);
                _lastActiveNIP = cleanActiveNIP;
                
                // Diagnostyka: zaloguj, jeśli normalizacja zmieniła wartość
                if (activeNIP != cleanActiveNIP)
                    _logger.LogStartup("ActiveNIP normalizacja: [" + activeNIP + "] -> [" + cleanActiveNIP + "]");
                
                // A profile is loaded only when the normalized identifier has exactly 10
                // characters. Otherwise CurrentProfileNIP stays as it was and a non-empty bad
                // value is only logged with its length.
                if (!string.IsNullOrEmpty(cleanActiveNIP) && cleanActiveNIP.Length == 10)
                {
                    AppState.Instance.CurrentProfileNIP = cleanActiveNIP;
                    LoadConfigForNIP(cleanActiveNIP);
                    _logger.Log($"Wczytano profil NIP: {cleanActiveNIP}");
                }
                else if (!string.IsNullOrEmpty(activeNIP))
                {
                    _logger.Log($"UWAGA: ActiveNIP nieprawidlowy ({cleanActiveNIP.Length} cyfr): [{activeNIP}]");
                }
                
                _logger.LogStartup("BaseFolder: C:\\DALNEMEX\\KSEF2027");
                _logger.LogStartup("SignalFolder: C:\\DALNEMEX\\KSEF2027\\signal");

                // Stany checkboxów (rejestr Windows)
                chkKSeFMode.Checked = ReadRegistrySetting(KSeFModeAutoRestore.Section, KSeFModeAutoRestore.ModeKey, "0") == "1";
                chkWysylajZagraniczne.Checked = ReadRegistrySetting("Filtrowanie", "WysylajZagraniczne", "1") == "1";
                chkWysylajPrywatne.Checked = ReadRegistrySetting("Filtrowanie", "WysylajPrywatne", "1") == "1";
                chkOgraniczNazwa.Checked = ReadRegistrySetting("Konfiguracja", "OgraniczDlugoscNazwy", "1") == "1";
                chkWyciszKomunikaty.Checked = ReadRegistrySetting("Konfiguracja", "WyciszKomunikaty", "1") == "1";
                chkPominWysylke.Checked = ReadRegistrySetting("Filtrowanie", "PominWysylke", "0") == "1";
                chkPominPobieranie.Checked = ReadRegistrySetting("Filtrowanie", "PominPobieranie", "0") == "1";

                // v10.0.3: Wczytaj flagę Subject1 downloadu z rejestru
                LoadDownloadSubject1Checkbox();

                // Sprawdź gotowość uwierzytelnienia — wyłącz tryb KSeF jeśli brak danych lub tokena/certyfikatu
                if (chkKSeFMode.Checked)
                {
                    // A restored KSeF mode is kept only when a NIP is filled in and some auth
                    // method is usable. Otherwise it is unchecked and "0" is written back, so the
                    // next start doesn't restore it again.
                    if (string.IsNullOrEmpty(txtNIP.Text.Trim()) || !HasUsableAuthMethod())
                    {
                        chkKSeFMode.Checked = false;
                        WriteRegistrySetting(KSeFModeAutoRestore.Section, KSeFModeAutoRestore.ModeKey, "0");
                    }
                }

                // Włącz timery
                tmrSignalCheck.Enabled = true;
                tmrTokenCheck.Enabled = true;
                tmrProcessingCheck.Enabled = true;
                tmrUpdateCheck.Enabled = true; // v10.0.3: autoupdate
                _logger.Log("Aplikacja uruchomiona. Timery włączone.");
                LogInstructions();

                // W tle: logowanie przy starcie i generowanie QR dla istniejacych plikow info
                bool startModeOn = chkKSeFMode.Checked;
            // The restore helper can ask for a login even when the mode checkbox is off, which the
            // log message on the pool thread reports.
            bool doAuth = _modeRestore.ShouldAutoAuthOnStartup(startModeOn);
                string bgToken = txtToken.Text.Trim();
                var (bgIdentifierType, bgNip) = NipValidator.ParseIdentifier(txtNIP.Text.Trim());
                string bgUrl = GetSelectedEnvironmentUrl();
                string bgEnvName = GetSelectedEnvironmentName();

                ThreadPool.QueueUserWorkItem(_ =>
                {
                // Login is attempted only with a real token (non-empty and not the placeholder)
                // and a parsed NIP.
                if (doAuth && !string.IsNullOrEmpty(bgToken) && !IsTokenPlaceholder(bgToken) && !string.IsNullOrEmpty(bgNip))
                    {
                        if (!startModeOn)
                            _logger.Log("Tryb KSeF wyłączony po nieudanym logowaniu - próba logowania przy starcie");
                        RunAutoAuthBackground(bgToken, bgNip, bgUrl);
                    }

                    try
                    {
                        // Generates QR codes for existing info files in the profile's OutFolder. A
                        // missing OutFolder key, an empty path or a folder that doesn't exist
                        // skips this step.
                        if (!string.IsNullOrEmpty(bgNip))
                        {
                            var bgFolders = _configService.GetFoldersForNIP(bgNip);
                            string bgOutFolder = bgFolders.ContainsKey("OutFolder") ? bgFolders["OutFolder"] : "";
                            if (!string.IsNullOrEmpty(bgOutFolder) && Directory.Exists(bgOutFolder))
                                _qrService.GenerateForExistingInfoFiles(bgOutFolder, bgEnvName);
                        }
                    }
                    catch { }
                });
            }
            catch (Exception ex)
            {
                // Guarded because the failure may come before _logger was assigned, or from the
                // logger itself.
                try
                {
                    _logger.Log($"BŁĄD Form_Load: {ex.Message}");
                    _logger.LogErrorToFile("MainForm_Load", 0, ex.Message);
                }
                catch { }
                MessageBox.Show(
                    $"Błąd inicjalizacji KSeF Client:\r\n\r\n{ex.Message}",
                    "Błąd KSeF Client",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            finally
            {
                // Cleared only here, so config saves stay suppressed for all of Load, including
                // the error path.
                m_IsLoading = false;
                UpdateStatusLabels();
                // Zapewnij autostart — napraw klucz Run po reinstalacji/przeniesieniu
                try
                {
                    // A non-empty result means there is something to report; an empty or null
                    // result logs nothing.
                    var autostartResult = KSeFClient.Services.AutostartService.EnsureRegistered();
                    if (!string.IsNullOrEmpty(autostartResult))
                        _logger.Log(autostartResult);
                }
                catch { }
            }
        }

        /// <summary>
        /// A user close saves the config, cancels the close and hides the window to the tray. Any
        /// other reason, such as a Windows shutdown or an explicit exit, saves the config and
        /// disposes the tray so its icon is removed.
        /// </summary>
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                SaveCurrentConfig();
                _logger.Log("Okno ustawień zamknięte (Hide zamiast Unload)");
                e.Cancel = true;
                this.Hide();
                this.ShowInTaskbar = false;
            }
            else
            {
                SaveCurrentConfig();
                _logger.Log("Konfiguracja zapisana przy zamknięciu");
                _trayManager?.Dispose();
            }
        }

        #endregion

        #region === Przelącznik widocznosci tokena ===

        private void btnShowToken_Click(object sender, EventArgs e)
        {
            _tokenVisible = !_tokenVisible;
            // '\0' turns masking off so the token shows as plain text; '*' masks it again.
            txtToken.PasswordChar = _tokenVisible ? '\0' : '*';
            // Forces btnShowToken_Paint to redraw the eye with or without its slash.
            btnShowToken.Invalidate();
        }

        private void btnShowToken_Paint(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Button btn = (Button)sender;
            // Centre of the button. Example: a 24 by 24 button gives cx = cy = 12, and the eye
            // spans x from 5 to 19.
            int cx = btn.Width / 2, cy = btn.Height / 2;
            using (Pen pen = new Pen(Color.FromArgb(100, 100, 100), 1.4f))
            {
                // GDI+ angles run clockwise from the x-axis, so 200 to 340 degrees traces the
                // upper lid of the lower box. The box shifted 4 px up with 20 to 160 degrees
                // traces the lower lid. The two lids meet into an eye shape from cy-3 to cy+3.
                g.DrawArc(pen, cx - 7, cy - 3, 14, 10, 200, 140);
                g.DrawArc(pen, cx - 7, cy - 7, 14, 10, 20, 140);
                g.DrawEllipse(pen, cx - 2, cy - 2, 4, 4);
                if (!_tokenVisible)
                {
                    pen.Width = 1.6f;
                    // A diagonal slash over the eye while the token is masked.
                    g.DrawLine(pen, cx - 6, cy + 5, cx + 6, cy - 5);
                }
            }
        }

        #endregion

        #region === Border tokena ===

        private void pnlToken_Paint(object sender, PaintEventArgs e)
        {
            Panel pnl = (Panel)sender;
            Graphics g = e.Graphics;
            // The underline depends on focus at paint time, so something must invalidate the panel
            // when focus changes; Leave below does that on exit.
            bool focused = txtToken.Focused;
            using (Pen border = new Pen(Color.FromArgb(200, 200, 200), 1))
            {
                // Width-1 and Height-1 keep the 1 px border inside the client area.
                g.DrawRectangle(border, 0, 0, pnl.Width - 1, pnl.Height - 1);
            }
            if (focused)
            {
                using (Pen accent = new Pen(Color.FromArgb(26, 115, 232), 2))
                {
                    // A 2 px blue accent line on the bottom edge, drawn only while the token box
                    // has focus.
                    g.DrawLine(accent, 0, pnl.Height - 1, pnl.Width, pnl.Height - 1);
                }
            }
        }

        private void txtToken_Leave(object sender, EventArgs e)
        {
            pnlToken.Invalidate();
        }
        #endregion

        #region === Porady (przycisk Pomoc) ===

        private void cmdTokenHelp_Click(object sender, EventArgs e)
        {
            try
            {
                // Any failure to open the help page is swallowed, so the button never throws.
                Process.Start("https://www.vendor.example/integracja-programu-do-faktur-z-ksef-2-0/");
            }
            catch { }
        }

        #endregion

        #region === Certyfikaty KSeF ===

        /// <summary>
        /// Requests a KSeF certificate of the given type. The steps are: check login, check request
        /// limits, fetch enrollment data, ask for a name, build a CSR with a new private key,
        /// enroll, wait for issue, retrieve, install and record the thumbprint. Each failed step
        /// shows a message and returns. The outer finally disposes the private key on every path.
        /// </summary>
        private void RequestCertificate(string certificateType)
        {
            bool isOffline = certificateType == "Offline";
            RSA privateKey = null;
            try
            {
                if (!_authService.IsTokenValid())
                {
                    MessageBox.Show("Najpierw zaloguj się do KSeF.", "KSeF Client",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // The inner finally restores the cursor before the outer catch shows any error.
                this.Cursor = Cursors.WaitCursor;
                try
                {
                    // Limity wniosków
                    CertLimitsResult limits = _certService.GetLimits();
                    if (!limits.Success)
                    {
                        MessageBox.Show("Nie udało się sprawdzić limitów: " + limits.ErrorMessage, "KSeF Client",
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    // Both the server flag and the remaining count must allow a request. Example:
                    // 0 of 10 remaining is refused with "(0/10)".
                    if (!limits.CanRequest || limits.EnrollmentRemaining <= 0)
                    {
                        MessageBox.Show("Wyczerpano limit wniosków o certyfikat (" + limits.EnrollmentRemaining + "/" + limits.EnrollmentLimit + ").",
                            "KSeF Client", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }

                    // Dane do wniosku
                    CertEnrollmentData enrollmentData = _certService.GetEnrollmentData();
                    if (!enrollmentData.Success)
                    {
                        MessageBox.Show(enrollmentData.ErrorMessage, "KSeF Client",
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }

                    // The name is asked before the CSR is built, so cancelling never creates a
                    // key.
                    string certName = PromptForCertificateName();
                    if (certName == null)
                        return;

                    // The private key is produced here and must stay alive until
                    // InstallIssuedCertificate pairs it with the issued certificate.
                    string csr = _csrBuilder.BuildCsr(enrollmentData, out privateKey, isOffline);
                    if (string.IsNullOrEmpty(csr))
                    {
                        MessageBox.Show("Nie udało się przygotować wniosku (CSR).", "KSeF Client",
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }

                    CertEnrollResult enrollResult = _certService.Enroll(certName, csr, certificateType);
                    if (!enrollResult.Success)
                    {
                        MessageBox.Show("Wniosek odrzucony: " + enrollResult.ErrorMessage, "KSeF Client",
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }

                    // Waits on the enrollment reference with 30 as the limit. If the certificate
                    // is not ready, nothing is retrieved and the user is only told it isn't issued
                    // yet.
                    CertEnrollStatus status = _certService.WaitForEnrollment(enrollResult.ReferenceNumber, 30);
                    if (!status.IsReady)
                    {
                        MessageBox.Show("Certyfikat nie został jeszcze wydany.\r\n\r\n" + status.ErrorMessage, "KSeF Client",
                            MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }

                    CertRetrieveResult retrieveResult = _certService.Retrieve(status.CertificateSerialNumber);
                    if (!retrieveResult.Success)
                    {
                        MessageBox.Show("Nie udało się pobrać certyfikatu: " + retrieveResult.ErrorMessage, "KSeF Client",
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }

                    // Instalacja w magazynie Windows
                    string thumbprint = _csrBuilder.InstallIssuedCertificate(retrieveResult.CertificateBase64, privateKey);
                    if (string.IsNullOrEmpty(thumbprint))
                    {
                        MessageBox.Show("Certyfikat wydany, ale nie udało się zapisać go w magazynie Windows.", "KSeF Client",
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }

                    // An offline certificate is stored in its own fields and leaves the login
                    // method unchanged.
                    if (isOffline)
                    {
                        _authSettings.OfflineCertThumbprint = thumbprint;
                        _authSettings.OfflineCertSerial = status.CertificateSerialNumber;
                        SaveAuthSettings();
                        UpdateOfflineCertLabel();
                        MessageBox.Show("Certyfikat OFFLINE został wydany i zapisany.\r\n\r\nFaktury wystawiane w trybie offline będą teraz drukowane\r\nz pełnymi kodami QR (weryfikacja + certyfikat).",
                            "KSeF Client", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }

                    // Any other type becomes the login method. The combo and label are switched to
                    // it and the certificate list is refreshed.
                    _authSettings.AuthMethod = KSeFAuthMethods.InternalCertificate;
                    _authSettings.CertThumbprint = thumbprint;
                    _authSettings.KsefCertSerial = status.CertificateSerialNumber;
                    SaveAuthSettings();
                    _selectedCert = _certStore.FindByThumbprint(thumbprint);
                    cboAuthMethod.SelectedIndex = MethodToIndex(KSeFAuthMethods.InternalCertificate);
                    lblCertInfo.Text = KSeFCertificateStore.Describe(_selectedCert);
                    cmdCertRefresh_Click(this, EventArgs.Empty);
                    MessageBox.Show("Certyfikat KSeF został wydany i zapisany.\r\n\r\nOd teraz program może logować się nim automatycznie, bez tokena.",
                        "KSeF Client", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                finally
                {
                    this.Cursor = Cursors.Default;
                }
            }
            catch (Exception ex)
            {
                _logger.Error("cmdCertRequest: " + ex.Message);
                MessageBox.Show("Błąd podczas zamawiania certyfikatu: " + ex.Message, "KSeF Client",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                privateKey?.Dispose();
            }
        }

        /// <summary>
        /// Revokes the certificate selected in the list, identified by the serial stored in the
        /// item's Tag. Items without a serial are ignored silently. The confirmation defaults to
        /// No. Exceptions are only logged, with no message box.
        /// </summary>
        private void cmdCertRevoke_Click(object sender, EventArgs e)
        {
            try
            {
                if (lvCertificates.SelectedItems.Count == 0)
                {
                    MessageBox.Show("Zaznacz certyfikat na liście.", "KSeF Client",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                ListViewItem item = lvCertificates.SelectedItems[0];
                string serial = item.Tag as string;
                if (string.IsNullOrEmpty(serial))
                    return;

                if (MessageBox.Show("Unieważnić certyfikat \"" + item.Text + "\"?\r\n\r\nUWAGA: tej operacji NIE MOŻNA cofnąć. Po unieważnieniu certyfikat przestanie działać i trzeba będzie zamówić nowy.",
                        "KSeF Client - unieważnienie certyfikatu", MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                        MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                    return;

                this.Cursor = Cursors.WaitCursor;
                try
                {
                    // Sent with the reason "Unspecified".
                    CertResultBase result = _certService.Revoke(serial, "Unspecified");
                    if (!result.Success)
                    {
                        MessageBox.Show("Nie udało się unieważnić certyfikatu: " + result.ErrorMessage, "KSeF Client",
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }

                    // The stored login serial is cleared only when it matches the revoked one.
                    if (_authSettings.KsefCertSerial == serial)
                    {
                        _authSettings.KsefCertSerial = "";
                        SaveAuthSettings();
                    }
                    cmdCertRefresh_Click(sender, e);
                }
                finally
                {
                    this.Cursor = Cursors.Default;
                }
            }
            catch (Exception ex)
            {
                _logger.Error("cmdCertRevoke: " + ex.Message);
            }
        }

        /// <summary>
        /// Pyta o nazwę własną certyfikatu; null gdy użytkownik anulował.
        /// </summary>
        private string PromptForCertificateName()
        {
            // The default name comes from today's date in yyyy-MM-dd format. Later rounds prefill
            // the user's last entry instead.
            string name = "Certyfikat " + DateTime.Now.ToString("yyyy-MM-dd");
            // Shows the dialog again until the name passes validation or the user cancels.
            while (true)
            {
                using (Form dialog = new Form())
                using (Label lblPrompt = new Label())
                using (TextBox txtName = new TextBox())
                using (Button btnOk = new Button())
                using (Button btnCancel = new Button())
                {
                    dialog.Text = "Nazwa certyfikatu";
                    dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
                    dialog.StartPosition = FormStartPosition.CenterParent;
                    dialog.MinimizeBox = false;
                    dialog.MaximizeBox = false;
                    dialog.ClientSize = new Size(360, 116);

                    lblPrompt.SetBounds(12, 12, 336, 32);
                    lblPrompt.Text = "Nazwa własna certyfikatu (5-100 znaków, litery, cyfry, spacja, myślnik):";

                    txtName.SetBounds(12, 48, 336, 20);
                    txtName.Text = name;

                    btnOk.SetBounds(186, 80, 78, 24);
                    btnOk.Text = "OK";
                    btnOk.DialogResult = DialogResult.OK;

                    btnCancel.SetBounds(270, 80, 78, 24);
                    btnCancel.Text = "Anuluj";
                    btnCancel.DialogResult = DialogResult.Cancel;

                    dialog.Controls.AddRange(new Control[] { lblPrompt, txtName, btnOk, btnCancel });
                    dialog.AcceptButton = btnOk;
                    dialog.CancelButton = btnCancel;

                    // Anything but OK, including Esc or closing the dialog, returns null.
                    if (dialog.ShowDialog(this) != DialogResult.OK)
                        return null;

                    name = txtName.Text.Trim();
                }

                // ValidateCertificateName returns null for a valid name; otherwise its message is
                // shown and the loop repeats.
                string error = KSeFCertificateService.ValidateCertificateName(name);
                if (error == null)
                    return name;

                MessageBox.Show(error, "KSeF Client", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        #endregion
    }
}
