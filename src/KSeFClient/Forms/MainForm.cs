/*
 * Runs the authentication tab of the main window. It lets the user log in either with a KSeF token
 * or with a certificate, and a certificate can come from the Windows store, from a PFX file, or be
 * one the system issued itself. LoadAuthSettings reads _authSettings for the current NIP and
 * environment, each UI handler changes that object and writes it back through SaveAuthSettings,
 * and UpdateAuthTabState then redraws the controls from it. A certificate login fetches a
 * challenge, builds an XML request from it, signs that request as enveloped XAdES with the chosen
 * certificate and posts it through _authService. InitAuthTab builds its helpers from _logger and
 * _httpClient, so it needs both set before it runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using KSeFClient.Infrastructure;
using KSeFClient.Models;
using KSeFClient.Services;
using KSeFClient.Forms;
using System.Resources;

namespace KSeFClient.Forms
{
    public partial class MainForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Helpers for the authentication tab, all four created in InitAuthTab; until it runs they
        /// are null, and every handler below dereferences them.
        /// </summary>
        KSeFClient.Services.KSeFXadesSigner _xadesSigner;
        KSeFClient.Services.KSeFCertificateStore _certStore;
        KSeFClient.Services.KSeFCertificateService _certService;
        KSeFClient.Services.KSeFCsrBuilder _csrBuilder;
        /// <summary>
        /// The certificate in use for login, or null. LoadAuthSettings fills it from the stored
        /// thumbprint, and the store picker and the PFX browser fill it too. For a PFX it stays
        /// null after loading until the file is read again.
        /// </summary>
        System.Security.Cryptography.X509Certificates.X509Certificate2 _selectedCert;
        private int _tokenCheckTicks = 0;
        private const int TOKEN_CHECK_MINUTES = 5;  // Check every 5 minutes
        private const int MAX_AUTH_RETRIES = 3;      // Max retry attempts
        private const int RETRY_DELAY_MS = 1000;     // Delay between retries
        private const string REG_BASE = @"Software\VB and VBA Program Settings\DALNEMEX_KSEF2027";

        // Services
        private KSeFClient.Infrastructure.Logger _logger;
        private KSeFClient.Services.ConfigService _configService;
        private KSeFClient.Infrastructure.KSeFHttpClient _httpClient;
        private KSeFClient.Services.KSeFCryptoService _cryptoService;
        private KSeFClient.Services.KSeFAuthService _authService;
        private KSeFClient.Services.KSeFInvoiceService _invoiceService;
        private KSeFClient.Services.KSeFSessionService _sessionService;
        private KSeFClient.Services.KSeFSyncService _syncService;
        private KSeFClient.Services.FileService _fileService;
        private KSeFClient.Services.SignalFileService _signalService;
        private KSeFClient.Services.KSeFQRCodeService _qrService;
        private KSeFClient.Services.KSeFCorrectionService _correctionService;
        private KSeFClient.Infrastructure.SysTrayManager _trayManager;
        private KSeFClient.Services.UpdateService _updateService;
        /// <summary>
        /// While true, cboAuthMethod_SelectedIndexChanged returns at once, so setting the combo in
        /// code neither changes _authSettings nor saves it.
        /// </summary>
        private bool m_IsLoading = false;
        private int m_PrevEnvIndex=0;
        private int _processingCheckTicks = 0;
        private System.Collections.ArrayList _procMetaCache;
        private DateTime _lastSignalLogTime;
        private int _autoSyncTickCount = 0;
        private bool _startHidden = false;
        private bool _ignoreKSeFModeChange = false;
        private bool _tokenVisible = false;          // Is the token unmasked?
        private const string TokenPlaceholder = "Uwierzytelnij się w https://ap-test.ksef.mf.gov.pl/web/";

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Panel fraConfig;
        private System.Windows.Forms.Label lblConfigTitle;
        private System.Windows.Forms.GroupBox fraActions;
        private System.Windows.Forms.GroupBox fraLog;
        private System.Windows.Forms.PictureBox picKSeFLogo;
        private System.Windows.Forms.TabControl tabConfig;
        private System.Windows.Forms.TabPage tabGlowna;
        private System.Windows.Forms.TabPage tabDodatkowa;
        private System.Windows.Forms.TabPage tabInne;
        private System.Windows.Forms.TabPage tabUwierzytelnianie;
        private System.Windows.Forms.GroupBox grpMetoda;
        private System.Windows.Forms.Label lblAuthMethod;
        private System.Windows.Forms.ComboBox cboAuthMethod;
        private System.Windows.Forms.Label lblCertInfo;
        private System.Windows.Forms.Button cmdSelectCert;
        private System.Windows.Forms.Button cmdBrowsePfx;
        private System.Windows.Forms.Button cmdAuthCert;
        private System.Windows.Forms.GroupBox grpCertKsef;
        private System.Windows.Forms.ListView lvCertificates;
        private System.Windows.Forms.Button cmdCertRefresh;
        private System.Windows.Forms.Button cmdCertRequest;
        private System.Windows.Forms.Button cmdCertRevoke;
        private System.Windows.Forms.Label lblCertLimits;
        private System.Windows.Forms.TabPage tabOffline;
        private System.Windows.Forms.Label lblOfflineOpis;
        private System.Windows.Forms.Button cmdCertOfflineRequest;
        private System.Windows.Forms.Button cmdCertOfflineImport;
        private System.Windows.Forms.Label lblCertOfflineInfo;
        private System.Windows.Forms.Label lblEnvironment;
        private System.Windows.Forms.ComboBox cboEnvironment;
        private System.Windows.Forms.Label lblNIP;
        private System.Windows.Forms.TextBox txtNIP;
        private System.Windows.Forms.Label lblToken;
        private System.Windows.Forms.TextBox txtToken;
        private System.Windows.Forms.Panel pnlToken;
        private System.Windows.Forms.Button btnShowToken;
        private System.Windows.Forms.Button cmdTokenHelp;
        private System.Windows.Forms.Button cmdAuthenticate;
        private System.Windows.Forms.CheckBox chkPominWysylke;
        private System.Windows.Forms.CheckBox chkPominPobieranie;
        private System.Windows.Forms.CheckBox chkDownloadUpo;
        private System.Windows.Forms.CheckBox chkKSeFMode;
        private System.Windows.Forms.Label lblFiltrowanie;
        private System.Windows.Forms.CheckBox chkWysylajZagraniczne;
        private System.Windows.Forms.CheckBox chkWysylajPrywatne;
        private System.Windows.Forms.CheckBox chkPobierajSprzedazowe;
        private System.Windows.Forms.CheckBox chkOgraniczNazwa;
        private System.Windows.Forms.CheckBox chkWyciszKomunikaty;
        private System.Windows.Forms.Label lblUpoFolder;
        private System.Windows.Forms.TextBox txtUpoFolder;
        private System.Windows.Forms.Label lblBatchFolder;
        private System.Windows.Forms.TextBox txtBatchFolder;
        private System.Windows.Forms.Label lblSyncFolder;
        private System.Windows.Forms.TextBox txtSyncFolder;
        private System.Windows.Forms.Label lblSyncDays;
        private System.Windows.Forms.ComboBox cboSyncDays;
        private System.Windows.Forms.CheckBox chkAutoSync;
        private System.Windows.Forms.ComboBox cboAutoSyncInterval;
        private System.Windows.Forms.Label lblAutoSyncInterval;
        private System.Windows.Forms.Label lblSyncDaysUnit;
        private System.Windows.Forms.Button cmdBrowseInvoices;
        private System.Windows.Forms.TextBox txtLog;
        private System.Windows.Forms.Label lblStatus;
        private System.Windows.Forms.Label lblAuthStatus;
        private System.Windows.Forms.Label lblSessionStatus;
        private System.Windows.Forms.Timer tmrSignalCheck;
        private System.Windows.Forms.Timer tmrTokenCheck;
        private System.Windows.Forms.Timer tmrProcessingCheck;
        private System.Windows.Forms.Timer tmrAutoSync;
        private System.Windows.Forms.Timer tmrUpdateCheck;
        private System.Windows.Forms.Button cmdCopyLog;
        private System.Windows.Forms.PictureBox picConfigIcon;

        /// <summary>
        /// Errors are only logged. If a constructor here throws, the helpers after it stay null and
        /// the columns, combo items and settings are not loaded.
        /// </summary>
        private void InitAuthTab() {
            try {
                _xadesSigner = new KSeFClient.Services.KSeFXadesSigner(_logger);
                _certStore = new KSeFClient.Services.KSeFCertificateStore(_logger);
                _certService = new KSeFClient.Services.KSeFCertificateService(_httpClient, _logger);
                _csrBuilder = new KSeFClient.Services.KSeFCsrBuilder(_logger);

                lvCertificates.Columns.Add("Nazwa", 130);
                lvCertificates.Columns.Add("Typ", 80);
                lvCertificates.Columns.Add("Status", 60);
                lvCertificates.Columns.Add("Ważny do", 80);

                // The order of these four items is the index that MethodToIndex and IndexToMethod
                // translate, so all three must change together. They are also added before
                // LoadAuthSettings sets SelectedIndex, because an index past the item count would
                // throw there.
                cboAuthMethod.Items.Add("Token KSeF (zakładka Główna)");
                cboAuthMethod.Items.Add("Certyfikat kwalifikowany / pieczęć");
                cboAuthMethod.Items.Add("Certyfikat z pliku PFX");
                cboAuthMethod.Items.Add("Certyfikat wewnętrzny KSeF");

                LoadAuthSettings();
            } catch (Exception ex) { _logger.Error("InitAuthTab: " + ex.Message); }
        }

        /// <summary>
        /// Settings are keyed by the normalized NIP and the environment name, so calling this after
        /// either one changes loads the settings of the new pair.
        /// </summary>
        private void LoadAuthSettings() {
            try {
                string nip = KSeFClient.Services.NipValidator.NormalizeNIP(txtNIP.Text);
                _authSettings = _configService.LoadAuthConfig(nip, GetSelectedEnvironmentName());

                // An unknown or empty method maps to index 0, the token entry.
                cboAuthMethod.SelectedIndex = MethodToIndex(_authSettings.AuthMethod);

                // Cleared first so that a certificate found for an earlier NIP or environment does
                // not remain selected.
                _selectedCert = null;
                // A stored thumbprint wins over a PFX path. cmdBrowsePfx_Click empties the
                // thumbprint, so a PFX setup reaches the second branch.
                if (!string.IsNullOrEmpty(_authSettings.CertThumbprint)) {
                    _selectedCert = _certStore.FindByThumbprint(_authSettings.CertThumbprint);
                    lblCertInfo.Text = _selectedCert != null
                        ? KSeFClient.Services.KSeFCertificateStore.Describe(_selectedCert)
                        : "Zapisany certyfikat nie został odnaleziony w magazynie Windows";
                } else if (_authSettings.AuthMethod == KSeFAuthMethods.Pfx && !string.IsNullOrEmpty(_authSettings.PfxPath)) {
                    lblCertInfo.Text = "Plik PFX: " + _authSettings.PfxPath;
                    // The decrypted password stays in memory so that ResolveCertificateForAuth can
                    // open the PFX without asking again.
                    _pfxPasswordPlain = KSeFClient.Infrastructure.SecretProtector.Unprotect(_authSettings.PfxPasswordProtected);
                }

                // UpdateAuthTabState assigns lblCertInfo in every branch, so the label text set
                // above is always replaced by its result.
                UpdateAuthTabState();
                UpdateOfflineCertLabel();
            } catch (Exception ex) { _logger.Error("LoadAuthSettings: " + ex.Message); }
        }

        /// <summary>
        /// Shows one of three states: no offline thumbprint saved, a thumbprint that is missing
        /// from the Windows store, or a certificate that was found. A found certificate past its
        /// NotAfter time is still shown as active, with an extra expiry line.
        /// </summary>
        private void UpdateOfflineCertLabel() {
            try {
                if (string.IsNullOrEmpty(_authSettings.OfflineCertThumbprint)) {
                    lblCertOfflineInfo.Text = "Certyfikat offline: BRAK.\r\n\r\nFaktury wystawiane w trybie offline będą drukowane jako WERSJA ROBOCZA (bez kodu QR certyfikatu) do czasu zamówienia lub wczytania certyfikatu.";
                    return;
                }
                System.Security.Cryptography.X509Certificates.X509Certificate2 cert = _certStore.FindByThumbprint(_authSettings.OfflineCertThumbprint);
                if (cert == null) {
                    lblCertOfflineInfo.Text = "Certyfikat offline: zapisany odcisk nie został odnaleziony w magazynie Windows.\r\nZamów lub wczytaj certyfikat ponownie.";
                    return;
                }
                lblCertOfflineInfo.Text = "Certyfikat offline: AKTYWNY\r\n" +
                    KSeFClient.Services.KSeFCertificateStore.Describe(cert) +
                    "\r\nnumer seryjny: " + cert.SerialNumber +
                    (cert.NotAfter < DateTime.Now ? "\r\nUWAGA: certyfikat WYGASŁ!" : "");
            } catch (Exception ex) { _logger.Error("UpdateOfflineCertLabel: " + ex.Message); }
        }

        /// <summary>
        /// Asks for the certificate file and then for its private key file, with the key dialog
        /// opening in the certificate's folder. Cancelling either dialog returns with nothing
        /// saved.
        /// </summary>
        private void cmdCertOfflineImport_Click(object sender, EventArgs e) {
            try {
                using (OpenFileDialog dlgCrt = new OpenFileDialog()) {
                    dlgCrt.Title = "Wskaż plik certyfikatu (.crt)";
                    dlgCrt.Filter = "Certyfikat (*.crt;*.cer;*.pem)|*.crt;*.cer;*.pem|Wszystkie pliki (*.*)|*.*";
                    if (dlgCrt.ShowDialog(this) != DialogResult.OK) return;
                    string crtPath = dlgCrt.FileName;

                    using (OpenFileDialog dlgKey = new OpenFileDialog()) {
                        dlgKey.Title = "Wskaż plik klucza prywatnego (.key)";
                        dlgKey.Filter = "Klucz prywatny (*.key;*.pem)|*.key;*.pem|Wszystkie pliki (*.*)|*.*";
                        dlgKey.InitialDirectory = Path.GetDirectoryName(crtPath);
                        if (dlgKey.ShowDialog(this) != DialogResult.OK) return;
                        string keyPath = dlgKey.FileName;

                        // LoadCrtKeyPair joins the two files into one certificate and returns null
                        // on failure, after writing the details to the log.
                        System.Security.Cryptography.X509Certificates.X509Certificate2 cert = _certStore.LoadCrtKeyPair(crtPath, keyPath);
                        if (cert == null) {
                            MessageBox.Show("Nie udało się wczytać certyfikatu.\r\nSzczegóły w logu (dolna część okna).",
                                "KSeF Client", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return;
                        }

                        // Only the thumbprint and serial number are kept, in fields separate from
                        // CertThumbprint, so the offline certificate never replaces the one used
                        // for login. Later lookups go through the Windows store by this
                        // thumbprint.
                        _authSettings.OfflineCertThumbprint = cert.Thumbprint;
                        _authSettings.OfflineCertSerial = cert.SerialNumber;
                        SaveAuthSettings();
                        UpdateOfflineCertLabel();
                        MessageBox.Show("Certyfikat OFFLINE został wczytany i zapisany.", "KSeF Client",
                            MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
            } catch (Exception ex) {
                _logger.Error("cmdCertOfflineImport: " + ex.Message);
                MessageBox.Show("Błąd importu certyfikatu: " + ex.Message, "KSeF Client", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Uses the same NIP and environment key as LoadAuthSettings, but it reads the NIP box as
        /// it is now, so settings go under whatever NIP has been typed since loading.
        /// </summary>
        private void SaveAuthSettings() {
            try {
                string nip = KSeFClient.Services.NipValidator.NormalizeNIP(txtNIP.Text);
                _configService.SaveAuthConfig(nip, GetSelectedEnvironmentName(), _authSettings);
            } catch (Exception ex) { _logger.Error("SaveAuthSettings: " + ex.Message); }
        }

        /// <summary>
        /// Inverse of IndexToMethod. For example, Pfx maps to 2 and any unknown string maps to 0.
        /// </summary>
        static int MethodToIndex(string method) {
            switch (method) {
                case KSeFAuthMethods.Certificate: return 1;
                case KSeFAuthMethods.Pfx: return 2;
                case KSeFAuthMethods.InternalCertificate: return 3;
                default: return 0;
            }
        }

        /// <summary>
        /// Any index outside 1 to 3, including -1 when nothing is selected, falls back to Token.
        /// </summary>
        static string IndexToMethod(int index) {
            switch (index) {
                case 1: return KSeFAuthMethods.Certificate;
                case 2: return KSeFAuthMethods.Pfx;
                case 3: return KSeFAuthMethods.InternalCertificate;
                default: return KSeFAuthMethods.Token;
            }
        }

        /// <summary>
        /// The store picker shows only for certificate methods other than PFX, and the file browser
        /// only for PFX. With token login both are hidden and the certificate controls are
        /// disabled.
        /// </summary>
        private void UpdateAuthTabState() {
            bool certBased = _authSettings.IsCertificateBased;
            bool pfx = _authSettings.AuthMethod == KSeFAuthMethods.Pfx;

            cmdSelectCert.Visible = certBased && !pfx;
            cmdBrowsePfx.Visible = pfx;
            cmdAuthCert.Enabled = certBased;
            grpCertKsef.Enabled = certBased;

            if (!certBased) {
                lblCertInfo.Text = "Logowanie tokenem KSeF - użyj zakładki Główna.";
                return;
            }

            // A loaded certificate is described first. For PFX without one, the saved path is
            // shown. Otherwise the label asks the user to pick a file or a certificate, depending
            // on the method.
            if (_selectedCert != null) {
                lblCertInfo.Text = KSeFClient.Services.KSeFCertificateStore.Describe(_selectedCert);
            } else if (pfx && !string.IsNullOrEmpty(_authSettings.PfxPath)) {
                lblCertInfo.Text = "Plik PFX: " + _authSettings.PfxPath;
            } else {
                lblCertInfo.Text = pfx
                    ? "Wskaż plik PFX z certyfikatem."
                    : "Nie wybrano certyfikatu - kliknij \"Wybierz...\".";
            }
        }

        #region Authentication tab events

        /// <summary>
        /// The method is stored and the controls updated before saving, so the saved setting always
        /// matches what the combo shows.
        /// </summary>
        private void cboAuthMethod_SelectedIndexChanged(object sender, EventArgs e) {
            if (m_IsLoading) return;
            try {
                _authSettings.AuthMethod = IndexToMethod(cboAuthMethod.SelectedIndex);
                UpdateAuthTabState();
                SaveAuthSettings();
                _logger.Log("Metoda logowania: " + KSeFClient.Models.KSeFAuthMethods.GetDisplayName(_authSettings.AuthMethod));
            } catch (Exception ex) { _logger.Error("cboAuthMethod: " + ex.Message); }
        }

        /// <summary>
        /// Cancelling the picker returns null and leaves the settings untouched. Only the
        /// thumbprint is saved, and PfxPath is left as it was.
        /// </summary>
        private void cmdSelectCert_Click(object sender, EventArgs e) {
            try {
                System.Security.Cryptography.X509Certificates.X509Certificate2 cert = _certStore.PickFromStoreUI(this);
                if (cert == null) return;

                _selectedCert = cert;
                _authSettings.CertThumbprint = cert.Thumbprint;
                lblCertInfo.Text = KSeFClient.Services.KSeFCertificateStore.Describe(cert);
                SaveAuthSettings();
                _logger.Log("Wybrano certyfikat: " + KSeFClient.Services.KSeFXadesSigner.GetShortSubject(cert));

                // The certificate still stays selected. This only warns that
                // ResolveCertificateForAuth(false) will refuse it during unattended login.
                if (_certStore.RequiresUserInteraction(cert)) {
                    _logger.Log("Certyfikat wymaga PIN - automatyczne logowanie w tle będzie pomijane.");
                }
            } catch (Exception ex) { _logger.Error("cmdSelectCert: " + ex.Message); }
        }

        /// <summary>
        /// The password is asked for only after a file is chosen. A null reply means cancel, while
        /// an empty string is passed to LoadPfx as a real password.
        /// </summary>
        private void cmdBrowsePfx_Click(object sender, EventArgs e) {
            try {
                using (OpenFileDialog dlg = new OpenFileDialog()) {
                    dlg.Filter = "Certyfikaty (*.pfx;*.p12)|*.pfx;*.p12|Wszystkie pliki (*.*)|*.*";
                    dlg.Title = "Wskaż plik certyfikatu";
                    if (dlg.ShowDialog(this) != DialogResult.OK) return;

                    string password = PromptForPassword();
                    if (password == null) return;

                    System.Security.Cryptography.X509Certificates.X509Certificate2 cert = _certStore.LoadPfx(dlg.FileName, password);
                    if (cert == null) {
                        MessageBox.Show("Nie udało się wczytać certyfikatu.\r\n\r\nSprawdź, czy hasło jest poprawne i czy plik zawiera klucz prywatny.",
                            "KSeF Client", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }

                    _selectedCert = cert;
                    _pfxPasswordPlain = password;
                    _authSettings.PfxPath = dlg.FileName;
                    // The thumbprint is emptied so that the next LoadAuthSettings takes the PFX
                    // path branch instead of searching the store.
                    _authSettings.CertThumbprint = "";
                    // The password is written to the settings only in protected form, and the
                    // plain text is kept only in _pfxPasswordPlain.
                    _authSettings.PfxPasswordProtected = KSeFClient.Infrastructure.SecretProtector.Protect(password);
                    lblCertInfo.Text = KSeFClient.Services.KSeFCertificateStore.Describe(cert);
                    SaveAuthSettings();
                    _logger.Log("Wczytano certyfikat z pliku: " + KSeFClient.Services.KSeFXadesSigner.GetShortSubject(cert));
                }
            } catch (Exception ex) { _logger.Error("cmdBrowsePfx: " + ex.Message); }
        }

        /// <summary>
        /// Builds a small modal dialog in code. It returns the typed text on OK (possibly empty)
        /// and null on Cancel, Escape or closing the window. Enter acts as OK through AcceptButton.
        /// </summary>
        private string PromptForPassword() {
            using (Form frm = new Form()) {
                using (Label lbl = new Label())
                using (TextBox txt = new TextBox())
                using (Button ok = new Button())
                using (Button cancel = new Button()) {
                    frm.Text = "Hasło do certyfikatu";
                    frm.FormBorderStyle = FormBorderStyle.FixedDialog;
                    frm.StartPosition = FormStartPosition.CenterParent;
                    frm.MinimizeBox = false;
                    frm.MaximizeBox = false;
                    frm.ClientSize = new Size(320, 110);

                    lbl.SetBounds(12, 14, 296, 16);
                    lbl.Text = "Podaj hasło do pliku PFX:";

                    txt.SetBounds(12, 36, 296, 20);
                    txt.UseSystemPasswordChar = true;

                    ok.SetBounds(146, 70, 78, 24);
                    ok.Text = "OK";
                    ok.DialogResult = DialogResult.OK;

                    cancel.SetBounds(230, 70, 78, 24);
                    cancel.Text = "Anuluj";
                    cancel.DialogResult = DialogResult.Cancel;

                    frm.Controls.AddRange(new Control[] { lbl, txt, ok, cancel });
                    frm.AcceptButton = ok;
                    frm.CancelButton = cancel;

                    // The text is read before the using blocks dispose the controls.
                    return frm.ShowDialog(this) == DialogResult.OK ? txt.Text : null;
                }
            }
        }

        /// <summary>
        /// The certificate is resolved before the NIP check, so a PFX password prompt can appear
        /// even when the NIP is empty. The login runs on the UI thread, and the finally block
        /// restores the button and cursor even when it throws.
        /// </summary>
        private void cmdAuthCert_Click(object sender, EventArgs e) {
            try {
                System.Security.Cryptography.X509Certificates.X509Certificate2 cert;
                cert = ResolveCertificateForAuth(true);
                if (cert == null) return;

                if (string.IsNullOrEmpty(txtNIP.Text.Trim())) {
                    MessageBox.Show("Wprowadź NIP firmy na zakładce Główna.", "KSeF Client", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                this.Cursor = Cursors.WaitCursor;
                cmdAuthCert.Enabled = false;
                try {
                    if (AuthenticateWithCertificate(cert)) {
                        UpdateStatusLabels();
                        MessageBox.Show("Zalogowano do KSeF podpisem.", "KSeF Client", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    } else {
                        MessageBox.Show("Logowanie nie powiodło się. Szczegóły w logu poniżej.", "KSeF Client",
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                } finally {
                    cmdAuthCert.Enabled = true;
                    this.Cursor = Cursors.Default;
                }
            } catch (Exception ex) { _logger.Error("cmdAuthCert: " + ex.Message); }
        }

        /// <summary>
        /// Returns true only after a challenge is fetched, the request is built and signed, and the
        /// login call succeeds. Each failing step is logged and returns false, and any exception
        /// also gives false.
        /// </summary>
        private bool AuthenticateWithCertificate(System.Security.Cryptography.X509Certificates.X509Certificate2 cert) {
            try {
                KSeFClient.Models.KSeFConfig config = KSeFClient.Infrastructure.AppState.Instance.Config;
                // The identifier and its type are stored back into the shared config before the
                // auth service is initialized with it.
                var parsedId = KSeFClient.Services.NipValidator.ParseIdentifier(txtNIP.Text.Trim());
                config.NIP = parsedId.Value;
                config.IdentifierType = parsedId.Mode;
                config.BaseUrl = GetSelectedEnvironmentUrl();
                _authService.Initialize(config);
                // The login itself needs no KSeF public keys, but batch and export encryption do,
                // so they are loaded here as the token login does.
                _authService.LoadPublicKeys();

                _logger.Log("Logowanie podpisem (" + KSeFClient.Models.KSeFAuthMethods.GetDisplayName(_authSettings.AuthMethod) + ")...");
                // The challenge is always requested with the literal "nip", whatever identifier
                // type was parsed above.
                KSeFClient.Models.KSeFAuthChallenge challenge = _authService.GetAuthChallenge("nip");
                if (challenge == null || !challenge.Success) {
                    _logger.Log("BŁĄD: nie udało się pobrać challenge - " + (challenge != null ? challenge.ErrorMessage : "brak odpowiedzi"));
                    return false;
                }
                // The identifier type from the parse above and the subject identifier type from
                // the auth settings both go into the request XML.
                string unsignedXml = _xadesSigner.BuildAuthTokenRequestXml(challenge.Challenge, config.IdentifierType, config.NIP,
                    _authSettings.SubjectIdentifierType);
                string signedXml = _xadesSigner.SignXadesEnveloped(unsignedXml, cert);
                if (string.IsNullOrEmpty(signedXml)) {
                    _logger.Log("BŁĄD: podpisanie dokumentu nie powiodło się.");
                    return false;
                }

                // Every environment name except exactly "PROD" is sent as a test environment.
                bool isTest = GetSelectedEnvironmentName() != "PROD";
                KSeFClient.Models.KSeFAuthResult res = _authService.AuthenticateWithXades(signedXml, isTest);
                if (!res.Success) {
                    _logger.Log("BŁĄD logowania: " + res.ErrorCode + " - " + res.ErrorMessage);
                    return false;
                }

                // The expiry is read from the shared config after the login, and the format shows
                // only the time of day.
                _logger.Log("Zalogowano podpisem. Sesja ważna do " + config.TokenExpiry.ToString("HH:mm:ss"));
                return true;
            } catch (Exception ex) { _logger.Error("AuthenticateWithCertificate: " + ex.Message); return false; }
        }

        // Resolves the certificate to use for authentication. When interactive=false, certificates that
        // require a PIN prompt are skipped (for unattended auto-login).
        private System.Security.Cryptography.X509Certificates.X509Certificate2 ResolveCertificateForAuth(bool interactive) {
            // For PFX, the file is reloaded from PfxPath on every call and no PIN check is made.
            // The other methods look the certificate up in the store by its saved thumbprint.
            System.Security.Cryptography.X509Certificates.X509Certificate2 cert;

            if (_authSettings.AuthMethod == KSeFAuthMethods.Pfx) {
                // The password is taken from memory first, then from the stored protected value.
                // For example, an empty in-memory password and a stored one that decrypts to a
                // non-empty string gives a load with no prompt. A decrypted password is not cached
                // here, so unattended calls decrypt it each time.
                string password = _pfxPasswordPlain;
                if (string.IsNullOrEmpty(password))
                    password = KSeFClient.Infrastructure.SecretProtector.Unprotect(_authSettings.PfxPasswordProtected);
                if (string.IsNullOrEmpty(password)) {
                    // With nothing stored and interactive=false, the method returns null instead
                    // of showing a dialog.
                    if (!interactive) return null;
                    password = PromptForPassword();
                    if (password == null) return null;
                    // A password typed here is cached in memory but not saved to the settings.
                    _pfxPasswordPlain = password;
                }
                return _certStore.LoadPfx(_authSettings.PfxPath, password);
            }

            if (string.IsNullOrEmpty(_authSettings.CertThumbprint)) {
                if (interactive) MessageBox.Show("Najpierw wybierz certyfikat.", "KSeF Client", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return null;
            }

            cert = _certStore.FindByThumbprint(_authSettings.CertThumbprint);
            if (cert == null) {
                if (interactive) MessageBox.Show("Nie znaleziono zapisanego certyfikatu w magazynie Windows.\r\nWybierz certyfikat ponownie.",
                    "KSeF Client", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return null;
            }

            // Only unattended calls check for a PIN, so an interactive login may still show the
            // certificate's own PIN prompt.
            if (!interactive && _certStore.RequiresUserInteraction(cert)) {
                _logger.Log("Automatyczne logowanie pominięte - certyfikat wymaga podania PIN.");
                return null;
            }
            return cert;
        }

        /// <summary>
        /// Tries the login only when the method is certificate based, the settings allow unattended
        /// use, and a certificate resolves without user input. Otherwise it returns false without
        /// prompting.
        /// </summary>
        private bool AutoAuthenticateWithCert() {
            try {
                if (!_authSettings.IsCertificateBased) return false;
                if (!_authSettings.CanAuthenticateUnattended()) return false;
                System.Security.Cryptography.X509Certificates.X509Certificate2 cert = ResolveCertificateForAuth(false);
                if (cert == null) return false;
                return AuthenticateWithCertificate(cert);
            } catch (Exception ex) { _logger.Error("AutoAuthenticateWithCert: " + ex.Message); return false; }
        }

        #endregion

        #region KSeF certificates

        /// <summary>
        /// Needs a valid token because the certificate list comes from the KSeF service. The list
        /// is cleared before the result is checked, so a failed query leaves it empty.
        /// </summary>
        private void cmdCertRefresh_Click(object sender, EventArgs e) {
            try {
                if (!_authService.IsTokenValid()) {
                    MessageBox.Show("Najpierw zaloguj się do KSeF.", "KSeF Client", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                this.Cursor = Cursors.WaitCursor;
                try {
                    KSeFClient.Models.CertQueryResult result = _certService.Query(null);
                    lvCertificates.Items.Clear();

                    if (!result.Success) {
                        _logger.Log("Nie udało się pobrać listy certyfikatów: " + result.ErrorMessage);
                        return;
                    }

                    foreach (KSeFClient.Models.CertListItem c in result.Certificates) {
                        ListViewItem li = new ListViewItem(c.Name);
                        li.SubItems.Add(c.Type);
                        li.SubItems.Add(c.Status);
                        // A ValidTo of DateTime.MinValue means no date, and is shown as "-".
                        li.SubItems.Add(c.ValidTo == DateTime.MinValue ? "-" : c.ValidTo.ToString("yyyy-MM-dd"));
                        // The serial number is kept in Tag so that later actions on a selected row
                        // can identify the certificate.
                        li.Tag = c.SerialNumber;
                        lvCertificates.Items.Add(li);
                    }

                    KSeFClient.Models.CertLimitsResult limits = _certService.GetLimits();
                    // Shown as remaining over total. For example, 3 left of 5 gives "Limit: 3/5",
                    // and a failed limits call shows "-/-".
                    lblCertLimits.Text = limits.Success
                        ? "Limit: " + limits.CertificateRemaining + "/" + limits.CertificateLimit
                        : "Limit: -/-";
                    _logger.Log("Certyfikaty KSeF: " + result.Certificates.Count + " szt.");
                } finally {
                    this.Cursor = Cursors.Default;
                }
            } catch (Exception ex) { _logger.Error("cmdCertRefresh: " + ex.Message); }
        }

        /// <summary>
        /// The two request buttons differ only in the certificate type string passed to
        /// RequestCertificate.
        /// </summary>
        private void cmdCertRequest_Click(object sender, EventArgs e) {
            RequestCertificate("Authentication");
        }

        private void cmdCertOfflineRequest_Click(object sender, EventArgs e) {
            RequestCertificate("Offline");
        }

        #endregion
    }
}
