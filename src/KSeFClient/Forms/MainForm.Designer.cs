using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace KSeFClient.Forms
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Builds the main window; tab order is Główna, Dodatkowa, Inne, Uwierzytelnianie, Offline.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            fraConfig = new System.Windows.Forms.Panel();
            picConfigIcon = new System.Windows.Forms.PictureBox();
            lblConfigTitle = new System.Windows.Forms.Label();
            tabConfig = new System.Windows.Forms.TabControl();
            tabGlowna = new System.Windows.Forms.TabPage();
            lblEnvironment = new System.Windows.Forms.Label();
            cboEnvironment = new System.Windows.Forms.ComboBox();
            lblNIP = new System.Windows.Forms.Label();
            txtNIP = new System.Windows.Forms.TextBox();
            lblToken = new System.Windows.Forms.Label();
            pnlToken = new System.Windows.Forms.Panel();
            btnShowToken = new System.Windows.Forms.Button();
            txtToken = new System.Windows.Forms.TextBox();
            cmdTokenHelp = new System.Windows.Forms.Button();
            cmdAuthenticate = new System.Windows.Forms.Button();
            chkPominWysylke = new System.Windows.Forms.CheckBox();
            chkPominPobieranie = new System.Windows.Forms.CheckBox();
            chkPobierajSprzedazowe = new System.Windows.Forms.CheckBox();
            chkDownloadUpo = new System.Windows.Forms.CheckBox();
            chkKSeFMode = new System.Windows.Forms.CheckBox();
            tabDodatkowa = new System.Windows.Forms.TabPage();
            lblFiltrowanie = new System.Windows.Forms.Label();
            chkWysylajZagraniczne = new System.Windows.Forms.CheckBox();
            chkWysylajPrywatne = new System.Windows.Forms.CheckBox();
            lblUpoFolder = new System.Windows.Forms.Label();
            txtUpoFolder = new System.Windows.Forms.TextBox();
            lblBatchFolder = new System.Windows.Forms.Label();
            txtBatchFolder = new System.Windows.Forms.TextBox();
            lblSyncFolder = new System.Windows.Forms.Label();
            txtSyncFolder = new System.Windows.Forms.TextBox();
            lblSyncDays = new System.Windows.Forms.Label();
            cboSyncDays = new System.Windows.Forms.ComboBox();
            chkAutoSync = new System.Windows.Forms.CheckBox();
            cboAutoSyncInterval = new System.Windows.Forms.ComboBox();
            lblAutoSyncInterval = new System.Windows.Forms.Label();
            lblSyncDaysUnit = new System.Windows.Forms.Label();
            tabUwierzytelnianie = new System.Windows.Forms.TabPage();
            grpMetoda = new System.Windows.Forms.GroupBox();
            lblAuthMethod = new System.Windows.Forms.Label();
            cboAuthMethod = new System.Windows.Forms.ComboBox();
            lblCertInfo = new System.Windows.Forms.Label();
            cmdSelectCert = new System.Windows.Forms.Button();
            cmdBrowsePfx = new System.Windows.Forms.Button();
            cmdAuthCert = new System.Windows.Forms.Button();
            grpCertKsef = new System.Windows.Forms.GroupBox();
            lvCertificates = new System.Windows.Forms.ListView();
            cmdCertRefresh = new System.Windows.Forms.Button();
            cmdCertRequest = new System.Windows.Forms.Button();
            cmdCertRevoke = new System.Windows.Forms.Button();
            lblCertLimits = new System.Windows.Forms.Label();
            tabOffline = new System.Windows.Forms.TabPage();
            lblOfflineOpis = new System.Windows.Forms.Label();
            cmdCertOfflineRequest = new System.Windows.Forms.Button();
            cmdCertOfflineImport = new System.Windows.Forms.Button();
            lblCertOfflineInfo = new System.Windows.Forms.Label();
            tabInne = new System.Windows.Forms.TabPage();
            chkOgraniczNazwa = new System.Windows.Forms.CheckBox();
            chkWyciszKomunikaty = new System.Windows.Forms.CheckBox();
            picKSeFLogo = new System.Windows.Forms.PictureBox();
            fraActions = new System.Windows.Forms.GroupBox();
            fraLog = new System.Windows.Forms.GroupBox();
            txtLog = new System.Windows.Forms.TextBox();
            cmdCopyLog = new System.Windows.Forms.Button();
            cmdBrowseInvoices = new System.Windows.Forms.Button();
            lblStatus = new System.Windows.Forms.Label();
            lblAuthStatus = new System.Windows.Forms.Label();
            lblSessionStatus = new System.Windows.Forms.Label();
            tmrSignalCheck = new System.Windows.Forms.Timer(components);
            tmrTokenCheck = new System.Windows.Forms.Timer(components);
            tmrProcessingCheck = new System.Windows.Forms.Timer(components);
            tmrAutoSync = new System.Windows.Forms.Timer(components);
            tmrUpdateCheck = new System.Windows.Forms.Timer(components);
            fraConfig.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(picConfigIcon)).BeginInit();
            tabConfig.SuspendLayout();
            tabGlowna.SuspendLayout();
            pnlToken.SuspendLayout();
            tabDodatkowa.SuspendLayout();
            tabInne.SuspendLayout();
            tabUwierzytelnianie.SuspendLayout();
            grpMetoda.SuspendLayout();
            grpCertKsef.SuspendLayout();
            tabOffline.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(picKSeFLogo)).BeginInit();
            fraLog.SuspendLayout();
            SuspendLayout();
            // 
            // fraConfig
            // 
            fraConfig.BorderStyle = BorderStyle.FixedSingle;
            fraConfig.Controls.Add(picConfigIcon);
            fraConfig.Controls.Add(lblConfigTitle);
            fraConfig.Controls.Add(tabConfig);
            fraConfig.Location = new System.Drawing.Point(12, 12);
            fraConfig.Name = "fraConfig";
            fraConfig.Size = new System.Drawing.Size(427, 280);
            fraConfig.TabIndex = 0;
            // 
            // picConfigIcon
            // 
            picConfigIcon.Location = new System.Drawing.Point(453, 3);
            picConfigIcon.Name = "picConfigIcon";
            picConfigIcon.Size = new System.Drawing.Size(18, 18);
            picConfigIcon.TabIndex = 101;
            picConfigIcon.TabStop = false;
            // 
            // lblConfigTitle
            // 
            lblConfigTitle.BackColor = SystemColors.Control;
            lblConfigTitle.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold);
            lblConfigTitle.Location = new System.Drawing.Point(7, 0);
            lblConfigTitle.Name = "lblConfigTitle";
            lblConfigTitle.Size = new System.Drawing.Size(464, 18);
            lblConfigTitle.TabIndex = 100;
            lblConfigTitle.Text = "Konfiguracja";
            lblConfigTitle.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // tabConfig
            // 
            tabConfig.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            tabConfig.Controls.Add(tabGlowna);
            tabConfig.Controls.Add(tabDodatkowa);
            tabConfig.Controls.Add(tabInne);
            tabConfig.Controls.Add(tabUwierzytelnianie);
            tabConfig.Controls.Add(tabOffline);
            tabConfig.Location = new System.Drawing.Point(6, 14);
            tabConfig.Name = "tabConfig";
            tabConfig.SelectedIndex = 0;
            tabConfig.Size = new System.Drawing.Size(416, 261);
            tabConfig.TabIndex = 0;
            // 
            // tabGlowna
            // 
            tabGlowna.Controls.Add(lblEnvironment);
            tabGlowna.Controls.Add(cboEnvironment);
            tabGlowna.Controls.Add(lblNIP);
            tabGlowna.Controls.Add(txtNIP);
            tabGlowna.Controls.Add(lblToken);
            tabGlowna.Controls.Add(pnlToken);
            tabGlowna.Controls.Add(cmdTokenHelp);
            tabGlowna.Controls.Add(cmdAuthenticate);
            tabGlowna.Controls.Add(chkPominWysylke);
            tabGlowna.Controls.Add(chkPominPobieranie);
            tabGlowna.Controls.Add(chkDownloadUpo);
            tabGlowna.Controls.Add(chkKSeFMode);
            tabGlowna.Location = new System.Drawing.Point(4, 22);
            tabGlowna.Name = "tabGlowna";
            tabGlowna.Padding = new Padding(6);
            tabGlowna.Size = new System.Drawing.Size(408, 235);
            tabGlowna.TabIndex = 0;
            tabGlowna.Text = "Główna";
            // 
            // lblEnvironment
            // 
            lblEnvironment.AutoSize = true;
            lblEnvironment.Location = new System.Drawing.Point(9, 16);
            lblEnvironment.Name = "lblEnvironment";
            lblEnvironment.Size = new System.Drawing.Size(65, 13);
            lblEnvironment.TabIndex = 0;
            lblEnvironment.Text = "Środowisko:";
            // 
            // cboEnvironment
            // 
            cboEnvironment.DropDownStyle = ComboBoxStyle.DropDownList;
            cboEnvironment.Items.AddRange(new object[] { "TEST - api-test.ksef.mf.gov.pl", "DEMO - api-demo.ksef.mf.gov.pl", "PROD - api.ksef.mf.gov.pl" });
            cboEnvironment.Location = new System.Drawing.Point(100, 13);
            cboEnvironment.Name = "cboEnvironment";
            cboEnvironment.Size = new System.Drawing.Size(300, 21);
            cboEnvironment.TabIndex = 1;
            cboEnvironment.SelectedIndexChanged += cboEnvironment_SelectedIndexChanged;
            // 
            // lblNIP
            // 
            lblNIP.AutoSize = true;
            lblNIP.Location = new System.Drawing.Point(9, 46);
            lblNIP.Name = "lblNIP";
            lblNIP.Size = new System.Drawing.Size(28, 13);
            lblNIP.TabIndex = 2;
            lblNIP.Text = "NIP:";
            // 
            // txtNIP
            // 
            txtNIP.Location = new System.Drawing.Point(100, 39);
            txtNIP.Name = "txtNIP";
            txtNIP.Size = new System.Drawing.Size(150, 20);
            txtNIP.TabIndex = 3;
            // 
            // lblToken
            // 
            lblToken.AutoSize = true;
            lblToken.Location = new System.Drawing.Point(9, 76);
            lblToken.Name = "lblToken";
            lblToken.Size = new System.Drawing.Size(70, 13);
            lblToken.TabIndex = 4;
            lblToken.Text = "Token KSeF:";
            // 
            // pnlToken
            // 
            pnlToken.BackColor = SystemColors.Window;
            pnlToken.Controls.Add(btnShowToken);
            pnlToken.Controls.Add(txtToken);
            pnlToken.Location = new System.Drawing.Point(100, 72);
            pnlToken.Name = "pnlToken";
            pnlToken.Size = new System.Drawing.Size(300, 22);
            pnlToken.TabIndex = 5;
            pnlToken.Paint += pnlToken_Paint;
            // 
            // btnShowToken
            // 
            btnShowToken.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnShowToken.BackColor = SystemColors.Window;
            btnShowToken.Cursor = Cursors.Hand;
            btnShowToken.FlatAppearance.BorderSize = 0;
            btnShowToken.FlatAppearance.MouseOverBackColor = System.Drawing.Color.FromArgb(232, 240, 254);
            btnShowToken.FlatStyle = FlatStyle.Flat;
            btnShowToken.Location = new System.Drawing.Point(278, 2);
            btnShowToken.Name = "btnShowToken";
            btnShowToken.Size = new System.Drawing.Size(20, 18);
            btnShowToken.TabIndex = 0;
            btnShowToken.TabStop = false;
            btnShowToken.UseVisualStyleBackColor = false;
            btnShowToken.Click += btnShowToken_Click;
            btnShowToken.Paint += btnShowToken_Paint;
            // 
            // txtToken
            // 
            txtToken.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            txtToken.BackColor = SystemColors.Window;
            txtToken.BorderStyle = BorderStyle.None;
            txtToken.Font = new System.Drawing.Font("Segoe UI", 8.25F);
            txtToken.Location = new System.Drawing.Point(3, 3);
            txtToken.Name = "txtToken";
            txtToken.PasswordChar = '*';
            txtToken.Size = new System.Drawing.Size(274, 15);
            txtToken.TabIndex = 1;
            txtToken.Enter += txtToken_Enter;
            txtToken.Leave += txtToken_Leave;
            // 
            // cmdTokenHelp
            // 
            cmdTokenHelp.Location = new System.Drawing.Point(196, 100);
            cmdTokenHelp.Name = "cmdTokenHelp";
            cmdTokenHelp.Size = new System.Drawing.Size(91, 28);
            cmdTokenHelp.TabIndex = 6;
            cmdTokenHelp.Text = "Pomoc";
            cmdTokenHelp.Click += cmdTokenHelp_Click;
            // 
            // cmdAuthenticate
            // 
            cmdAuthenticate.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold);
            cmdAuthenticate.Location = new System.Drawing.Point(293, 100);
            cmdAuthenticate.Name = "cmdAuthenticate";
            cmdAuthenticate.Size = new System.Drawing.Size(106, 28);
            cmdAuthenticate.TabIndex = 7;
            cmdAuthenticate.Text = "Uwierzytelnij";
            cmdAuthenticate.Click += cmdAuthenticate_Click;
            // 
            // chkPominWysylke
            // 
            chkPominWysylke.AutoSize = true;
            chkPominWysylke.Location = new System.Drawing.Point(12, 192);
            chkPominWysylke.Name = "chkPominWysylke";
            chkPominWysylke.Size = new System.Drawing.Size(185, 17);
            chkPominWysylke.TabIndex = 9;
            chkPominWysylke.Text = "Pomiń eksport faktur do KSeF";
            chkPominWysylke.CheckedChanged += chkPominWysylke_CheckedChanged;
            // 
            // chkPominPobieranie
            // 
            chkPominPobieranie.AutoSize = true;
            chkPominPobieranie.Location = new System.Drawing.Point(12, 214);
            chkPominPobieranie.Name = "chkPominPobieranie";
            chkPominPobieranie.Size = new System.Drawing.Size(174, 17);
            chkPominPobieranie.TabIndex = 10;
            chkPominPobieranie.Text = "Pomiń pobieranie faktur z KSeF";
            chkPominPobieranie.CheckedChanged += chkPominPobieranie_CheckedChanged;
            // 
            // chkPobierajSprzedazowe
            // 
            chkPobierajSprzedazowe.AutoSize = true;
            chkPobierajSprzedazowe.Location = new System.Drawing.Point(12, 215);
            chkPobierajSprzedazowe.Name = "chkPobierajSprzedazowe";
            chkPobierajSprzedazowe.Size = new System.Drawing.Size(250, 17);
            chkPobierajSprzedazowe.TabIndex = 15;
            chkPobierajSprzedazowe.Text = "Pobieraj też faktury sprzedażowe (wystawione)";
            chkPobierajSprzedazowe.CheckedChanged += chkPobierajSprzedazowe_CheckedChanged;
            // 
            // chkDownloadUpo
            // 
            chkDownloadUpo.AutoSize = true;
            chkDownloadUpo.Location = new System.Drawing.Point(12, 169);
            chkDownloadUpo.Name = "chkDownloadUpo";
            chkDownloadUpo.Size = new System.Drawing.Size(147, 17);
            chkDownloadUpo.TabIndex = 8;
            chkDownloadUpo.Text = "Pobierz UPO po wysłaniu";
            // 
            // chkKSeFMode
            // 
            chkKSeFMode.AutoSize = true;
            chkKSeFMode.Location = new System.Drawing.Point(12, 146);
            chkKSeFMode.Name = "chkKSeFMode";
            chkKSeFMode.Size = new System.Drawing.Size(236, 17);
            chkKSeFMode.TabIndex = 11;
            chkKSeFMode.Text = "Tryb KSeF (blokada edycji i usuwania faktur)";
            chkKSeFMode.CheckedChanged += chkKSeFMode_CheckedChanged;
            // 
            // tabDodatkowa
            // 
            tabDodatkowa.Controls.Add(lblFiltrowanie);
            tabDodatkowa.Controls.Add(chkWysylajZagraniczne);
            tabDodatkowa.Controls.Add(chkWysylajPrywatne);
            tabDodatkowa.Controls.Add(chkPobierajSprzedazowe);
            tabDodatkowa.Controls.Add(lblUpoFolder);
            tabDodatkowa.Controls.Add(txtUpoFolder);
            tabDodatkowa.Controls.Add(lblBatchFolder);
            tabDodatkowa.Controls.Add(txtBatchFolder);
            tabDodatkowa.Controls.Add(lblSyncFolder);
            tabDodatkowa.Controls.Add(txtSyncFolder);
            tabDodatkowa.Controls.Add(lblSyncDays);
            tabDodatkowa.Controls.Add(cboSyncDays);
            tabDodatkowa.Controls.Add(chkAutoSync);
            tabDodatkowa.Controls.Add(cboAutoSyncInterval);
            tabDodatkowa.Controls.Add(lblAutoSyncInterval);
            tabDodatkowa.Controls.Add(lblSyncDaysUnit);
            tabDodatkowa.Location = new System.Drawing.Point(4, 22);
            tabDodatkowa.Name = "tabDodatkowa";
            tabDodatkowa.Padding = new Padding(6);
            tabDodatkowa.Size = new System.Drawing.Size(408, 235);
            tabDodatkowa.TabIndex = 1;
            tabDodatkowa.Text = "Dodatkowa";
            // 
            // tabUwierzytelnianie
            // 
            tabUwierzytelnianie.Controls.Add(grpMetoda);
            tabUwierzytelnianie.Controls.Add(grpCertKsef);
            tabUwierzytelnianie.Location = new System.Drawing.Point(4, 22);
            tabUwierzytelnianie.Name = "tabUwierzytelnianie";
            tabUwierzytelnianie.Padding = new Padding(6);
            tabUwierzytelnianie.Size = new System.Drawing.Size(408, 235);
            tabUwierzytelnianie.TabIndex = 3;
            tabUwierzytelnianie.Text = "Uwierzytelnianie";
            // 
            // grpMetoda
            // 
            grpMetoda.Controls.Add(lblAuthMethod);
            grpMetoda.Controls.Add(cboAuthMethod);
            grpMetoda.Controls.Add(lblCertInfo);
            grpMetoda.Controls.Add(cmdSelectCert);
            grpMetoda.Controls.Add(cmdBrowsePfx);
            grpMetoda.Controls.Add(cmdAuthCert);
            grpMetoda.Location = new System.Drawing.Point(8, 6);
            grpMetoda.Name = "grpMetoda";
            grpMetoda.Size = new System.Drawing.Size(392, 110);
            grpMetoda.TabIndex = 0;
            grpMetoda.TabStop = false;
            grpMetoda.Text = "Metoda logowania";
            // 
            // lblAuthMethod
            // 
            lblAuthMethod.AutoSize = true;
            lblAuthMethod.Location = new System.Drawing.Point(10, 22);
            lblAuthMethod.Name = "lblAuthMethod";
            lblAuthMethod.Size = new System.Drawing.Size(46, 13);
            lblAuthMethod.TabIndex = 0;
            lblAuthMethod.Text = "Metoda:";
            // 
            // cboAuthMethod
            // 
            cboAuthMethod.DropDownStyle = ComboBoxStyle.DropDownList;
            cboAuthMethod.Location = new System.Drawing.Point(72, 18);
            cboAuthMethod.Name = "cboAuthMethod";
            cboAuthMethod.Size = new System.Drawing.Size(310, 21);
            cboAuthMethod.TabIndex = 1;
            cboAuthMethod.SelectedIndexChanged += cboAuthMethod_SelectedIndexChanged;
            // 
            // lblCertInfo
            // 
            lblCertInfo.Location = new System.Drawing.Point(10, 45);
            lblCertInfo.Name = "lblCertInfo";
            lblCertInfo.Size = new System.Drawing.Size(372, 30);
            lblCertInfo.TabIndex = 2;
            lblCertInfo.Text = "Nie wybrano certyfikatu";
            // 
            // cmdSelectCert
            // 
            cmdSelectCert.Location = new System.Drawing.Point(10, 80);
            cmdSelectCert.Name = "cmdSelectCert";
            cmdSelectCert.Size = new System.Drawing.Size(110, 23);
            cmdSelectCert.TabIndex = 3;
            cmdSelectCert.Text = "Wybierz...";
            cmdSelectCert.UseVisualStyleBackColor = true;
            cmdSelectCert.Click += cmdSelectCert_Click;
            // 
            // cmdBrowsePfx
            // 
            cmdBrowsePfx.Location = new System.Drawing.Point(126, 80);
            cmdBrowsePfx.Name = "cmdBrowsePfx";
            cmdBrowsePfx.Size = new System.Drawing.Size(110, 23);
            cmdBrowsePfx.TabIndex = 4;
            cmdBrowsePfx.Text = "Plik PFX...";
            cmdBrowsePfx.UseVisualStyleBackColor = true;
            cmdBrowsePfx.Visible = false;
            cmdBrowsePfx.Click += cmdBrowsePfx_Click;
            // 
            // cmdAuthCert
            // 
            cmdAuthCert.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold);
            cmdAuthCert.Location = new System.Drawing.Point(272, 80);
            cmdAuthCert.Name = "cmdAuthCert";
            cmdAuthCert.Size = new System.Drawing.Size(110, 23);
            cmdAuthCert.TabIndex = 5;
            cmdAuthCert.Text = "Zaloguj";
            cmdAuthCert.UseVisualStyleBackColor = true;
            cmdAuthCert.Click += cmdAuthCert_Click;
            // 
            // grpCertKsef
            // 
            grpCertKsef.Controls.Add(lvCertificates);
            grpCertKsef.Controls.Add(cmdCertRefresh);
            grpCertKsef.Controls.Add(cmdCertRequest);
            grpCertKsef.Controls.Add(cmdCertRevoke);
            grpCertKsef.Controls.Add(lblCertLimits);
            grpCertKsef.Location = new System.Drawing.Point(8, 122);
            grpCertKsef.Name = "grpCertKsef";
            grpCertKsef.Size = new System.Drawing.Size(392, 112);
            grpCertKsef.TabIndex = 1;
            grpCertKsef.TabStop = false;
            grpCertKsef.Text = "Certyfikat KSeF";
            // 
            // lvCertificates
            // 
            lvCertificates.FullRowSelect = true;
            lvCertificates.HideSelection = false;
            lvCertificates.Location = new System.Drawing.Point(10, 18);
            lvCertificates.MultiSelect = false;
            lvCertificates.Name = "lvCertificates";
            lvCertificates.Size = new System.Drawing.Size(372, 52);
            lvCertificates.TabIndex = 0;
            lvCertificates.UseCompatibleStateImageBehavior = false;
            lvCertificates.View = View.Details;
            // 
            // cmdCertRefresh
            // 
            cmdCertRefresh.Location = new System.Drawing.Point(10, 76);
            cmdCertRefresh.Name = "cmdCertRefresh";
            cmdCertRefresh.Size = new System.Drawing.Size(84, 23);
            cmdCertRefresh.TabIndex = 1;
            cmdCertRefresh.Text = "Odśwież";
            cmdCertRefresh.UseVisualStyleBackColor = true;
            cmdCertRefresh.Click += cmdCertRefresh_Click;
            // 
            // cmdCertRequest
            // 
            cmdCertRequest.Location = new System.Drawing.Point(100, 76);
            cmdCertRequest.Name = "cmdCertRequest";
            cmdCertRequest.Size = new System.Drawing.Size(84, 23);
            cmdCertRequest.TabIndex = 2;
            cmdCertRequest.Text = "Zamów...";
            cmdCertRequest.UseVisualStyleBackColor = true;
            cmdCertRequest.Click += cmdCertRequest_Click;
            // 
            // cmdCertRevoke
            // 
            cmdCertRevoke.Location = new System.Drawing.Point(190, 76);
            cmdCertRevoke.Name = "cmdCertRevoke";
            cmdCertRevoke.Size = new System.Drawing.Size(84, 23);
            cmdCertRevoke.TabIndex = 3;
            cmdCertRevoke.Text = "Unieważnij";
            cmdCertRevoke.UseVisualStyleBackColor = true;
            cmdCertRevoke.Click += cmdCertRevoke_Click;
            // 
            // lblCertLimits
            // 
            lblCertLimits.Location = new System.Drawing.Point(282, 81);
            lblCertLimits.Name = "lblCertLimits";
            lblCertLimits.Size = new System.Drawing.Size(100, 16);
            lblCertLimits.TabIndex = 4;
            lblCertLimits.Text = "Limit: -/-";
            lblCertLimits.TextAlign = ContentAlignment.MiddleRight;
            // 
            // tabOffline
            // 
            tabOffline.Controls.Add(lblOfflineOpis);
            tabOffline.Controls.Add(cmdCertOfflineRequest);
            tabOffline.Controls.Add(cmdCertOfflineImport);
            tabOffline.Controls.Add(lblCertOfflineInfo);
            tabOffline.Location = new System.Drawing.Point(4, 22);
            tabOffline.Name = "tabOffline";
            tabOffline.Padding = new Padding(6);
            tabOffline.Size = new System.Drawing.Size(408, 235);
            tabOffline.TabIndex = 4;
            tabOffline.Text = "Offline (QR)";
            tabOffline.UseVisualStyleBackColor = true;
            // 
            // lblOfflineOpis
            // 
            lblOfflineOpis.Location = new System.Drawing.Point(9, 12);
            lblOfflineOpis.Name = "lblOfflineOpis";
            lblOfflineOpis.Size = new System.Drawing.Size(392, 62);
            lblOfflineOpis.TabIndex = 0;
            lblOfflineOpis.Text = "Certyfikat KSeF typu OFFLINE służy wyłącznie do kodów QR na fakturach wystawianych w trybie offline (offline24, niedostępność, awaria KSeF). Nie służy do logowania. Bez niego faktura offline jest tylko wersją roboczą.";
            // 
            // cmdCertOfflineRequest
            // 
            cmdCertOfflineRequest.Location = new System.Drawing.Point(12, 80);
            cmdCertOfflineRequest.Name = "cmdCertOfflineRequest";
            cmdCertOfflineRequest.Size = new System.Drawing.Size(190, 26);
            cmdCertOfflineRequest.TabIndex = 1;
            cmdCertOfflineRequest.Text = "Zamów certyfikat OFFLINE...";
            cmdCertOfflineRequest.UseVisualStyleBackColor = true;
            cmdCertOfflineRequest.Click += cmdCertOfflineRequest_Click;
            // 
            // cmdCertOfflineImport
            // 
            cmdCertOfflineImport.Location = new System.Drawing.Point(210, 80);
            cmdCertOfflineImport.Name = "cmdCertOfflineImport";
            cmdCertOfflineImport.Size = new System.Drawing.Size(190, 26);
            cmdCertOfflineImport.TabIndex = 2;
            cmdCertOfflineImport.Text = "Wczytaj z plików .crt/.key...";
            cmdCertOfflineImport.UseVisualStyleBackColor = true;
            cmdCertOfflineImport.Click += cmdCertOfflineImport_Click;
            // 
            // lblCertOfflineInfo
            // 
            lblCertOfflineInfo.Location = new System.Drawing.Point(9, 118);
            lblCertOfflineInfo.Name = "lblCertOfflineInfo";
            lblCertOfflineInfo.Size = new System.Drawing.Size(392, 100);
            lblCertOfflineInfo.TabIndex = 3;
            lblCertOfflineInfo.Text = "Certyfikat offline: brak";
            // 
            // tabInne
            // 
            tabInne.Controls.Add(chkOgraniczNazwa);
            tabInne.Controls.Add(chkWyciszKomunikaty);
            tabInne.Location = new System.Drawing.Point(4, 22);
            tabInne.Name = "tabInne";
            tabInne.Padding = new Padding(6);
            tabInne.Size = new System.Drawing.Size(408, 235);
            tabInne.TabIndex = 2;
            tabInne.Text = "Inne";
            // 
            // chkOgraniczNazwa
            // 
            chkOgraniczNazwa.AutoSize = true;
            chkOgraniczNazwa.Checked = true;
            chkOgraniczNazwa.CheckState = CheckState.Checked;
            chkOgraniczNazwa.Location = new System.Drawing.Point(12, 16);
            chkOgraniczNazwa.Name = "chkOgraniczNazwa";
            chkOgraniczNazwa.Size = new System.Drawing.Size(360, 17);
            chkOgraniczNazwa.TabIndex = 0;
            chkOgraniczNazwa.Text = "Ogranicz długość nazwy towaru/usługi do limitu KSeF (256 znaków)";
            chkOgraniczNazwa.CheckedChanged += chkOgraniczNazwa_CheckedChanged;
            // 
            // chkWyciszKomunikaty
            // 
            chkWyciszKomunikaty.AutoSize = false;
            chkWyciszKomunikaty.Checked = true;
            chkWyciszKomunikaty.CheckState = CheckState.Checked;
            chkWyciszKomunikaty.Location = new System.Drawing.Point(12, 42);
            chkWyciszKomunikaty.Name = "chkWyciszKomunikaty";
            chkWyciszKomunikaty.Size = new System.Drawing.Size(384, 34);
            chkWyciszKomunikaty.TabIndex = 1;
            chkWyciszKomunikaty.Text = "Wycisz komunikaty o błędach, pomijaj faktury jak przy odpowiedzi NIE, ślad zostaw w logach";
            chkWyciszKomunikaty.CheckedChanged += chkWyciszKomunikaty_CheckedChanged;
            // 
            // lblFiltrowanie
            // 
            lblFiltrowanie.AutoSize = true;
            lblFiltrowanie.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold);
            lblFiltrowanie.Location = new System.Drawing.Point(9, 97);
            lblFiltrowanie.Name = "lblFiltrowanie";
            lblFiltrowanie.Size = new System.Drawing.Size(222, 13);
            lblFiltrowanie.TabIndex = 0;
            lblFiltrowanie.Text = "Dodaj do wysyłki faktur dla firm w PL:";
            // 
            // chkWysylajZagraniczne
            // 
            chkWysylajZagraniczne.AutoSize = true;
            chkWysylajZagraniczne.Checked = true;
            chkWysylajZagraniczne.CheckState = CheckState.Checked;
            chkWysylajZagraniczne.Location = new System.Drawing.Point(12, 117);
            chkWysylajZagraniczne.Name = "chkWysylajZagraniczne";
            chkWysylajZagraniczne.Size = new System.Drawing.Size(159, 17);
            chkWysylajZagraniczne.TabIndex = 1;
            chkWysylajZagraniczne.Text = "Wysyłaj faktury zagraniczne";
            chkWysylajZagraniczne.CheckedChanged += chkWysylajZagraniczne_CheckedChanged;
            // 
            // chkWysylajPrywatne
            // 
            chkWysylajPrywatne.AutoSize = true;
            chkWysylajPrywatne.Checked = true;
            chkWysylajPrywatne.CheckState = CheckState.Checked;
            chkWysylajPrywatne.Location = new System.Drawing.Point(12, 140);
            chkWysylajPrywatne.Name = "chkWysylajPrywatne";
            chkWysylajPrywatne.Size = new System.Drawing.Size(197, 17);
            chkWysylajPrywatne.TabIndex = 2;
            chkWysylajPrywatne.Text = "Wysyłaj faktury do osób prywatnych";
            chkWysylajPrywatne.CheckedChanged += chkWysylajPrywatne_CheckedChanged;
            // 
            // lblUpoFolder
            // 
            lblUpoFolder.AutoSize = true;
            lblUpoFolder.Location = new System.Drawing.Point(9, 67);
            lblUpoFolder.Name = "lblUpoFolder";
            lblUpoFolder.Size = new System.Drawing.Size(65, 13);
            lblUpoFolder.TabIndex = 3;
            lblUpoFolder.Text = "Folder UPO:";
            // 
            // txtUpoFolder
            // 
            txtUpoFolder.BackColor = SystemColors.Control;
            txtUpoFolder.Location = new System.Drawing.Point(100, 64);
            txtUpoFolder.Name = "txtUpoFolder";
            txtUpoFolder.ReadOnly = true;
            txtUpoFolder.Size = new System.Drawing.Size(302, 20);
            txtUpoFolder.TabIndex = 4;
            // 
            // lblBatchFolder
            // 
            lblBatchFolder.AutoSize = true;
            lblBatchFolder.Location = new System.Drawing.Point(9, 41);
            lblBatchFolder.Name = "lblBatchFolder";
            lblBatchFolder.Size = new System.Drawing.Size(69, 13);
            lblBatchFolder.TabIndex = 5;
            lblBatchFolder.Text = "Folder batch:";
            // 
            // txtBatchFolder
            // 
            txtBatchFolder.BackColor = SystemColors.Control;
            txtBatchFolder.Location = new System.Drawing.Point(100, 38);
            txtBatchFolder.Name = "txtBatchFolder";
            txtBatchFolder.ReadOnly = true;
            txtBatchFolder.Size = new System.Drawing.Size(302, 20);
            txtBatchFolder.TabIndex = 6;
            // 
            // lblSyncFolder
            // 
            lblSyncFolder.AutoSize = true;
            lblSyncFolder.Location = new System.Drawing.Point(9, 15);
            lblSyncFolder.Name = "lblSyncFolder";
            lblSyncFolder.Size = new System.Drawing.Size(64, 13);
            lblSyncFolder.TabIndex = 7;
            lblSyncFolder.Text = "Folder sync:";
            // 
            // txtSyncFolder
            // 
            txtSyncFolder.BackColor = SystemColors.Control;
            txtSyncFolder.Location = new System.Drawing.Point(100, 12);
            txtSyncFolder.Name = "txtSyncFolder";
            txtSyncFolder.ReadOnly = true;
            txtSyncFolder.Size = new System.Drawing.Size(302, 20);
            txtSyncFolder.TabIndex = 8;
            // 
            // lblSyncDays
            // 
            lblSyncDays.AutoSize = true;
            lblSyncDays.Location = new System.Drawing.Point(9, 165);
            lblSyncDays.Name = "lblSyncDays";
            lblSyncDays.Size = new System.Drawing.Size(62, 13);
            lblSyncDays.TabIndex = 9;
            lblSyncDays.Text = "Od kiedy wysyłać i pobierać do/z KSeF";
            // 
            // cboSyncDays
            // 
            cboSyncDays.DropDownStyle = ComboBoxStyle.DropDownList;
            cboSyncDays.Items.AddRange(new object[] { "Od 01.04.2026", "30", "90", "180", "365", "730" });
            cboSyncDays.Location = new System.Drawing.Point(213, 162);
            cboSyncDays.Name = "cboSyncDays";
            cboSyncDays.Size = new System.Drawing.Size(119, 21);
            cboSyncDays.TabIndex = 10;
            // 
            // chkAutoSync
            // 
            chkAutoSync.AutoSize = true;
            chkAutoSync.Location = new System.Drawing.Point(12, 193);
            chkAutoSync.Name = "chkAutoSync";
            chkAutoSync.Size = new System.Drawing.Size(191, 17);
            chkAutoSync.TabIndex = 11;
            chkAutoSync.Text = "Automatyczne pobieranie z KSeF";
            chkAutoSync.CheckedChanged += chkAutoSync_CheckedChanged;
            // 
            // cboAutoSyncInterval
            // 
            cboAutoSyncInterval.DropDownStyle = ComboBoxStyle.DropDownList;
            cboAutoSyncInterval.Items.AddRange(new object[] { "15", "30", "60" });
            cboAutoSyncInterval.Location = new System.Drawing.Point(213, 191);
            cboAutoSyncInterval.Name = "cboAutoSyncInterval";
            cboAutoSyncInterval.Size = new System.Drawing.Size(55, 21);
            cboAutoSyncInterval.TabIndex = 12;
            // 
            // lblAutoSyncInterval
            // 
            lblAutoSyncInterval.AutoSize = true;
            lblAutoSyncInterval.Location = new System.Drawing.Point(274, 195);
            lblAutoSyncInterval.Name = "lblAutoSyncInterval";
            lblAutoSyncInterval.Size = new System.Drawing.Size(23, 13);
            lblAutoSyncInterval.TabIndex = 13;
            lblAutoSyncInterval.Text = "min";
            // 
            // lblSyncDaysUnit
            // 
            lblSyncDaysUnit.AutoSize = true;
            lblSyncDaysUnit.Location = new System.Drawing.Point(340, 165);
            lblSyncDaysUnit.Name = "lblSyncDaysUnit";
            lblSyncDaysUnit.Size = new System.Drawing.Size(20, 13);
            lblSyncDaysUnit.TabIndex = 14;
            lblSyncDaysUnit.Text = "dni";
            // 
            // picKSeFLogo
            // 
            picKSeFLogo.Location = new System.Drawing.Point(445, 11);
            picKSeFLogo.Name = "picKSeFLogo";
            picKSeFLogo.Size = new System.Drawing.Size(352, 264);
            picKSeFLogo.SizeMode = PictureBoxSizeMode.StretchImage;
            picKSeFLogo.TabIndex = 102;
            picKSeFLogo.TabStop = false;
            picKSeFLogo.Paint += picKSeFLogo_Paint;
            // 
            // fraActions
            // 
            fraActions.Location = new System.Drawing.Point(12, 298);
            fraActions.Name = "fraActions";
            fraActions.Size = new System.Drawing.Size(0, 0);
            fraActions.TabIndex = 1;
            fraActions.TabStop = false;
            fraActions.Visible = false;
            // 
            // fraLog
            // 
            fraLog.Controls.Add(cmdCopyLog);
            fraLog.Controls.Add(txtLog);
            fraLog.Location = new System.Drawing.Point(12, 298);
            fraLog.Name = "fraLog";
            fraLog.Size = new System.Drawing.Size(784, 330);
            fraLog.TabIndex = 2;
            fraLog.TabStop = false;
            // 
            // txtLog
            // 
            txtLog.BackColor = Color.White;
            txtLog.Location = new System.Drawing.Point(4, 19);
            txtLog.Multiline = true;
            txtLog.Name = "txtLog";
            txtLog.ReadOnly = true;
            txtLog.ScrollBars = ScrollBars.Vertical;
            txtLog.Size = new System.Drawing.Size(774, 305);
            txtLog.TabIndex = 0;
            // 
            // cmdCopyLog
            // 
            cmdCopyLog.Location = new System.Drawing.Point(651, 296);
            cmdCopyLog.Name = "cmdCopyLog";
            cmdCopyLog.Size = new System.Drawing.Size(110, 28);
            cmdCopyLog.TabIndex = 5;
            cmdCopyLog.Text = "Kopiuj log";
            cmdCopyLog.Click += cmdCopyLog_Click;
            // 
            // cmdBrowseInvoices
            // 
            cmdBrowseInvoices.Location = new System.Drawing.Point(12, 644);
            cmdBrowseInvoices.Name = "cmdBrowseInvoices";
            cmdBrowseInvoices.Size = new System.Drawing.Size(207, 28);
            cmdBrowseInvoices.TabIndex = 3;
            cmdBrowseInvoices.Text = "Przeglądaj faktury w KSeF 2.0";
            cmdBrowseInvoices.Click += cmdBrowseInvoices_Click;
            // 
            // lblStatus
            // 
            lblStatus.AutoSize = true;
            lblStatus.Location = new System.Drawing.Point(225, 630);
            lblStatus.Name = "lblStatus";
            lblStatus.Size = new System.Drawing.Size(113, 13);
            lblStatus.TabIndex = 4;
            lblStatus.Text = "Status: Nie połączono";
            // 
            // lblAuthStatus
            // 
            lblAuthStatus.BackColor = System.Drawing.Color.FromArgb(192, 0, 0);
            lblAuthStatus.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold);
            lblAuthStatus.ForeColor = Color.White;
            lblAuthStatus.Location = new System.Drawing.Point(225, 644);
            lblAuthStatus.Margin = new Padding(2, 0, 2, 0);
            lblAuthStatus.Name = "lblAuthStatus";
            lblAuthStatus.Size = new System.Drawing.Size(285, 18);
            lblAuthStatus.TabIndex = 6;
            lblAuthStatus.Text = "Uwierzytelnienie: brak";
            lblAuthStatus.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // lblSessionStatus
            // 
            lblSessionStatus.BackColor = System.Drawing.Color.FromArgb(192, 0, 0);
            lblSessionStatus.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold);
            lblSessionStatus.ForeColor = Color.White;
            lblSessionStatus.Location = new System.Drawing.Point(518, 644);
            lblSessionStatus.Margin = new Padding(2, 0, 2, 0);
            lblSessionStatus.Name = "lblSessionStatus";
            lblSessionStatus.Size = new System.Drawing.Size(278, 18);
            lblSessionStatus.TabIndex = 7;
            lblSessionStatus.Text = "Sesja KSeF: nieaktywna";
            lblSessionStatus.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // tmrSignalCheck
            // 
            tmrSignalCheck.Interval = 2000;
            tmrSignalCheck.Tick += tmrSignalCheck_Tick;
            // 
            // tmrTokenCheck
            // 
            tmrTokenCheck.Interval = 60000;
            tmrTokenCheck.Tick += tmrTokenCheck_Tick;
            // 
            // tmrProcessingCheck
            // 
            tmrProcessingCheck.Interval = 60000;
            tmrProcessingCheck.Tick += tmrProcessingCheck_Tick;
            // 
            // tmrAutoSync
            // 
            tmrAutoSync.Interval = 60000;
            tmrAutoSync.Tick += tmrAutoSync_Tick;
            // 
            // tmrUpdateCheck
            // 
            tmrUpdateCheck.Interval = 300000;
            tmrUpdateCheck.Tick += tmrUpdateCheck_Tick;
            // 
            // MainForm
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(806, 693);
            Controls.Add(picKSeFLogo);
            Controls.Add(fraConfig);
            Controls.Add(fraActions);
            Controls.Add(fraLog);
            Controls.Add(cmdBrowseInvoices);
            Controls.Add(lblAuthStatus);
            Controls.Add(lblSessionStatus);
            Controls.Add(lblStatus);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            Name = "MainForm";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            Text = "KSeF 2.0 Client";
            WindowState = FormWindowState.Minimized;
            FormClosing += MainForm_FormClosing;
            Load += MainForm_Load;
            fraConfig.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(picConfigIcon)).EndInit();
            tabConfig.ResumeLayout(false);
            tabGlowna.ResumeLayout(false);
            tabGlowna.PerformLayout();
            pnlToken.ResumeLayout(false);
            pnlToken.PerformLayout();
            tabDodatkowa.ResumeLayout(false);
            tabDodatkowa.PerformLayout();
            tabInne.ResumeLayout(false);
            tabUwierzytelnianie.ResumeLayout(false);
            grpMetoda.ResumeLayout(false);
            grpMetoda.PerformLayout();
            grpCertKsef.ResumeLayout(false);
            tabOffline.ResumeLayout(false);
            tabInne.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(picKSeFLogo)).EndInit();
            fraLog.ResumeLayout(false);
            fraLog.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
