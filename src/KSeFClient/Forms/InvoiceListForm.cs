/*
 * Lists invoices returned by KSeF for a chosen date range and invoice type, and runs batch actions
 * on the checked rows: saving UPO files, issuing and sending zeroing corrections, and opening a
 * preview link. A search queries metadata in three-month chunks and turns each result into a row.
 * It also appends that row's data to six parallel lists, and the row's Name holds the shared
 * index. Session and invoice references come from .info files indexed by KSeF number before each
 * search; the UPO download uses them to ask for a per-invoice status. SetServices must be called
 * before the form is used.
 */
using System;
using System.Text;
using System.Drawing;
using System.IO;
using System.Collections.Generic;
using System.Windows.Forms;
using KSeFClient.Infrastructure;
using KSeFClient.Services;
using KSeFClient.Constants;

namespace KSeFClient.Forms
{
    public class InvoiceListForm : Form
    {
        /// <summary>
        /// These six references are assigned only in SetServices. The search, UPO, correction and
        /// preview handlers call them directly, so SetServices has to run before any button is
        /// used.
        /// </summary>
        private KSeFInvoiceService _invoiceService;
        private KSeFCorrectionService _correctionService;
        private KSeFSessionService _sessionService;
        private ConfigService _configService;
        private FileService _fileService;
        private Logger _logger;

        /// <summary>
        /// Keeps the session-scan UPO fallback off. With false, cmdDownloadUPO_Click calls
        /// GetUPOFallback only for rows that have no session/invoice references. A row that has
        /// references and whose presigned download failed is counted as retry-later.
        /// </summary>
        private const bool EnableScanFallbackDefault = false;

        // Stan sortowania
        private int _sortColumn = -1;
        /// <summary>
        /// -1 and None mean that no column has been sorted yet. lvInvoices_ColumnClick flips the
        /// order when the same column is clicked again and resets it to Ascending for a new column.
        /// </summary>
        private SortOrder _sortOrder = SortOrder.None;

        /// <summary>
        /// Preset range bounds written by cboRange_SelectedIndexChanged. The search uses them
        /// unless the range is custom (index 6); in that case it reads the date pickers instead.
        /// </summary>
        private DateTime _dateFrom;
        private DateTime _dateTo;

        // Przechowuj numery KSeF i URL UPO oddzielnie
        private List<string> _invoiceKsefNumbers = new List<string>();
        /// <summary>
        /// The six lists are parallel: entry k in each belongs to the row whose Name is k. They are
        /// cleared together with lvInvoices.Items and appended together for each row in
        /// cmdSearch_Click, so their length equals the row count. The UPO loop writes refreshed
        /// status codes and URLs back at the same index.
        /// </summary>
        private List<string> _invoiceUpoUrls = new List<string>();
        private List<int> _invoiceStatusCodes = new List<int>();
        private List<string> _invoiceTypes = new List<string>();
        private List<string> _invoiceSessionRefs = new List<string>();
        private List<string> _invoiceInvoiceRefs = new List<string>();

        /// <summary>
        /// Maps a KSeF number, compared case-insensitively, to a packed "sessionRef|invoiceRef"
        /// string read from .info files. BuildInfoRefIndex replaces it with a fresh dictionary at
        /// the start of each search.
        /// </summary>
        private Dictionary<string, string> _infoRefIndex = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.ListView lvInvoices;
        private System.Windows.Forms.ColumnHeader colKSeFNumber, colInvoiceRef, colDate, colPartyNIP, colPartyName, colNetto, colBrutto, colWaluta, colRodzaj, colTryb;
        private System.Windows.Forms.ComboBox cboInvoiceType, cboRange;
        private System.Windows.Forms.DateTimePicker dtpFrom, dtpTo;
        private System.Windows.Forms.Button cmdSearch, cmdSelectAll, cmdSelectNone, cmdClose, cmdDownloadUPO, cmdCreateZeroCorrection, cmdPreview;
        private System.Windows.Forms.Label lblFrom, lblTo, lblRange, lblType, lblStatus;
        private System.Windows.Forms.ProgressBar prgDownload;

        /// <summary>
        /// Icons are applied after InitializeComponent, because the buttons exist only once it has
        /// run.
        /// </summary>
        public InvoiceListForm() { InitializeComponent(); ApplyButtonIcons(); }

        private void ApplyButtonIcons()
        {
            cmdSearch.Image = KSeFClient.Infrastructure.IconResources.Search;
            cmdSearch.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            cmdSelectAll.Image = KSeFClient.Infrastructure.IconResources.SelectAll;
            cmdSelectAll.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            cmdSelectNone.Image = KSeFClient.Infrastructure.IconResources.Deselect;
            cmdSelectNone.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            cmdClose.Image = KSeFClient.Infrastructure.IconResources.Close;
            cmdClose.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            cmdDownloadUPO.Image = KSeFClient.Infrastructure.IconResources.Download;
            cmdDownloadUPO.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            cmdCreateZeroCorrection.Image = KSeFClient.Infrastructure.IconResources.Undo;
            cmdCreateZeroCorrection.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            cmdPreview.Image = KSeFClient.Infrastructure.IconResources.Search;
            cmdPreview.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
        }

        /// <summary>
        /// Nothing else assigns these fields. Call it before the form is shown, since every button
        /// handler relies on them.
        /// </summary>
        public void SetServices(KSeFInvoiceService invoiceService, KSeFCorrectionService correctionService, KSeFSessionService sessionService, ConfigService configService, FileService fileService, Logger logger)
        {
            _invoiceService = invoiceService;
            _correctionService = correctionService;
            _sessionService = sessionService;
            _configService = configService;
            _fileService = fileService;
            _logger = logger;
        }

        /// <summary>
        /// Setting cboInvoiceType to 0 fires its change handler, which already runs SetupListView
        /// and clears the lists. Setting cboRange to 1 fires cboRange_SelectedIndexChanged, which
        /// fills _dateFrom/_dateTo with the 30-day preset before any search can run.
        /// </summary>
        private void InvoiceListForm_Load(object sender, EventArgs e)
        {
            cboInvoiceType.SelectedIndex = 0;
            cboRange.SelectedIndex = 1;
            SetupListView();
        }

        /// <summary>
        /// For sales and corrections the party columns are labelled for the buyer; for purchases
        /// they are labelled for the seller. This matches which object cmdSearch_Click reads. The
        /// zero-correction button appears only for index 0, and cmdCreateZeroCorrection_Click
        /// checks that index again.
        /// </summary>
        private void SetupListView()
        {
            // Ustaw nagłówki kolumn w zależności od typu faktur
            // Sprzedaz (0) i Korekty (2) - nabywca, Zakup (1) - sprzedawca
            bool isSales = cboInvoiceType.SelectedIndex == 0;
            bool isCorrections = cboInvoiceType.SelectedIndex == 2;
            
            if (isSales || isCorrections)
            {
                colPartyNIP.Text = "Nabywca NIP";
                colPartyName.Text = "Nabywca nazwa";
            }
            else
            {
                colPartyNIP.Text = "Sprzedawca NIP";
                colPartyName.Text = "Sprzedawca nazwa";
            }

            // Przycisk korekty zerującej tylko dla sprzedanych
            cmdCreateZeroCorrection.Visible = (cboInvoiceType.SelectedIndex == 0);
        }

        /// <summary>
        /// The pickers and their labels are visible only for index 6. The presets write
        /// _dateFrom/_dateTo. Choosing custom copies the last preset into the pickers, so they
        /// start from the range that was in use.
        /// </summary>
        private void cboRange_SelectedIndexChanged(object sender, EventArgs e)
        {
            bool isCustom = (cboRange.SelectedIndex == 6);
            dtpFrom.Visible = isCustom;
            dtpTo.Visible = isCustom;
            lblFrom.Visible = isCustom;
            lblTo.Visible = isCustom;

            switch (cboRange.SelectedIndex)
            {
                case 0: _dateFrom = DateTime.Today.AddDays(-7); _dateTo = DateTime.Today; break;
                case 1: _dateFrom = DateTime.Today.AddDays(-30); _dateTo = DateTime.Today; break;
                // Three months back plus one day, ending today. If today is the 10th, the range
                // starts on the 11th of the month three months earlier.
                case 2: _dateFrom = DateTime.Today.AddMonths(-3).AddDays(1); _dateTo = DateTime.Today; break;
                case 3: _dateFrom = DateTime.Today.AddMonths(-6); _dateTo = DateTime.Today; break;
                // The current year runs from January 1 to today. The next case takes the whole
                // previous calendar year, January 1 to December 31.
                case 4: _dateFrom = new DateTime(DateTime.Today.Year, 1, 1); _dateTo = DateTime.Today; break;
                case 5: _dateFrom = new DateTime(DateTime.Today.Year - 1, 1, 1); _dateTo = new DateTime(DateTime.Today.Year - 1, 12, 31); break;
                case 6: dtpFrom.Value = _dateFrom; dtpTo.Value = _dateTo; break;
            }
        }

        /// <summary>
        /// Rows from the old type are dropped because the party columns and the correction button
        /// change meaning. The parallel lists are cleared in step with the rows, so no Name index
        /// points at stale data.
        /// </summary>
        private void cboInvoiceType_SelectedIndexChanged(object sender, EventArgs e)
        {
            SetupListView();
            // Wyczyść listę gdy zmieniono typ faktur
            lvInvoices.Items.Clear();
            _invoiceKsefNumbers.Clear();
            _invoiceUpoUrls.Clear();
            _invoiceStatusCodes.Clear();
            _invoiceTypes.Clear();
            _invoiceSessionRefs.Clear();
            _invoiceInvoiceRefs.Clear();
            lblStatus.Text = "Zmieniono typ faktur - kliknij Szukaj";
        }

        /// <summary>
        /// Rebuilds the list from scratch: it clears the rows and parallel lists, reindexes the
        /// .info files, queries metadata chunk by chunk, and then converts each result into a row.
        /// Exceptions are logged and shown in the status label, and the cursor is reset in finally.
        /// </summary>
        private void cmdSearch_Click(object sender, EventArgs e)
        {
            try
            {
                // Wyczyść listę przed nowym wyszukiwaniem
                lvInvoices.Items.Clear();
                _invoiceKsefNumbers.Clear();
                _invoiceUpoUrls.Clear();
                _invoiceStatusCodes.Clear();
                _invoiceTypes.Clear();
                _invoiceSessionRefs.Clear();
                _invoiceInvoiceRefs.Clear();
                // Built before any row is added, because GetRefsFromInfoIndex reads this index for
                // every row below.
                BuildInfoRefIndex();

                lblStatus.Text = "Pobieranie listy faktur...";
                Cursor = Cursors.WaitCursor;
                // Lets the status text and wait cursor paint before the blocking queries start.
                Application.DoEvents();

                DateTime dateFrom = (cboRange.SelectedIndex == 6) ? dtpFrom.Value : _dateFrom;
                DateTime dateTo = (cboRange.SelectedIndex == 6) ? dtpTo.Value : _dateTo;

                // Sales and corrections query with "Subject1" and purchases with "Subject2".
                // Corrections are narrowed later by invoiceType, not by the query.
                string subjectType = (cboInvoiceType.SelectedIndex == 0 || cboInvoiceType.SelectedIndex == 2) ? "Subject1" : "Subject2";

                // Sprzedaz (0) i Korekty (2) pokazują fakturę nabywcy, Zakup (1) pokazuje sprzedawcę
                bool isSalesInvoices = (cboInvoiceType.SelectedIndex == 0);
                bool isCorrections = (cboInvoiceType.SelectedIndex == 2);

                // Pobierz faktury kawałkami (max 3 miesiące na zapytanie)
                List<Dictionary<string, object>> allInvoices = new List<Dictionary<string, object>>();
                DateTime currentFrom = dateFrom;
                int chunkNum = 0;
                string lastError = "";

                // Walks the range in consecutive chunks. Each chunk ends one day before the date
                // three months after its start, capped at dateTo, and the next chunk starts the
                // day after. For a six-month range starting on the 15th, chunk 1 ends on the 14th
                // three months later and chunk 2 covers the rest. A one-day range gives a single
                // chunk, and a from date after the to date gives none.
                while (currentFrom <= dateTo)
                {
                    // Podziel na 3-miesięczne przedziały (max dopuszczalny zakres KSeF)
                    DateTime currentTo = currentFrom.AddMonths(3).AddDays(-1);
                    if (currentTo > dateTo) currentTo = dateTo;

                    // Each chunk is sent as whole days with a Z suffix: 00:00:00 on its first day
                    // through 23:59:59 on its last.
                    string fromDate = currentFrom.ToString("yyyy-MM-dd") + "T00:00:00Z";
                    string toDate = currentTo.ToString("yyyy-MM-dd") + "T23:59:59Z";

                    chunkNum++;
                    if (chunkNum > 1)
                    {
                        lblStatus.Text = "Pobieranie części " + chunkNum + "...";
                        Application.DoEvents();
                    }

                    // A null chunk adds nothing. Errors are detected only through LastQueryError,
                    // which is read right after each call.
                    List<Dictionary<string, object>> chunk = _invoiceService.QueryAllInvoicesMetadata(fromDate, toDate, subjectType, null, "Invoicing");
                    if (chunk != null)
                    {
                        allInvoices.AddRange(chunk);
                    }

                    // Zapisz ostatni błąd
                    lastError = _invoiceService.LastQueryError;
                    if (!string.IsNullOrEmpty(lastError))
                        break;  // Przerwij przy błędzie

                    currentFrom = currentTo.AddDays(1);
                }

                if (allInvoices.Count == 0)
                {
                    // Sprawdź czy był błąd
                    if (!string.IsNullOrEmpty(lastError))
                    {
                        lblStatus.Text = lastError;
                        MessageBox.Show(this, lastError, "KSeF", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    else
                    {
                        lblStatus.Text = "Nie znaleziono faktur";
                    }
                    return;
                }

                int count = 0;
                foreach (var inv in allInvoices)
                {
                    // Both field names are accepted here, and invoiceNumber and issueDate below
                    // have fallbacks as well. An empty KSeF number still produces a row; the
                    // preview handler refuses such a row later.
                    string ksefNumber = JsonHelper.GetString(inv, "ksefNumber");
                    if (string.IsNullOrEmpty(ksefNumber))
                        ksefNumber = JsonHelper.GetString(inv, "ksefReferenceNumber");
                    string invoiceType = JsonHelper.GetString(inv, "invoiceType"); // Rodzaj faktury

                    // Korekty (2): tylko faktury korygujące
                    if (isCorrections)
                    {
                        // Correction mode keeps only KOR, KOR_ZAL and KOR_ROZ, compared in upper
                        // case. This filter runs before the row cap, so only kept rows count
                        // toward it.
                        string type = (invoiceType ?? "").ToUpperInvariant();
                        if (type != "KOR" && type != "KOR_ZAL" && type != "KOR_ROZ")
                            continue;
                    }

                    // Caps the list at 5000 rows. If more results came back, the status text still
                    // reports 5000.
                    if (count >= 5000)
                        break;
                    count++;

                    string invoiceNumber = JsonHelper.GetString(inv, "invoiceNumber");
                    if (string.IsNullOrEmpty(invoiceNumber))
                        invoiceNumber = JsonHelper.GetString(inv, "invoiceReferenceNumber");
                    string issueDate = JsonHelper.GetString(inv, "issueDate");
                    if (string.IsNullOrEmpty(issueDate))
                        issueDate = JsonHelper.GetString(inv, "invoicingDate");

                    // Dla sprzedaży (0) i korekt sprzedaży (2) pokazuj nabywcę, dla zakupu (1) sprzedawcę
                    string partyNip = "";
                    string partyName = "";
                    // The NIP column takes identifier.value from the buyer or seller object. It
                    // stays empty when the party or its identifier is missing.
                    if (isSalesInvoices || isCorrections)
                    {
                        var buyerObj = JsonHelper.GetDict(inv, "buyer");
                        if (buyerObj != null)
                        {
                            var idObj = JsonHelper.GetDict(buyerObj, "identifier");
                            partyNip = idObj != null ? JsonHelper.GetString(idObj, "value") : "";
                            partyName = JsonHelper.GetString(buyerObj, "name");
                        }
                    }
                    else
                    {
                        var sellerObj = JsonHelper.GetDict(inv, "seller");
                        if (sellerObj != null)
                        {
                            var idObj = JsonHelper.GetDict(sellerObj, "identifier");
                            partyNip = idObj != null ? JsonHelper.GetString(idObj, "value") : "";
                            partyName = JsonHelper.GetString(sellerObj, "name");
                        }
                    }

                    string net = JsonHelper.GetString(inv, "netAmount");
                    string gross = JsonHelper.GetString(inv, "grossAmount");
                    string currency = JsonHelper.GetString(inv, "currency");
                    string mode = JsonHelper.GetString(inv, "invoicingMode");            // Tryb wystawienia
                    string upoDownloadUrl = JsonHelper.GetString(inv, "upoDownloadUrl"); // URL do pobrania UPO

                    // Status faktury - 'status.code' lub 'processingCode'
                    var statusObj = JsonHelper.GetDict(inv, "status");
                    // Prefers status.code and falls back to processingCode when there is no status
                    // object. A missing code becomes 0, which the UPO loop treats like 200.
                    int statusCode = statusObj != null ? JsonHelper.GetInt(statusObj, "code", 0) : JsonHelper.GetInt(inv, "processingCode", 0);

                    // Zapisz numery KSeF, URL UPO i status oddzielnie - nazwa ListViewItem jednoznaczna!
                    _invoiceKsefNumbers.Add(ksefNumber);
                    _invoiceUpoUrls.Add(upoDownloadUrl ?? "");
                    _invoiceStatusCodes.Add(statusCode);
                    _invoiceTypes.Add(invoiceType ?? "");
                    // References come from the .info index built at the start of the search. A
                    // KSeF number without an entry stores two empty strings, which sends the row
                    // down the no-references path of the UPO download.
                    string sessionRef = "";
                    string invoiceRef = "";
                    GetRefsFromInfoIndex(ksefNumber, out sessionRef, out invoiceRef);
                    _invoiceSessionRefs.Add(sessionRef);
                    _invoiceInvoiceRefs.Add(invoiceRef);

                    // Amounts are reformatted for display. Sorting later parses this displayed
                    // text back in ListViewItemComparer.
                    string netFormatted = FormatAmount(net);
                    string grossFormatted = FormatAmount(gross);

                    ListViewItem item = new ListViewItem(ksefNumber);
                    item.SubItems.Add(invoiceNumber);
                    // Keeps at most ten characters, enough for a yyyy-MM-dd date at the start of
                    // the value. Shorter values are shown unchanged.
                    item.SubItems.Add(issueDate.Length >= 10 ? issueDate.Substring(0, 10) : issueDate);
                    item.SubItems.Add(partyNip);
                    // Names longer than 30 characters are cut to 30 for the column.
                    item.SubItems.Add(partyName.Length > 30 ? partyName.Substring(0, 30) : partyName);
                    item.SubItems.Add(netFormatted);
                    item.SubItems.Add(grossFormatted);
                    item.SubItems.Add(currency);
                    item.SubItems.Add(invoiceType);
                    item.SubItems.Add(mode);
                    item.Tag = inv;
                    // The index travels with the item when columns are sorted. Every batch handler
                    // maps a row to its data through int.Parse(Name), never through the row's
                    // position.
                    item.Name = (_invoiceKsefNumbers.Count - 1).ToString();  // indeks do listy
                    lvInvoices.Items.Add(item);
                }

                // count is the number of rows added. In correction mode it excludes the invoices
                // filtered out above.
                lblStatus.Text = "Znaleziono " + count + " faktur";
            }
            catch (Exception ex)
            {
                _logger.Error("Błąd wyszukiwania: " + ex.Message);
                lblStatus.Text = "Błąd: " + ex.Message;
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Looks up folders for the current profile NIP, falling back to the NIP in the global
        /// config. InfoFolder is scanned before OutArchiveFolder, so when both hold a file for the
        /// same number, the InfoFolder entry wins unless its references are empty.
        /// </summary>
        private void BuildInfoRefIndex()
        {
            _infoRefIndex = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            string nip = AppState.Instance.CurrentProfileNIP;
            if (string.IsNullOrEmpty(nip))
                nip = AppState.Instance.Config.NIP;

            string infoFolder = "";
            string outArchiveFolder = "";

            if (_configService != null)
            {
                Dictionary<string, string> folders = _configService.GetFoldersForNIP(nip);
                if (folders.ContainsKey("InfoFolder")) infoFolder = folders["InfoFolder"];
                if (folders.ContainsKey("OutArchiveFolder")) outArchiveFolder = folders["OutArchiveFolder"];
            }

            if (!string.IsNullOrEmpty(infoFolder)) AddInfoFolderToIndex(infoFolder);
            if (!string.IsNullOrEmpty(outArchiveFolder)) AddInfoFolderToIndex(outArchiveFolder);

            // Fallback: folder .info bez NIP profilu
            if (_configService != null && string.IsNullOrEmpty(nip))
            {
                // With no NIP at all, the folders configured for an empty NIP are scanned as well.
                // Entries already present keep priority under AddInfoFolderToIndex's replacement
                // rule.
                Dictionary<string, string> folders = _configService.GetFoldersForNIP("");
                if (folders.ContainsKey("InfoFolder"))
                    AddInfoFolderToIndex(folders["InfoFolder"]);
            }
        }

        /// <summary>
        /// Adds every *.info file that has a KSEF_NUMBER and packs its refs as "session|invoice".
        /// Missing keys become empty, so a file with neither ref gives "|". An existing entry is
        /// replaced only when it is empty or "|", so the first file with references wins. Any
        /// exception silently ends the scan of this folder; entries added before it remain.
        /// </summary>
        private void AddInfoFolderToIndex(string infoFolder)
        {
            try
            {
                if (string.IsNullOrEmpty(infoFolder) || !Directory.Exists(infoFolder))
                    return;

                string[] files = Directory.GetFiles(infoFolder, "*.info");
                foreach (string infoFile in files)
                {
                    if (_fileService == null) continue;

                    Dictionary<string, string> info = _fileService.ReadInfoFile(infoFile);
                    string ksefNumber = info.ContainsKey("KSEF_NUMBER") ? info["KSEF_NUMBER"] : "";
                    if (string.IsNullOrEmpty(ksefNumber))
                        continue;

                    string sessionRef = info.ContainsKey("SESSION_REF") ? info["SESSION_REF"] : "";
                    string invoiceRef = info.ContainsKey("INVOICE_REF") ? info["INVOICE_REF"] : "";
                    string packed = sessionRef + "|" + invoiceRef;

                    if (!_infoRefIndex.ContainsKey(ksefNumber))
                    {
                        _infoRefIndex.Add(ksefNumber, packed);
                    }
                    else
                    {
                        string oldPacked = _infoRefIndex[ksefNumber];
                        if (string.IsNullOrEmpty(oldPacked) || oldPacked == "|")
                            _infoRefIndex[ksefNumber] = packed;
                    }
                }
            }
            catch
            {
                // ignore parsing errors
            }
        }

        /// <summary>
        /// Splits the packed value at the first '|': "S1|I1" gives S1 and I1, and "S1|" gives S1
        /// and an empty invoiceRef. Both outs are empty when the number is empty, absent from the
        /// index or has no separator. Returns true only if both parts are non-empty;
        /// cmdSearch_Click ignores the result and stores the outs as they are.
        /// </summary>
        private bool GetRefsFromInfoIndex(string ksefNumber, out string sessionRef, out string invoiceRef)
        {
            sessionRef = "";
            invoiceRef = "";

            if (string.IsNullOrEmpty(ksefNumber))
                return false;

            if (_infoRefIndex == null || !_infoRefIndex.ContainsKey(ksefNumber))
                return false;

            string packed = _infoRefIndex[ksefNumber] ?? "";
            int sep = packed.IndexOf('|');
            if (sep < 0)
                return false;

            sessionRef = packed.Substring(0, sep);
            invoiceRef = (sep + 1 < packed.Length) ? packed.Substring(sep + 1) : "";

            return !string.IsNullOrEmpty(sessionRef) && !string.IsNullOrEmpty(invoiceRef);
        }

        private void cmdSelectAll_Click(object sender, EventArgs e)
        {
            for (int i = 0; i < lvInvoices.Items.Count; i++)
                lvInvoices.Items[i].Checked = true;
            UpdateStatus();
        }

        private void cmdSelectNone_Click(object sender, EventArgs e)
        {
            for (int i = 0; i < lvInvoices.Items.Count; i++)
                lvInvoices.Items[i].Checked = false;
            UpdateStatus();
        }

        /// <summary>
        /// Every checkbox change recounts all rows, including changes made by the select buttons
        /// and by the batch loops, so the label shows the current checked total.
        /// </summary>
        private void lvInvoices_ItemChecked(object sender, ItemCheckedEventArgs e)
        {
            UpdateStatus();
        }

        private void UpdateStatus()
        {
            int checkedCount = 0;
            for (int i = 0; i < lvInvoices.Items.Count; i++)
            {
                if (lvInvoices.Items[i].Checked) checkedCount++;
            }
            lblStatus.Text = "Zaznaczono " + checkedCount + " z " + lvInvoices.Items.Count + " faktur";
        }

        /// <summary>
        /// The UPO and correction loops call DoEvents; while they run, a search, a type change or
        /// either batch button would clear the lists or start another batch over the rows still
        /// checked, so these controls are off until the loop's finally.
        /// </summary>
        private void SetBatchControlsEnabled(bool enabled)
        {
            cmdSearch.Enabled = cboInvoiceType.Enabled = cmdDownloadUPO.Enabled = cmdCreateZeroCorrection.Enabled = enabled;
        }

        /// <summary>
        /// Saves one UPO XML per checked row into the resolved UPO folder. For each row it skips
        /// existing files, refreshes the status from the session endpoint when references exist,
        /// and filters by status. It then tries the presigned URL, and after that the session
        /// fallback where allowed. Rows that are downloaded, already on disk or rejected by status
        /// are unchecked; failed and retry-later rows stay checked, so pressing the button again
        /// retries only those.
        /// </summary>
        private void cmdDownloadUPO_Click(object sender, EventArgs e)
        {
            try
            {
                var config = AppState.Instance.Config;
                if (string.IsNullOrEmpty(config.AccessToken))
                {
                    MessageBox.Show("Brak tokena! Uwierzytelnij się najpierw.", "Błąd", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // The checked count sets the progress maximum and the "of N" text before any row
                // is processed.
                int checkedCount = 0;
                for (int i = 0; i < lvInvoices.Items.Count; i++)
                {
                    if (lvInvoices.Items[i].Checked) checkedCount++;
                }

                if (checkedCount == 0)
                {
                    MessageBox.Show("Zaznacz faktury do pobrania UPO", "Info", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // Uzyj srodowiska profilu do wyznaczenia folderu UPO, bez rozsypki przy braku profilu
                string upoFolder = config.UpoFolder;
                try
                {
                    string profileNIP = AppState.Instance.CurrentProfileNIP;
                    Dictionary<string, string> profile = (_configService == null) ? null : (!string.IsNullOrEmpty(profileNIP) ? _configService.LoadConfigForNIP(profileNIP) : _configService.LoadConfig());
                    if (profile != null && profile.ContainsKey("UpoFolder") && !string.IsNullOrEmpty(profile["UpoFolder"]))
                        upoFolder = profile["UpoFolder"];
                }
                catch { }

                if (string.IsNullOrEmpty(upoFolder))
                    upoFolder = AppConstants.DefaultUpoFolder;

                // Creation errors are ignored here. An unusable folder surfaces later when
                // File.WriteAllText throws, which ends the batch in the outer catch.
                try { Directory.CreateDirectory(upoFolder); } catch { }

                Cursor = Cursors.WaitCursor;
                SetBatchControlsEnabled(false);
                // Each processed row adds one to exactly one of downloaded, failed or skipped. The
                // other counters are breakdowns shown in the final message and overlap with those
                // three; a presigned failure later recovered by the fallback counts in both
                // failedPresignedException and downloaded.
                int downloaded = 0, failed = 0, skipped = 0, skippedUnprocessed = 0, failedPresignedUrl = 0, failedPresignedException = 0, notRecoveredFallback = 0, retryLaterCount = 0, directStatusOk = 0, recoveredByFallback = 0;
                bool enableScanFallback = EnableScanFallbackDefault;

                prgDownload.Minimum = 0;
                prgDownload.Maximum = checkedCount;
                prgDownload.Value = 0;
                prgDownload.Visible = true;

                for (int i = 0; i < lvInvoices.Items.Count; i++)
                {
                    if (!lvInvoices.Items[i].Checked) continue;

                    // The row's Name gives the list index, so the lookup still works after
                    // sorting. DoEvents lets the label and bar repaint between rows.
                    int invoiceIdx = int.Parse(lvInvoices.Items[i].Name);
                    Application.DoEvents();
                    // The position is downloaded+failed+skipped+1 because every earlier row raised
                    // exactly one of them. After 2 downloads and 1 skip, the fourth checked row
                    // shows 4 of N.
                    lblStatus.Text = "Pobieranie UPO " + (downloaded + failed + skipped + 1) + " z " + checkedCount + "...";
                    prgDownload.Value = Math.Min(downloaded + failed + skipped + 1, prgDownload.Maximum);

                    string ksefNum = _invoiceKsefNumbers[invoiceIdx];
                    string upoUrl = invoiceIdx < _invoiceUpoUrls.Count ? _invoiceUpoUrls[invoiceIdx] : "";
                    int statusFromList = invoiceIdx < _invoiceStatusCodes.Count ? _invoiceStatusCodes[invoiceIdx] : 0;
                    string sessionRef = invoiceIdx < _invoiceSessionRefs.Count ? _invoiceSessionRefs[invoiceIdx] : "";
                    string invoiceRef = invoiceIdx < _invoiceInvoiceRefs.Count ? _invoiceInvoiceRefs[invoiceIdx] : "";

                    bool legacyWithoutRefs = false;
                    bool retryLaterThisInvoice = false;

                    // Sprawdź czy plik UPO już istnieje
                    string upoFileName = "UPO_" + FileService.SanitizeFilename(ksefNum) + ".xml";
                    string upoPath = Path.Combine(upoFolder, upoFileName);
                    if (File.Exists(upoPath))
                    {
                        skipped++;
                        lvInvoices.Items[i].Checked = false; // Odznacz
                        continue;
                    }

                    string upoContent = "";
                    bool presignedOk = false;

                    if (statusFromList != 200 && statusFromList != 0)
                        _logger.Log("UPO: Wstepny status z listy=" + statusFromList + " ksefNum=" + ksefNum);

                    // Najpierw doczytaj/uaktualnij finalny kod sesji:
                    // /sessions/{sessionRef}/invoices/{invoiceRef}
                    if (!string.IsNullOrEmpty(sessionRef) && !string.IsNullOrEmpty(invoiceRef))
                    {
                        // With both references, the per-invoice session status replaces the
                        // listing's status and, when present, its UPO URL. Both are written back
                        // into the parallel lists, so a later click starts from them. A success
                        // without a code is taken as 200, and a failed call leaves the listing
                        // values in place.
                        SessionInvoiceStatusResult directStatus = _sessionService.GetSessionInvoiceStatus(sessionRef, invoiceRef);
                        if (directStatus.Success)
                        {
                            directStatusOk++;
                            statusFromList = directStatus.StatusCode;
                            if (statusFromList == 0) statusFromList = 200; // OK bez code opcjonalnego w odpowiedzi

                            _invoiceStatusCodes[invoiceIdx] = statusFromList;
                            if (!string.IsNullOrEmpty(directStatus.UpoDownloadUrl))
                            {
                                upoUrl = directStatus.UpoDownloadUrl;
                                _invoiceUpoUrls[invoiceIdx] = upoUrl;
                            }

                            _logger.Log("UPO: Direct status sesja/faktura OK dla " + ksefNum
                                + " status=" + statusFromList.ToString()
                                + " url=" + (string.IsNullOrEmpty(upoUrl) ? "BRAK" : "TAK"));
                        }
                        else
                        {
                            _logger.Log("UPO: Direct status sesja/faktura nieudany dla " + ksefNum
                                + " HTTP=" + directStatus.HttpStatus.ToString());
                        }
                    }
                    else
                    {
                        // The flag lets the session fallback below run for this row even though
                        // the scan fallback is off.
                        legacyWithoutRefs = true;
                        _logger.Log("UPO: Brak SESSION_REF/INVOICE_REF dla " + ksefNum);
                    }

                    // Faktury ze statusem innym niz przyjeta lub przetwarzana sa pomijane
                    // Status: 0/200=OK, 100/150=w trakcie przetwarzania, inne=blad
                    switch (statusFromList)
                    {
                        // 0 and 200 go on to the download. 100 and 150 go on but become
                        // retry-later below. Any other code also unchecks the row, so a rejected
                        // invoice is not picked up by the next click.
                        case 0:
                        case 200:
                        case 100:
                        case 150:
                            break;
                        default:
                            skipped++;
                            skippedUnprocessed++;
                            _logger.Log("UPO: Pomijam " + ksefNum + " - status " + statusFromList);
                            lvInvoices.Items[i].Checked = false;
                            continue;
                    }

                    // 2. Przet. (100/150) = PROCESSING - faktura w trakcie przetwarzania, UPO niedostepne
                    if (statusFromList == 100 || statusFromList == 150)
                    {
                        // A processing row counts once as skipped and once as retry-later, stays
                        // checked, and bypasses both the presigned download and the fallback.
                        retryLaterThisInvoice = true;
                        retryLaterCount++;
                        skipped++;
                        _logger.Log("UPO: Faktura w trakcie przetwarzania (status=" + statusFromList + ") dla " + ksefNum);
                    }

                    // 3. Najpierw spróbuj przez URL do pobrania UPO (dla faktury przyjętej - status 200)
                    if (!retryLaterThisInvoice && !string.IsNullOrEmpty(upoUrl) && upoUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                    {
                        // Only URLs starting with http are tried. An empty body and an exception
                        // both count as failedPresignedException, and both leave upoContent empty
                        // for the fallback step.
                        try
                        {
                            upoContent = _invoiceService.DownloadUpoByUrl(upoUrl);
                            if (!string.IsNullOrEmpty(upoContent))
                            {
                                presignedOk = true;
                                _logger.Log("UPO: Presigned URL OK dla " + ksefNum);
                            }
                            else
                            {
                                failedPresignedException++;
                                _logger.Log("UPO: Presigned URL pusty dla " + ksefNum);
                            }
                        }
                        catch (Exception ex)
                        {
                            failedPresignedException++;
                            _logger.Log("UPO: Presigned URL blad dla " + ksefNum + ": " + ex.Message);
                        }
                    }
                    else if (!retryLaterThisInvoice)
                    {
                        // A row that is not waiting but has no usable URL is counted as
                        // failedPresignedUrl and left to the fallback step.
                        failedPresignedUrl++;
                    }

                    // 4. Jeśli brak UPO, fallback sesyjny (legacy .info lub skanowanie sesji)
                    if (string.IsNullOrEmpty(upoContent) && _sessionService != null)
                    {
                        // With EnableScanFallbackDefault false, this is true only for rows without
                        // references that are not waiting. A row with references whose presigned
                        // download failed takes the else branch and is marked retry-later. A row
                        // without references calls GetUPOFallback with its KSeF number.
                        bool canRunFallback = ((enableScanFallback || legacyWithoutRefs) && !retryLaterThisInvoice);
                        if (canRunFallback)
                        {
                            if (legacyWithoutRefs && !enableScanFallback)
                                _logger.Log("UPO: Legacy .info bez referencji - fallback sesyjny dla " + ksefNum);
                            else
                                _logger.Log("UPO: Fallback (szukanie sesji) dla " + ksefNum);

                            upoContent = _sessionService.GetUPOFallback(ksefNum);
                            presignedOk = false;

                            if (string.IsNullOrEmpty(upoContent))
                            {
                                notRecoveredFallback++;
                                _logger.Log("UPO: Fallback NIE ZNALEZIONO dla " + ksefNum);
                            }
                            else
                            {
                                recoveredByFallback++;
                            }
                        }
                        else if (string.IsNullOrEmpty(upoContent) && retryLaterThisInvoice == false)
                        {
                            // Counted as skipped rather than failed, so the row stays checked and
                            // is not reported as an error.
                            retryLaterCount++;
                            retryLaterThisInvoice = true;
                            skipped++;
                            _logger.Log("UPO: Scan fallback wylaczony domyslnie - oznaczam do ponowienia " + ksefNum);
                        }
                    }

                    if (!string.IsNullOrEmpty(upoContent))
                    {
                        // Encoding.UTF8 makes WriteAllText write a byte order mark, unlike the
                        // correction files saved with UTF8Encoding(false). A write failure is not
                        // caught per row and ends the whole batch.
                        File.WriteAllText(upoPath, upoContent, Encoding.UTF8);
                        downloaded++;
                        lvInvoices.Items[i].Checked = false;
                    }
                    else
                    {
                        // Failed rows stay checked too. Only retry-later rows stay out of the
                        // failed count.
                        if (retryLaterThisInvoice)
                        {
                            _logger.Log("UPO: POMINIETO do ponowienia dla " + ksefNum);
                        }
                        else
                        {
                            failed++;
                        }
                    }

                    // Pauses 100 ms after each server-side attempt except a successful presigned
                    // download. Rows left earlier by continue never reach this pause.
                    if (!presignedOk)
                        System.Threading.Thread.Sleep(100);
                }

                prgDownload.Visible = false;
                Cursor = Cursors.Default;
                lblStatus.Text = "Pobrano UPO: " + downloaded + ", Błędy: " + failed + (skipped > 0 ? ", Pominięto: " + skipped : "");
                
                // Both messages show the same breakdown. The warning variant is used when nothing
                // was downloaded.
                if (downloaded > 0)
                {
                    MessageBox.Show("Pobrano " + downloaded + " UPO do folderu:\n" + upoFolder + 
                        (failed > 0 ? "\nBłędy: " + failed : "") + 
                        (skipped > 0 ? "\nPominięto: " + skipped : "") +
                        "\n\nSzczegóły:\n- Presigned URL niedostepny: " + failedPresignedUrl
                        + "\n- Presigned URL blad: " + failedPresignedException
                        + "\n- Direct status /sessions/{sessionRef}/invoices/{invoiceRef}: " + directStatusOk
                        + "\n- Do ponowienia: " + retryLaterCount
                        + "\n- Fallback odzyskal UPO: " + recoveredByFallback
                        + "\n- Fallback nie pobrał UPO: " + notRecoveredFallback
                        + "\n- Pominieto (status != OK): " + skippedUnprocessed,
                        "Wynik", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    MessageBox.Show("Nie pobrano żadnego UPO." + (skipped > 0 ? "\nPominięto: " + skipped + " faktur." : "") +
                        "\n\nSzczegóły:\n- Presigned URL niedostepny: " + failedPresignedUrl
                        + "\n- Presigned URL blad: " + failedPresignedException
                        + "\n- Direct status /sessions/{sessionRef}/invoices/{invoiceRef}: " + directStatusOk
                        + "\n- Do ponowienia: " + retryLaterCount
                        + "\n- Fallback odzyskal UPO: " + recoveredByFallback
                        + "\n- Fallback nie pobrał UPO: " + notRecoveredFallback
                        + "\n- Pominieto (status != OK): " + skippedUnprocessed +
                        "\n\nSprawdz czy faktury zostaly przyjete przez KSeF.",
                        "Wynik", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Błąd pobierania UPO: " + ex.Message);
                MessageBox.Show("Błąd: " + ex.Message, "Błąd", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Repeats the cleanup, so an exception in the middle of the loop still hides the
                // bar, restores the cursor and re-enables the batch controls.
                prgDownload.Visible = false;
                Cursor = Cursors.Default;
                SetBatchControlsEnabled(true);
            }
        }
        /// <summary>
        /// Builds a zeroing correction for each checked sales invoice and sends it to KSeF. The
        /// selection is validated before anything runs. For each invoice the code downloads its XML
        /// to a temp file and takes the next correction number. It then generates the correction
        /// XML from that file, saves it under korekty, advances the counter and sends it.
        /// </summary>
        private void cmdCreateZeroCorrection_Click(object sender, EventArgs e)
        {
            try
            {
                // Sprawdź czy to faktury sprzedane
                if (cboInvoiceType.SelectedIndex != 0)
                {
                    MessageBox.Show("Korekty zerujące można tworzyć tylko dla faktur sprzedaży!", "Błąd", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Zbierz zaznaczone faktury
                List<int> selectedInvoices = new List<int>();

                for (int i = 0; i < lvInvoices.Items.Count; i++)
                {
                    if (lvInvoices.Items[i].Checked)
                    {
                        int invoiceIdx = int.Parse(lvInvoices.Items[i].Name);
                        string invoiceType = _invoiceTypes[invoiceIdx];
                        
                        // Sprawdź czy nie jest to już korekta (KOR, KOR_ZAL, KOR_ROZ)
                        string type = (invoiceType ?? "").ToUpperInvariant();
                        // The first checked row that is already a correction stops the batch with
                        // nothing sent. The message names that row's invoice number from column 1.
                        if (type == "KOR" || type == "KOR_ZAL" || type == "KOR_ROZ")
                        {
                            MessageBox.Show(
                                "Nie można wystawić korekty do korekty!" + "\n" + "\n" +
                                "Faktura " + lvInvoices.Items[i].SubItems[1].Text + " jest już korektą (typ: " + invoiceType + ")." + "\n" +
                                "Odznacz tę fakturę i spróbuj ponownie.",
                                "Błąd wyboru", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            return;
                        }
                        
                        selectedInvoices.Add(invoiceIdx);
                    }
                }

                if (selectedInvoices.Count == 0)
                {
                    MessageBox.Show("Zaznacz faktury do wystawienia korekt zerujących.", "Brak zaznaczenia", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                if (MessageBox.Show(
                        "Czy na pewno chcesz utworzyć " + selectedInvoices.Count + " faktur korygujących zerujących?" + "\n" + "\n" +
                        "Korekty zostaną wygenerowane i wysłane do KSeF.",
                        "Potwierdzenie", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != System.Windows.Forms.DialogResult.Yes)
                    return;

                // The token is checked only after confirmation, and before any numbering or file
                // work.
                var config = AppState.Instance.Config;
                if (string.IsNullOrEmpty(config.AccessToken))
                {
                    MessageBox.Show("Brak tokena! Uwierzytelnij się najpierw.", "Błąd", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Called once before the loop, ahead of every GetNextCorrectionNumber and
                // IncrementCounter call inside it.
                _correctionService.GetNumeracjaPath();
                _correctionService.LoadNumberingSettings();

                Cursor = Cursors.WaitCursor;
                SetBatchControlsEnabled(false);
                int created = 0, failed = 0;
                int sent = 0;

                // Utwórz folder na korekty
                string korFolder = Path.Combine(Path.GetDirectoryName(config.OutFolder), "korekty");
                // korekty sits beside the out folder: an OutFolder of C:\data\out gives
                // C:\data\korekty. With a trailing separator the result differs, because
                // GetDirectoryName of C:\data\out\ is C:\data\out.
                Directory.CreateDirectory(korFolder);

                prgDownload.Minimum = 0;
                // Each invoice has two steps. While downloading, the bar shows processed; while
                // sending, it shows the selected count plus processed. For 3 invoices the maximum
                // is 6, and the second invoice shows 2 and then 5.
                prgDownload.Maximum = selectedInvoices.Count * 2;  // x2, bo trzeba pobrać + wysłać
                prgDownload.Value = 0;
                prgDownload.Visible = true;

                int processed = 0;
                foreach (int invoiceIdx in selectedInvoices)
                {
                    string ksefNumber = _invoiceKsefNumbers[invoiceIdx];

                    // Pobierz XML faktury z KSeF
                    processed++;
                    Application.DoEvents();
                    lblStatus.Text = "Pobieranie XML faktury " + processed + "/" + selectedInvoices.Count + "...";
                    prgDownload.Value = Math.Min(processed, prgDownload.Maximum);
                    string tempFile = null;
                    try
                    {
                        // The temp file path is handed to both the download and the generator. The
                        // file is deleted once this invoice is done, whatever the outcome.
                        tempFile = Path.GetTempFileName();
                        // An empty result counts as failed. continue still passes through finally,
                        // so the temp file is deleted, but it skips the pause at the end of the
                        // loop.
                        string invoiceXml = _invoiceService.DownloadInvoiceXml(ksefNumber, tempFile);

                        if (string.IsNullOrEmpty(invoiceXml))
                        {
                            failed++;
                            continue;
                        }

                        // Generuj numer korekty
                        string corrNumber = _correctionService.GetNextCorrectionNumber();

                        // Generuj XML korekty
                        string corrXml = _correctionService.GenerateZeroingCorrectionXml(tempFile, corrNumber, ksefNumber);

                        // The correction is generated from the file in tempFile, not from the
                        // invoiceXml string. An empty result counts as failed before
                        // IncrementCounter runs, so the counter does not advance.
                        if (string.IsNullOrEmpty(corrXml))
                        {
                            failed++;
                            continue;
                        }

                        // Zapisz plik korekty
                        string corrFileName = "KOR_" + FileService.SanitizeFilename(corrNumber) + "_" +
                            DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".xml";
                        // The file name combines the sanitized correction number with the local
                        // time to the second. The file is written as UTF-8 without a byte order
                        // mark.
                        string corrFilePath = Path.Combine(korFolder, corrFileName);

                        File.WriteAllText(corrFilePath, corrXml, new UTF8Encoding(false));
                        // The counter advances once the file is saved and before sending, so a
                        // failed send still uses up the number. Such an invoice counts in both
                        // created and failed.
                        created++;

                        // Inkrementuj licznik
                        _correctionService.IncrementCounter();

                        // Wyślij do KSeF
                        lblStatus.Text = "Wysyłanie korekty " + processed + "/" + selectedInvoices.Count + " do KSeF...";
                        prgDownload.Value = Math.Min(selectedInvoices.Count + processed, prgDownload.Maximum);
                        var sendResult = _invoiceService.SendInvoice(corrXml, corrFileName);
                        if (sendResult.Success)
                        {
                            sent++;
                            _logger.Log("Korekta wyslana: " + corrNumber + " -> " + sendResult.KsefReferenceNumber);
                        }
                        else
                        {
                            failed++;
                            _logger.Error("Błąd wysyłki korekty " + corrNumber + ": " + sendResult.ErrorMessage);
                        }
                    }
                    catch (Exception ex)
                    {
                        failed++;
                        _logger.Error("Błąd przetwarzania " + ksefNumber + ": " + ex.Message);
                    }
                    finally
                    {
                        // Usuń tymczasowy plik
                        try { if (File.Exists(tempFile)) File.Delete(tempFile); } catch { }
                    }

                    // Pauses 200 ms between invoices and pumps messages so the label and bar
                    // repaint.
                    System.Threading.Thread.Sleep(200);
                    Application.DoEvents();
                }

                prgDownload.Visible = false;
                Cursor = Cursors.Default;
                lblStatus.Text = "Korekty: utworzono " + created + ", wysłano " + sent + ", błędy " + failed;

                if (sent > 0)
                {
                    MessageBox.Show(
                        "Utworzono i wysłano " + sent + " faktur korygujących zerujących." + "\n" + "\n" +
                        (failed > 0 ? "Błędy: " + failed + "\n" + "\n" : "") +
                        "Korekty zostaly zapisane w folderze:" + "\n" + korFolder,
                        "Sukces", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    MessageBox.Show(
                        "Nie wysłano żadnych korekt." + "\n" + "\n" +
                        "Utworzono: " + created + "\n" +
                        "Błędy: " + failed,
                        "Błąd", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }

                // Odznacz zaznaczone faktury
                for (int i = 0; i < lvInvoices.Items.Count; i++)
                    lvInvoices.Items[i].Checked = false;
            }
            catch (Exception ex)
            {
                _logger.Error("Błąd tworzenia korekt: " + ex.Message);
                MessageBox.Show("Błąd: " + ex.Message, "Błąd", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                prgDownload.Visible = false;
                Cursor = Cursors.Default;
                SetBatchControlsEnabled(true);
            }
        }

        private void cmdClose_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Opens exactly one checked invoice; if none or several are checked, it only shows a
        /// message. The URL from BuildPreviewUrl is handed to Process.Start, and an empty URL shows
        /// errMsg instead.
        /// </summary>
        private void cmdPreview_Click(object sender, EventArgs e)
        {
            try
            {
                List<int> selected = new List<int>();
                for (int i = 0; i < lvInvoices.Items.Count; i++)
                {
                    if (lvInvoices.Items[i].Checked)
                        selected.Add(int.Parse(lvInvoices.Items[i].Name));
                }

                if (selected.Count == 0)
                {
                    MessageBox.Show("Zaznacz fakturę do podglądu.", "Podgląd", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                if (selected.Count > 1)
                {
                    MessageBox.Show("Zaznacz tylko jedną fakturę do podglądu.", "Podgląd", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                int idx = selected[0];
                string ksefNumber = _invoiceKsefNumbers[idx];
                if (string.IsNullOrEmpty(ksefNumber))
                {
                    MessageBox.Show("Brak numeru KSeF dla zaznaczonej faktury (np. status PROCESSING).", "Podgląd", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                Cursor = Cursors.WaitCursor;
                string errMsg;
                string url = _invoiceService.BuildPreviewUrl(ksefNumber, out errMsg);
                Cursor = Cursors.Default;

                if (string.IsNullOrEmpty(url))
                {
                    MessageBox.Show("Nie udało się przygotować podglądu:" + "\n" + errMsg, "Podgląd", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                System.Diagnostics.Process.Start(url);
            }
            catch (Exception ex)
            {
                // Resets the cursor here because an exception can occur between setting the wait
                // cursor and restoring it.
                Cursor = Cursors.Default;
                MessageBox.Show("Błąd podglądu: " + ex.Message, "Podgląd", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Lays out the controls by hand. The search controls align right along the top, the list
        /// widens with the form, and the bottom buttons chain leftward from Close with 5-pixel
        /// gaps. At the designer size of 920x481, btnTop is 446, cmdClose.Left is 823 and
        /// cmdPreview.Left is 728. The list height is 426-42-4 = 380, matching the designer values.
        /// Minimized and very small sizes are ignored, which keeps the computed sizes positive.
        /// </summary>
        private void InvoiceListForm_Resize(object sender, EventArgs e)
        {
            if (WindowState == FormWindowState.Minimized) return;
            if (ClientSize.Width < 400 || ClientSize.Height < 200) return;

            cmdSearch.Left = ClientSize.Width - cmdSearch.Width - 12;
            cboInvoiceType.Left = cmdSearch.Left - cboInvoiceType.Width - 5;
            lblType.Left = cboInvoiceType.Left - lblType.Width - 5;

            lvInvoices.Width = ClientSize.Width - 24;
            int btnTop = ClientSize.Height - 35;
            cmdSelectAll.Top = btnTop;
            cmdSelectNone.Top = btnTop;
            cmdDownloadUPO.Top = btnTop;
            cmdCreateZeroCorrection.Top = btnTop;
            cmdPreview.Top = btnTop;
            cmdClose.Top = btnTop;

            // Przyciski od prawej
            cmdClose.Left = ClientSize.Width - cmdClose.Width - 12;
            cmdPreview.Left = cmdClose.Left - cmdPreview.Width - 5;
            cmdCreateZeroCorrection.Left = cmdPreview.Left - cmdCreateZeroCorrection.Width - 5;
            cmdDownloadUPO.Left = cmdCreateZeroCorrection.Left - cmdDownloadUPO.Width - 5;
            cmdSelectNone.Left = cmdDownloadUPO.Left - cmdSelectNone.Width - 5;
            cmdSelectAll.Left = cmdSelectNone.Left - cmdSelectAll.Width - 5;

            lblStatus.Top = btnTop - 20;
            prgDownload.Top = btnTop;
            lvInvoices.Height = lblStatus.Top - lvInvoices.Top - 4;
        }

        /// <summary>
        /// Formatuje kwotę z kropką na format bieżącej kultury
        /// </summary>
        private static string FormatAmount(string amount)
        {
            // Commas become dots before parsing with the invariant culture, so "1234,5" and
            // "1234.5" both give 1234.5. The value is shown with two decimals and the current
            // culture's separators. Text that still fails to parse is returned after the comma
            // replacement.
            if (string.IsNullOrEmpty(amount)) return "";

            // Zamień przecinek na kropkę jeśli jest (polskie kwoty)
            amount = amount.Replace(",", ".");

            double value;
            if (double.TryParse(amount, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out value))
            {
                // Formatuj w bieżącej kulturze
                return value.ToString("N2", System.Globalization.CultureInfo.CurrentCulture);
            }
            return amount;
        }

        #region List Sorting

        /// <summary>
        /// The comparer carries the column and the order. Items keep their Name, so the parallel
        /// lists need no reordering after a sort.
        /// </summary>
        private void lvInvoices_ColumnClick(object sender, ColumnClickEventArgs e)
        {
            // Toggle sortowania
            if (e.Column == _sortColumn)
            {
                // Ta sama kolumna - zmień kierunek
                _sortOrder = (_sortOrder == SortOrder.Ascending) ? SortOrder.Descending : SortOrder.Ascending;
            }
            else
            {
                // Nowa kolumna - domyślnie rosnąco
                _sortColumn = e.Column;
                _sortOrder = SortOrder.Ascending;
            }

            // Sortuj listę
            lvInvoices.ListViewItemSorter = new ListViewItemComparer
            {
                Column = _sortColumn,
                Order = _sortOrder
            };
            lvInvoices.Sort();

            // Aktualizuj wskaźniki w nagłówkach
            UpdateSortIndicator();
        }

        /// <summary>
        /// Rewrites every header: an existing two-character " ▲" or " ▼" suffix is removed before
        /// the sorted column gets its arrow, so repeated clicks never stack arrows.
        /// </summary>
        private void UpdateSortIndicator()
        {
            for (int i = 0; i < lvInvoices.Columns.Count; i++)
            {
                string text = lvInvoices.Columns[i].Text;
                
                // Usuń stare wskaźniki
                if (text.EndsWith(" ▲") || text.EndsWith(" ▼"))
                    text = text.Substring(0, text.Length - 2);
                
                // Dodaj wskaźnik dla sortowanej kolumny
                if (i == _sortColumn)
                {
                    text += (_sortOrder == SortOrder.Ascending) ? " ▲" : " ▼";
                }
                
                lvInvoices.Columns[i].Text = text;
            }
        }

        /// <summary>
        /// Porównywarka dla sortowania ListView
        /// </summary>
        private class ListViewItemComparer : System.Collections.IComparer
        {
            public int Column { get; set; }
            public SortOrder Order { get; set; }

            /// <summary>
            /// Column 0 reads item.Text and the other columns read the matching subitem. Netto (5)
            /// and Brutto (6) compare as numbers, so "1 000,00" sorts above "999,00". All other
            /// columns compare as case-insensitive ordinal text, and Descending negates the result.
            /// </summary>
            public int Compare(object x, object y)
            {
                ListViewItem itemX = (ListViewItem)x;
                ListViewItem itemY = (ListViewItem)y;

                string textX = Column == 0 ? itemX.Text : itemX.SubItems[Column].Text;
                string textY = Column == 0 ? itemY.Text : itemY.SubItems[Column].Text;

                int result;

                // Specjalna obsługa dla kolumn kwot (Netto=5, Brutto=6)
                if (Column == 5 || Column == 6)
                {
                    double amountX = ParseAmount(textX);
                    double amountY = ParseAmount(textY);
                    result = amountX.CompareTo(amountY);
                }
                else
                {
                    result = string.Compare(textX, textY, StringComparison.OrdinalIgnoreCase);
                }

                return (Order == SortOrder.Descending) ? -result : result;
            }

            /// <summary>
            /// Strips spaces and non-breaking spaces, tries pl-PL parsing, then invariant parsing:
            /// "1 234,56" becomes 1234.56. Empty or unparseable text counts as 0, so such rows sort
            /// with zero amounts.
            /// </summary>
            private static double ParseAmount(string text)
            {
                // Usuń spacje i NBSP (polski format: "1 234,56" -> 1234.56)
                string cleaned = text.Replace(" ", "").Replace("\u00A0", "");
                
                // Próbuj sparsować z kulturą polską
                if (double.TryParse(cleaned, System.Globalization.NumberStyles.Any, 
                    System.Globalization.CultureInfo.GetCultureInfo("pl-PL"), out double result))
                {
                    return result;
                }
                
                // Fallback: próbuj z kropką jako separatorem dziesiętnym
                if (double.TryParse(cleaned, System.Globalization.NumberStyles.Any, 
                    System.Globalization.CultureInfo.InvariantCulture, out result))
                {
                    return result;
                }
                
                return 0;
            }
        }

        #endregion

        #region Windows Form Designer generated code

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// The column order fixed here is what the row-building code and ListViewItemComparer rely
        /// on: subitem k fills column k, and Netto and Brutto are columns 5 and 6. The combo item
        /// orders fix the indices used elsewhere: invoice type 0 is sales, 1 purchases and 2
        /// corrections, and range 6 is custom dates.
        /// </summary>
        private void InitializeComponent()
        {
            this.lvInvoices = new System.Windows.Forms.ListView();
            this.colKSeFNumber = new System.Windows.Forms.ColumnHeader();
            this.colInvoiceRef = new System.Windows.Forms.ColumnHeader();
            this.colDate = new System.Windows.Forms.ColumnHeader();
            this.colPartyNIP = new System.Windows.Forms.ColumnHeader();
            this.colPartyName = new System.Windows.Forms.ColumnHeader();
            this.colNetto = new System.Windows.Forms.ColumnHeader();
            this.colBrutto = new System.Windows.Forms.ColumnHeader();
            this.colWaluta = new System.Windows.Forms.ColumnHeader();
            this.colRodzaj = new System.Windows.Forms.ColumnHeader();
            this.colTryb = new System.Windows.Forms.ColumnHeader();
            this.cboInvoiceType = new System.Windows.Forms.ComboBox();
            this.cboRange = new System.Windows.Forms.ComboBox();
            this.dtpFrom = new System.Windows.Forms.DateTimePicker();
            this.dtpTo = new System.Windows.Forms.DateTimePicker();
            this.cmdSearch = new System.Windows.Forms.Button();
            this.cmdSelectAll = new System.Windows.Forms.Button();
            this.cmdSelectNone = new System.Windows.Forms.Button();
            this.cmdClose = new System.Windows.Forms.Button();
            this.cmdDownloadUPO = new System.Windows.Forms.Button();
            this.cmdCreateZeroCorrection = new System.Windows.Forms.Button();
            this.cmdPreview = new System.Windows.Forms.Button();
            this.lblFrom = new System.Windows.Forms.Label();
            this.lblTo = new System.Windows.Forms.Label();
            this.lblRange = new System.Windows.Forms.Label();
            this.lblType = new System.Windows.Forms.Label();
            this.lblStatus = new System.Windows.Forms.Label();
            this.prgDownload = new System.Windows.Forms.ProgressBar();
            this.SuspendLayout();
            // 
            // lvInvoices
            // 
            this.lvInvoices.CheckBoxes = true;
            this.lvInvoices.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.colKSeFNumber, this.colInvoiceRef, this.colDate, this.colPartyNIP, this.colPartyName, this.colNetto, this.colBrutto, this.colWaluta, this.colRodzaj, this.colTryb});
            this.lvInvoices.FullRowSelect = true;
            this.lvInvoices.GridLines = true;
            this.lvInvoices.HideSelection = false;
            this.lvInvoices.Location = new System.Drawing.Point(12, 42);
            this.lvInvoices.Name = "lvInvoices";
            this.lvInvoices.Size = new System.Drawing.Size(803, 380);
            this.lvInvoices.TabIndex = 9;
            this.lvInvoices.UseCompatibleStateImageBehavior = false;
            this.lvInvoices.View = System.Windows.Forms.View.Details;
            this.lvInvoices.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler(this.lvInvoices_ColumnClick);
            this.lvInvoices.ItemChecked += new System.Windows.Forms.ItemCheckedEventHandler(this.lvInvoices_ItemChecked);
            // 
            // colKSeFNumber
            // 
            this.colKSeFNumber.Text = "Nr KSeF";
            this.colKSeFNumber.Width = 200;
            // 
            // colInvoiceRef
            // 
            this.colInvoiceRef.Text = "Nr faktury";
            this.colInvoiceRef.Width = 130;
            // 
            // colDate
            // 
            this.colDate.Text = "Data wystawienia";
            this.colDate.Width = 110;
            // 
            // colPartyNIP
            // 
            this.colPartyNIP.Text = "Nabywca NIP";
            this.colPartyNIP.Width = 90;
            // 
            // colPartyName
            // 
            this.colPartyName.Text = "Nabywca nazwa";
            this.colPartyName.Width = 140;
            // 
            // colNetto
            // 
            this.colNetto.Text = "Netto";
            this.colNetto.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.colNetto.Width = 80;
            // 
            // colBrutto
            // 
            this.colBrutto.Text = "Brutto";
            this.colBrutto.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.colBrutto.Width = 80;
            // 
            // colWaluta
            // 
            this.colWaluta.Text = "Waluta";
            this.colWaluta.Width = 50;
            // 
            // colRodzaj
            // 
            this.colRodzaj.Text = "Rodzaj";
            this.colRodzaj.Width = 55;
            // 
            // colTryb
            // 
            this.colTryb.Text = "Tryb";
            this.colTryb.Width = 55;
            // 
            // cboInvoiceType
            // 
            this.cboInvoiceType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cboInvoiceType.Items.AddRange(new object[] {
            "Sprzedaż (wystawione)",
            "Zakup (otrzymane)",
            "Korekty (wystawione)"});
            this.cboInvoiceType.Location = new System.Drawing.Point(663, 12);
            this.cboInvoiceType.Name = "cboInvoiceType";
            this.cboInvoiceType.Size = new System.Drawing.Size(150, 21);
            this.cboInvoiceType.TabIndex = 7;
            this.cboInvoiceType.SelectedIndexChanged += new System.EventHandler(this.cboInvoiceType_SelectedIndexChanged);
            // 
            // cboRange
            // 
            this.cboRange.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cboRange.Items.AddRange(new object[] {
            "Ostatnie 7 dni",
            "Ostatnie 30 dni",
            "Ostatnie 3 miesiące",
            "Ostatnie 6 miesięcy",
            "Bieżący rok",
            "Poprzedni rok",
            "Zakres dat..."});
            this.cboRange.Location = new System.Drawing.Point(60, 12);
            this.cboRange.Name = "cboRange";
            this.cboRange.Size = new System.Drawing.Size(160, 21);
            this.cboRange.TabIndex = 1;
            this.cboRange.SelectedIndexChanged += new System.EventHandler(this.cboRange_SelectedIndexChanged);
            // 
            // dtpFrom
            // 
            this.dtpFrom.Format = System.Windows.Forms.DateTimePickerFormat.Short;
            this.dtpFrom.Location = new System.Drawing.Point(255, 12);
            this.dtpFrom.Name = "dtpFrom";
            this.dtpFrom.Size = new System.Drawing.Size(100, 20);
            this.dtpFrom.TabIndex = 3;
            this.dtpFrom.Visible = false;
            // 
            // dtpTo
            // 
            this.dtpTo.Format = System.Windows.Forms.DateTimePickerFormat.Short;
            this.dtpTo.Location = new System.Drawing.Point(390, 12);
            this.dtpTo.Name = "dtpTo";
            this.dtpTo.Size = new System.Drawing.Size(100, 20);
            this.dtpTo.TabIndex = 5;
            this.dtpTo.Visible = false;
            // 
            // cmdSearch
            // 
            this.cmdSearch.Location = new System.Drawing.Point(818, 9);
            this.cmdSearch.Name = "cmdSearch";
            this.cmdSearch.Size = new System.Drawing.Size(90, 25);
            this.cmdSearch.TabIndex = 8;
            this.cmdSearch.Text = "Szukaj";
            this.cmdSearch.Click += new System.EventHandler(this.cmdSearch_Click);
            // 
            // cmdSelectAll
            // 
            this.cmdSelectAll.Location = new System.Drawing.Point(218, 446);
            this.cmdSelectAll.Name = "cmdSelectAll";
            this.cmdSelectAll.Size = new System.Drawing.Size(130, 28);
            this.cmdSelectAll.TabIndex = 12;
            this.cmdSelectAll.Text = "Zaznacz wszystkie";
            this.cmdSelectAll.Click += new System.EventHandler(this.cmdSelectAll_Click);
            // 
            // cmdSelectNone
            // 
            this.cmdSelectNone.Location = new System.Drawing.Point(353, 446);
            this.cmdSelectNone.Name = "cmdSelectNone";
            this.cmdSelectNone.Size = new System.Drawing.Size(130, 28);
            this.cmdSelectNone.TabIndex = 13;
            this.cmdSelectNone.Text = "Odznacz wszystkie";
            this.cmdSelectNone.Click += new System.EventHandler(this.cmdSelectNone_Click);
            // 
            // cmdClose
            // 
            this.cmdClose.Location = new System.Drawing.Point(823, 446);
            this.cmdClose.Name = "cmdClose";
            this.cmdClose.Size = new System.Drawing.Size(85, 28);
            this.cmdClose.TabIndex = 16;
            this.cmdClose.Text = "Zamknij";
            this.cmdClose.Click += new System.EventHandler(this.cmdClose_Click);
            // 
            // cmdDownloadUPO
            // 
            this.cmdDownloadUPO.Location = new System.Drawing.Point(488, 446);
            this.cmdDownloadUPO.Name = "cmdDownloadUPO";
            this.cmdDownloadUPO.Size = new System.Drawing.Size(100, 28);
            this.cmdDownloadUPO.TabIndex = 14;
            this.cmdDownloadUPO.Text = "Pobierz UPO";
            this.cmdDownloadUPO.Click += new System.EventHandler(this.cmdDownloadUPO_Click);
            // 
            // cmdCreateZeroCorrection
            // 
            this.cmdCreateZeroCorrection.Location = new System.Drawing.Point(593, 446);
            this.cmdCreateZeroCorrection.Name = "cmdCreateZeroCorrection";
            this.cmdCreateZeroCorrection.Size = new System.Drawing.Size(130, 28);
            this.cmdCreateZeroCorrection.TabIndex = 15;
            this.cmdCreateZeroCorrection.Text = "Korekta zerująca";
            this.cmdCreateZeroCorrection.Click += new System.EventHandler(this.cmdCreateZeroCorrection_Click);
            // 
            // cmdPreview
            // 
            this.cmdPreview.Location = new System.Drawing.Point(728, 446);
            this.cmdPreview.Name = "cmdPreview";
            this.cmdPreview.Size = new System.Drawing.Size(90, 28);
            this.cmdPreview.TabIndex = 17;
            this.cmdPreview.Text = "Podgląd";
            this.cmdPreview.Click += new System.EventHandler(this.cmdPreview_Click);
            // 
            // lblFrom
            // 
            this.lblFrom.AutoSize = true;
            this.lblFrom.Location = new System.Drawing.Point(230, 15);
            this.lblFrom.Name = "lblFrom";
            this.lblFrom.Size = new System.Drawing.Size(24, 13);
            this.lblFrom.TabIndex = 2;
            this.lblFrom.Text = "Od:";
            this.lblFrom.Visible = false;
            // 
            // lblTo
            // 
            this.lblTo.AutoSize = true;
            this.lblTo.Location = new System.Drawing.Point(365, 15);
            this.lblTo.Name = "lblTo";
            this.lblTo.Size = new System.Drawing.Size(24, 13);
            this.lblTo.TabIndex = 4;
            this.lblTo.Text = "Do:";
            this.lblTo.Visible = false;
            // 
            // lblRange
            // 
            this.lblRange.AutoSize = true;
            this.lblRange.Location = new System.Drawing.Point(12, 15);
            this.lblRange.Name = "lblRange";
            this.lblRange.Size = new System.Drawing.Size(43, 13);
            this.lblRange.TabIndex = 0;
            this.lblRange.Text = "Zakres:";
            // 
            // lblType
            // 
            this.lblType.AutoSize = true;
            this.lblType.Location = new System.Drawing.Point(630, 15);
            this.lblType.Name = "lblType";
            this.lblType.Size = new System.Drawing.Size(28, 13);
            this.lblType.TabIndex = 6;
            this.lblType.Text = "Typ:";
            // 
            // lblStatus
            // 
            this.lblStatus.AutoSize = true;
            this.lblStatus.Location = new System.Drawing.Point(12, 428);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new System.Drawing.Size(148, 13);
            this.lblStatus.TabIndex = 10;
            this.lblStatus.Text = "Wybierz zakres i kliknij Szukaj";
            // 
            // prgDownload
            // 
            this.prgDownload.Location = new System.Drawing.Point(12, 448);
            this.prgDownload.Name = "prgDownload";
            this.prgDownload.Size = new System.Drawing.Size(200, 16);
            this.prgDownload.TabIndex = 11;
            this.prgDownload.Visible = false;
            // 
            // InvoiceListForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(920, 481);
            this.Controls.Add(this.lblRange);
            this.Controls.Add(this.cboRange);
            this.Controls.Add(this.lblFrom);
            this.Controls.Add(this.dtpFrom);
            this.Controls.Add(this.lblTo);
            this.Controls.Add(this.dtpTo);
            this.Controls.Add(this.lblType);
            this.Controls.Add(this.cboInvoiceType);
            this.Controls.Add(this.cmdSearch);
            this.Controls.Add(this.lvInvoices);
            this.Controls.Add(this.lblStatus);
            this.Controls.Add(this.prgDownload);
            this.Controls.Add(this.cmdSelectAll);
            this.Controls.Add(this.cmdSelectNone);
            this.Controls.Add(this.cmdDownloadUPO);
            this.Controls.Add(this.cmdCreateZeroCorrection);
            this.Controls.Add(this.cmdPreview);
            this.Controls.Add(this.cmdClose);
            this.Name = "InvoiceListForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Przeglądaj faktury KSeF";
            this.Load += new System.EventHandler(this.InvoiceListForm_Load);
            this.Resize += new System.EventHandler(this.InvoiceListForm_Resize);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
