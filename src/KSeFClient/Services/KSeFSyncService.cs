/*
 * Exchanges invoices between local folders and KSeF. BatchUploadFromFolder sends every eligible
 * outbox XML in one batch session, polls its status, and records each outcome as .info, .error,
 * .lock, QR and UPO files. processing_index.txt lists invoices still waiting for a number, and the
 * recovery passes at the start of each upload revisit it along with archived 440 duplicates.
 * SyncInvoices and SyncSalesRange pull purchase (Subject2) and sales (Subject1) invoices through
 * the export API. They share AppState's SyncInProgress flag and a 15-minute export cooldown,
 * temporarily swap Config.BaseUrl and AccessToken, and move ini-stored HWM cursors only after a
 * complete, non-empty export.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using KSeFClient.Constants;
using KSeFClient.Infrastructure;
using KSeFClient.Models;

namespace KSeFClient.Services
{
    public class KSeFSyncService
    {
        /// <summary>
        /// Purchase-side counters of the last SyncInvoices run. They are reset at its start and
        /// filled only after the purchase and sales steps finish. A run that ends in an exception
        /// or during the cooldown therefore leaves them at zero.
        /// </summary>
        public int LastSyncErrors { get; private set; }
        public int LastSyncDownloaded { get; private set; }
        public int LastSyncSkipped { get; private set; }
        /// <summary>
        /// Sales-side (Subject1) counters, written by both SyncInvoices and SyncSalesRange, so they
        /// describe whichever of the two ran last. SyncInvoices leaves them at zero when
        /// DownloadSubject1 is not "1".
        /// </summary>
        public int LastSyncErrorsSales { get; private set; }
        public int LastSyncDownloadedSales { get; private set; }
        public int LastSyncSkippedSales { get; private set; }

        // Przyciecie zakresu do 3 miesiecy. Null = nie skracano.
        public DateTime? LastRangeTrimmedFrom { get; private set; }   // skrócony
        /// <summary>
        /// Earliest start date the caller asked for before trimming. ZapiszPrzyciecieZakresu
        /// compares new requests against it to decide whether a later trim may overwrite the stored
        /// values.
        /// </summary>
        public DateTime? LastRangeTrimmedWanted { get; private set; } // żądany
        /// <summary>
        /// End of the trimmed range. LastRangeTrimmedInfo shows it after the trimmed start, and
        /// leaves it out when it is null.
        /// </summary>
        public DateTime? LastRangeTrimmedTo { get; private set; }     // żądany To
        /// <summary>
        /// True after any trim in the current run. Both download entry points reset the three dates
        /// to null first, so this never carries over from an earlier run.
        /// </summary>
        public bool LastRangeWasTrimmed { get { return LastRangeTrimmedFrom.HasValue; } }
        public string LastRangeTrimmedInfo
        {
            get
            {
                // Returns an empty string rather than null when nothing was trimmed, so callers
                // can test it with string.IsNullOrEmpty or show it as is.
                if (!LastRangeTrimmedFrom.HasValue) return "";
                var od = LastRangeTrimmedFrom.Value.ToString("dd.MM.yyyy");
                // Example: a request starting on day D that was trimmed to limit L and ends on E
                // gives the line "Pobrano: L - E (zamiast od D)." with all three dates formatted
                // dd.MM.yyyy.
                var od_orig = LastRangeTrimmedWanted.HasValue ? " (zamiast od " + LastRangeTrimmedWanted.Value.ToString("dd.MM.yyyy") + ")" : "";
                var koniec = LastRangeTrimmedTo.HasValue ? " - " + LastRangeTrimmedTo.Value.ToString("dd.MM.yyyy") : "";
                return "KSeF pozwala pobrac najwyzej 3 miesiace w jednym zapytaniu, dlatego zakres zostal skrocony." + Environment.NewLine +
                       "Pobrano: " + od + koniec + od_orig + "." + Environment.NewLine + Environment.NewLine +
                       "Aby pobrac starsze faktury, ustaw zakres na wczesniejszy okres (maks. 3 miesiace) i uruchom synchronizacje ponownie.";
            }
        }

        /// <summary>Zapisuje info o przycięciu – ale bez nadpisywania przy wielokroc. pobieraniu (Subject1 i Subject2).</summary>
        private void ZapiszPrzyciecieZakresu(DateTime chcianaOd, DateTime przycietaOd, DateTime doDaty)
        {
            // Keeps the earliest requested start across calls. SyncInvoices may trim twice (first
            // the requested range, then the cursor-based range) and the sales export once more. A
            // call whose requested start is the same as or later than the stored one returns
            // without changes. An earlier one replaces all three values together, so From, Wanted
            // and To always come from the same trim.
            if (LastRangeTrimmedWanted.HasValue && LastRangeTrimmedWanted.Value <= chcianaOd)
                return; // już zapisany wcześniejszy/identyczny zakres (lub lepszy)
            LastRangeTrimmedWanted = chcianaOd;
            LastRangeTrimmedFrom = przycietaOd;
            LastRangeTrimmedTo = doDaty;
        }
        /// <summary>
        /// Numbers of the purchase invoices that SyncInvoices actually wrote to disk in its last
        /// run. Skipped duplicates, failed writes and sales invoices are not added. SyncInvoices
        /// assigns a fresh list at its start, so a caller that still holds the old reference keeps
        /// the previous run's numbers.
        /// </summary>
        public List<string> LastSyncKsefNumbers { get; private set; } = new List<string>();

        private readonly KSeFAuthService _authService;
        private readonly KSeFInvoiceService _invoiceService;
        private readonly KSeFSessionService _sessionService;
        private readonly ConfigService _configService;
        private readonly FileService _fileService;
        private readonly SignalFileService _signalService;
        private readonly KSeFQRCodeService _qrService;
        private readonly Logger _logger;
        /// <summary>
        /// Not readonly and not set by the constructor. It is attached later through
        /// SetTrayManager, and SetTrayTip copes with it still being null.
        /// </summary>
        private SysTrayManager _trayManager;

        public KSeFSyncService(KSeFAuthService authService, KSeFInvoiceService invoiceService,
            KSeFSessionService sessionService, ConfigService configService, FileService fileService,
            SignalFileService signalService, KSeFQRCodeService qrService, Logger logger)
        {
            _authService = authService;
            _invoiceService = invoiceService;
            _sessionService = sessionService;
            _configService = configService;
            _fileService = fileService;
            _signalService = signalService;
            _qrService = qrService;
            _logger = logger;
        }

        public void SetTrayManager(SysTrayManager trayManager)
        {
            _trayManager = trayManager;
        }

        private void SetTrayTip(string text)
        {
            // Tooltip updates are cosmetic. A missing tray manager, or any exception it throws, is
            // ignored so that it cannot break an upload or a sync.
            try { _trayManager?.SetTooltip(text); } catch { }
        }

        private void UpdateProgress(string message)
        {
            // Progress strings in this class take one of three forms: "FAKTURY:<percent>|<text>",
            // "BŁĄD:<text>" or "KONIEC".
            _signalService.UpdateProgress(message);
        }

        // ==========================================
        // BATCH UPLOAD FROM FOLDER
        // ==========================================
        public string BatchUploadFromFolder(string outFolder, string infoFolder, string errorFolder, string archiveFolder,
            string skippedFolder, string environment, bool skipZagraniczne, bool skipPrywatne, bool filterOd1Kwietnia = false)
        {
            // Result values: "BRAK" when nothing is left to send; "OK" when no sent invoice was
            // rejected; "ERROR:TOKEN_NIEWAZNY" when the token cannot be renewed; "ERROR:
            // TIMEOUT_AFTER_30_ATTEMPTS" when session polling gives up. Otherwise the result is
            // "ERROR:" plus a message, possibly followed by "|HTTP410-UNIFORM", "|HTTP422-UNIFORM"
            // or "|MIXED". Exceptions from the steps below are caught at the end and turned into
            // an "ERROR:" result, so callers never receive one.
            try
            {
                // Only a missing outbox can abort the run, because without it there is nothing to
                // scan. The four auxiliary folders below are created best-effort, and their
                // failures are ignored.
                if (!Directory.Exists(outFolder)) 
                {
                    _logger.Log($"Batch: Tworze katalog {outFolder}");
                    try
                    {
                        Directory.CreateDirectory(outFolder);
                        _logger.Log($"Batch: Katalog utworzony pomyslnie");
                    }
                    catch (Exception dirEx)
                    {
                        _logger.Error($"BatchUploadFromFolder: Nie mozna utworzyc katalogu: {dirEx.Message}");
                        return "ERROR:Nie mozna utworzyc katalogu";
                    }
                }

                // Utworz wymagane katalogi jesli nie istnieja
                try { Directory.CreateDirectory(infoFolder); } catch { }
                try { Directory.CreateDirectory(errorFolder); } catch { }
                try { Directory.CreateDirectory(archiveFolder); } catch { }
                try { Directory.CreateDirectory(skippedFolder); } catch { }

                // === RECOVERY: Przywroc faktury z .info=PROCESSING (crash recovery) ===
                RecoverStuckProcessing(infoFolder, outFolder, archiveFolder);

                // === RECOVERY 440: Sprawdz archive faktury z bledem 440 bez numeru KSeF ===
                RecoverArchive440Errors(infoFolder, errorFolder, archiveFolder);

                // Both recovery passes have finished by this point. The .info files they updated
                // are already in place when the outbox scan below checks for them.
                _logger.Log($"Batch: Sprawdzam folder {outFolder}");
                UpdateProgress("FAKTURY:5|Wysyłanie faktur do KSeF 2.0...");

                // Stays empty unless the session reports a processing error. In that case it holds
                // the uniform-code marker that is appended to the final error result.
                string batchErrorSuffix = ""; // sufiks dolaczany do wyniku przy bledach przetwarzania batch

                // Only the top level of outFolder is scanned; subfolders are not searched.
                string[] xmlFiles = Directory.GetFiles(outFolder, "*.xml");
                if (xmlFiles.Length == 0)
                {
                    _logger.Log("Batch: Brak plikow XML");
                    return "BRAK";
                }

                // Sprawdz token PRZED wyslaniem paczki - jesli wygasl, odswiez lub odloz batch
                if (!_authService.IsTokenValid())
                {
                    _logger.Log("Batch: Token nieaktualny - odswiezam PRZED budowaniem paczki...");
                    // EnsureTokenValid may renew the token. If it cannot, the whole batch is
                    // postponed before any outbox XML is touched, so the next run finds the outbox
                    // unchanged.
                    bool tokenOk = _authService.EnsureTokenValid("Batch");
                    if (tokenOk)
                    {
                        _logger.Log("Batch: Token odnowiony przed wysylka");
                        // Kontynuuj batch z nowym tokenem
                    }
                    else
                    {
                        _logger.Error("Batch: Nie udalo sie odnowic tokena - odkladam wysylke");
                        return "ERROR:TOKEN_NIEWAZNY";
                    }
                }

                // Zbierz faktury do wyslania (z filtrowaniem wg config.ini SkipZagraniczne/SkipPrywatne/DataOd)
                var invoicesToSend = new List<string>();
                // Counts invoices dropped because of an earlier 440, 430 or 450 error. It only
                // feeds the log line after the loop and does not affect the result.
                int dupCount = 0;

                foreach (string xmlPath in xmlFiles)
                {
                    string fileName = Path.GetFileName(xmlPath);
                    string baseName = Path.GetFileNameWithoutExtension(xmlPath);
                    // Every side file is keyed by the XML base name: invoice.xml pairs with
                    // invoice.info in infoFolder, invoice.error in errorFolder, and .info, .error,
                    // .lock and .xml copies in archiveFolder.
                    string infoPath = Path.Combine(infoFolder, baseName + ".info");
                    string errorPath = Path.Combine(errorFolder, baseName + ".error");

                    // KROK 0a: Dedup w infoFolder - faktura juz wyslana?
                    if (File.Exists(infoPath))
                    {
                        // A .info in infoFolder means an earlier run already accounted for this
                        // file, whatever its status, including ERROR/500 or PROCESSING. The outbox
                        // copy is therefore deleted outright, not archived.
                        _logger.Log($"Batch: POMIJAM {fileName} - juz wyslana (.info istnieje)");
                        try { File.Delete(xmlPath); } catch { }
                        continue;
                    }

                    // KROK 0b: Dedup w archive - .info istnieje, sprawdz czy XML nowszy
                    string archiveInfoCheck = Path.Combine(archiveFolder, baseName + ".info");
                    // An archived .info blocks resending only when the outbox XML is not newer.
                    // Example: .info written after the XML → the XML is deleted and skipped. XML
                    // rewritten after the .info → the archived .info, .xml and .lock are removed,
                    // so the .lock check in step 0d no longer blocks it, and the file goes on to
                    // the error and filter checks.
                    if (File.Exists(archiveInfoCheck))
                    {
                        // Jesli XML w outFolder nowszy niz archive .info - nowa wersja, wyslij ponownie
                        if (File.GetLastWriteTime(xmlPath) > File.GetLastWriteTime(archiveInfoCheck))
                        {
                            _logger.Log($"Batch: Nowy XML nowszy niz archive .info - wysylam ponownie: {fileName}");
                            try { File.Delete(archiveInfoCheck); } catch { }
                            // Tez usun stary XML i .lock z archive
                            string archiveXmlCheck = Path.Combine(archiveFolder, baseName + ".xml");
                            string lockCheck = Path.Combine(archiveFolder, baseName + ".lock");
                            try { if (File.Exists(archiveXmlCheck)) File.Delete(archiveXmlCheck); } catch { }
                            try { if (File.Exists(lockCheck)) File.Delete(lockCheck); } catch { }
                            // Nie kontynuujemy - faktura pojdzie dalej do wysylki
                        }
                        else
                        {
                            _logger.Log($"Batch: POMIJAM {fileName} - juz wyslana (.info w archive)");
                            try { File.Delete(xmlPath); } catch { }
                            continue;
                        }
                    }

                    // KROK 0c: Sprawdz plik .error w errorFolder, a gdy go brak - w archive
                    string archiveErrorPath = Path.Combine(archiveFolder, baseName + ".error");
                    // The .error in errorFolder takes precedence. The archived one is used only
                    // when errorFolder has none for this base name.
                    if (!File.Exists(errorPath) && File.Exists(archiveErrorPath))
                        errorPath = archiveErrorPath; // uzyj .error z archive
                    if (File.Exists(errorPath))
                    {
                        var errInfo = _fileService.ReadInfoFile(errorPath);
                        // ERROR_CODE is preferred over STATUS_CODE when both are present. A file
                        // with neither gives an empty code, which falls through to deleting the
                        // .error and resending the XML.
                        string errCode = errInfo.ContainsKey("ERROR_CODE") ? errInfo["ERROR_CODE"] : (errInfo.ContainsKey("STATUS_CODE") ? errInfo["STATUS_CODE"] : "");

                        // For a duplicate, the XML is moved to archive rather than deleted, and
                        // its .error is kept. Later runs and RecoverArchive440Errors can still
                        // find the 440 there.
                        if (errCode == "440")
                        {
                            // 440 = duplikat - faktura juz istnieje. Nie wysylaj ponownie!
                            _logger.Log($"Batch: POMIJAM {fileName} - duplikat juz w KSeF");
                            _fileService.MoveXmlToArchive(outFolder, archiveFolder, fileName);
                            dupCount++;
                            continue;
                        }

                        // For 430 and 450 the outbox XML is deleted and the .error is left in
                        // place. The same check therefore repeats for any later XML with the same
                        // base name.
                        if (errCode == "430" || errCode == "450")
                        {
                            // 430 = dekompresja zlej paczki, 450 = blad schematu - XML prawdopodobnie zly
                            _logger.Log($"Batch: POMIJAM {fileName} - blad {errCode}, usuwam zly XML, czekam na regeneracje");
                            try { File.Delete(xmlPath); } catch { }
                            dupCount++; // pominiety
                            continue;
                        }

                        // Inny blad - usun .error i sprobuj ponownie
                        try { File.Delete(errorPath); } catch { }
                    }

                    // KROK 0d: Sprawdz plik .lock w archive
                    string lockPath = Path.Combine(archiveFolder, baseName + ".lock");
                    // WriteLockFile creates the archived .lock once a KSeF number is known. Files
                    // with a lock are skipped but left in the outbox, so they are logged again on
                    // every run.
                    if (File.Exists(lockPath))
                    {
                        _logger.Log($"Batch: POMIJAM {fileName} - zablokowana (.lock)");
                        continue;
                    }

                    // Filtrowanie wg zapisanych warunkow sesji
                    string skipReason = _fileService.GetSkipReasonFromFile(xmlPath, environment, skipZagraniczne, skipPrywatne, filterOd1Kwietnia);
                    // GetSkipReasonFromFile applies the environment, skipZagraniczne, skipPrywatne
                    // and filterOd1Kwietnia settings. A non-empty reason writes a skipped record
                    // and moves the XML to archive, so the file is not offered again.
                    if (!string.IsNullOrEmpty(skipReason))
                    {
                        _logger.Log($"Batch: POMIJAM {fileName} - {skipReason}");
                        _fileService.WriteSkippedFile(skippedFolder, baseName, fileName, skipReason);
                        _fileService.MoveXmlToArchive(outFolder, archiveFolder, fileName);
                        continue;
                    }

                    invoicesToSend.Add(xmlPath);
                }

                if (dupCount > 0)
                {
                    _logger.Log($"Batch: Pominieto {dupCount} duplikatow (juz w KSeF)");
                }

                // Reached when every XML was filtered out above. It is reported the same way as an
                // empty outbox.
                if (invoicesToSend.Count == 0)
                {
                    _logger.Log("Batch: Brak plikow XML");
                    return "BRAK";
                }

                int totalFiles = invoicesToSend.Count;
                _logger.Log($"Batch: Znaleziono {totalFiles} plikow XML do wyslania");
                UpdateProgress($"FAKTURY:15|Wysyłanie 0 z {totalFiles}");
                SetTrayTip($"KSeF 2.0 - Wysyłka dokumentów...");

                // === WYSLIJ CALY BATCH JAKO JEDEN ZIP (OPTYMALIZACJA: 1 request zamiast 400) ===
                _logger.Log("Batch: Tworzenie paczki ZIP i wysylka...");
                UpdateProgress("FAKTURY:25|Wysyłanie dokumentów do KSeF...");

                // Przygotuj listy dla SendBatchInvoices
                var invoiceContents = new List<string>();
                var fileNames = new List<string>();
                var xmlPaths = new List<string>(); // przechowuj oryginalne sciezki dla UPO

                foreach (var xmlPath in invoicesToSend)
                {
                    // Files are read as UTF-8. The three lists filled here share their indexes,
                    // and every later loop relies on fileNames[i] and invoiceContents[i]
                    // describing the same invoice.
                    string xmlContent = File.ReadAllText(xmlPath, System.Text.Encoding.UTF8);
                    invoiceContents.Add(xmlContent);
                    fileNames.Add(Path.GetFileName(xmlPath));
                    xmlPaths.Add(xmlPath);
                }

                // One call sends all collected invoices together. Per-invoice outcomes are only
                // known later, from session status polling and the session's invoice list.
                var batchResult = _sessionService.SendBatchInvoices(invoiceContents, fileNames);

                // A failed send writes one .error per invoice, all with the same session-level
                // code (BATCH_ERROR when none is given), and leaves the XMLs in outFolder. That
                // code is not 440, 430 or 450, so on the next run step 0c deletes these .error
                // files and the whole batch is tried again.
                if (!batchResult.Success)
                {
                    _logger.Log($"Batch: BŁĄD wysylki: {batchResult.ErrorMessage}");
                    UpdateProgress($"BŁĄD:{batchResult.ErrorMessage}");
                    SetTrayTip("KSeF 2.0 Client");

                    // Utworz pliki .error dla wszystkich (ze szczegolami bledu sesji, gdy dostepne)
                    for (int i = 0; i < fileNames.Count; i++)
                    {
                        string baseName = Path.GetFileNameWithoutExtension(fileNames[i]);
                        string invoiceRef = FileService.ExtractInvoiceNumber(invoiceContents[i]);
                        _fileService.WriteErrorFile(errorFolder, baseName,
                            batchResult.ErrorCode ?? "BATCH_ERROR",
                            batchResult.ErrorMessage ?? "Blad wysylki batch",
                            "", invoiceRef, "", "");
                    }
                    _logger.Log("Batch: Utworzono pliki .error dla wszystkich faktur (blad sesji)");
                    return "ERROR:Blad wysylki batch: " + batchResult.ErrorMessage;
                }

                string sessionRef = batchResult.SessionRef;
                _logger.Log($"Batch: Paczka wyslana! Sesja: {sessionRef}");
                UpdateProgress($"FAKTURY:60|Przetwarzanie {totalFiles} faktur w KSeF...");

                // Czekaj na przetworzenie sesji (poll status co 5s, max 30 prob = 150s)
                _logger.Log("Batch: Oczekiwanie na przetworzenie...");
                // The first poll runs immediately and only later polls sleep first. Thirty polls
                // therefore wait at most 29 × 5 s = 145 s before the timeout branch takes over.
                int maxPolls = 30;
                int pollIntervalSec = 5;
                bool processingDone = false;
                string lastPollStatus = "";
                int batchSuccessCount = 0, batchErrorCount = 0, processingCount = 0;

                for (int poll = 1; poll <= maxPolls; poll++)
                {
                    if (poll > 1)
                    {
                        // Thread.Sleep blocks the calling thread. The DoEvents call after it lets
                        // queued window messages run, so a Windows Forms caller stays partly
                        // responsive between polls.
                        System.Threading.Thread.Sleep(pollIntervalSec * 1000);
                        Application.DoEvents();
                    }

                    SetTrayTip($"KSeF 2.0 - Przetwarzanie ({poll}/{maxPolls})");

                    string statusResponse = _sessionService.GetSessionStatus(sessionRef);
                    // A failed or empty status request only uses up one poll. It is not treated as
                    // an error of the session.
                    if (string.IsNullOrEmpty(statusResponse))
                    {
                        _logger.Log("Batch: Blad pobierania statusu");
                        continue;
                    }

                    var statusDict = JsonHelper.Parse(statusResponse);
                    // The status code is looked for in three places, in order: a top-level
                    // processingCode, then status.code, then a plain string under status. The
                    // first non-empty value wins and is kept for the timeout log.
                    string procCode = JsonHelper.GetString(statusDict, "processingCode");
                    if (string.IsNullOrEmpty(procCode))
                    {
                        var statusObj = JsonHelper.GetDict(statusDict, "status");
                        if (statusObj != null)
                            procCode = JsonHelper.GetString(statusObj, "code");
                    }
                    if (string.IsNullOrEmpty(procCode))
                        procCode = JsonHelper.GetString(statusDict, "status");

                    lastPollStatus = procCode;

                    // Both numeric 200 and the text OK count as finished. This only means the
                    // session is done; individual invoices may still be rejected in the result
                    // list.
                    if (procCode == "200" || procCode == "OK")
                    {
                        _logger.Log("Batch: Przetwarzanie zakonczone!");
                        processingDone = true;
                        break;
                    }

                    // Blad przetwarzania
                    if (procCode == "400" || procCode == "ERROR" ||
                        procCode == "430" || procCode == "445" || procCode == "450" || procCode == "460")
                    {
                        // Any of these codes ends polling. Every invoice in the batch gets a
                        // .error, and batchErrorCount is set to the full count even when the
                        // failed list names only some of them.
                        _logger.Log($"Batch: Blad przetwarzania: {procCode}");

                        // Pobierz szczegoly bledow z /invoices/failed
                        _logger.Log("Batch: Pobieranie szczegolw bladow z /invoices/failed...");
                        // The failed-invoice list is fetched for per-invoice detail. Its raw text
                        // is logged, cut to the first 500 characters.
                        var failedResponse = _sessionService.GetFailedInvoices(sessionRef);
                        if (!string.IsNullOrEmpty(failedResponse))
                        {
                            _logger.Log("Batch: Odpowiedz /invoices/failed:");
                            _logger.Log(failedResponse.Length > 500 ? failedResponse.Substring(0, 500) + "..." : failedResponse);
                        }

                        // The session code picks a default message for every file. Per-invoice
                        // details parsed below may replace the code, the message and the invoice
                        // number.
                        string batchErrorMsg = "Blad przetwarzania sesji batch";
                        if (procCode == "430") batchErrorMsg = "Blad dekompresji ZIP (plik uszkodzony)";
                        else if (procCode == "445") batchErrorMsg = "Brak poprawnych faktur w paczce";
                        else if (procCode == "450") batchErrorMsg = "Blad semantyczny faktur";
                        else if (procCode == "460") batchErrorMsg = "Blad krytyczny sesji";

                        // Wyciagnij szczegoly bledow per-faktura
                        var failedDetails = new Dictionary<int, (string code, string desc, string details, string invoiceNumber)>();
                        // The list is read from invoiceList, or from invoices when invoiceList is
                        // missing or empty. A parse failure only loses the details; every file
                        // still gets the session default.
                        if (!string.IsNullOrEmpty(failedResponse))
                        {
                            try
                            {
                                var failedDict = JsonHelper.Parse(failedResponse);
                                var arr = JsonHelper.GetArray(failedDict, "invoiceList");
                                if (arr == null || arr.Count == 0)
                                    arr = JsonHelper.GetArray(failedDict, "invoices");
                                if (arr != null)
                                {
                                    foreach (var item in arr)
                                    {
                                        var obj = item as System.Collections.Generic.Dictionary<string, object>;
                                        if (obj == null) continue;
                                        // Entries without an ordinalNumber default to -1 and are
                                        // dropped. A later entry with the same ordinal overwrites
                                        // an earlier one.
                                        int ordinal = JsonHelper.GetInt(obj, "ordinalNumber", -1);
                                        string invoiceCode = "", invoiceDesc = "", invoiceDetails = "";
                                        string invoiceNum = JsonHelper.GetString(obj, "invoiceNumber");

                                        var statusObj = JsonHelper.GetDict(obj, "status");
                                        if (statusObj != null)
                                        {
                                            invoiceCode = JsonHelper.GetString(statusObj, "code");
                                            invoiceDesc = JsonHelper.GetString(statusObj, "description");
                                            var detailsArr = JsonHelper.GetArray(statusObj, "details");
                                            // details may be an array, whose items are joined with
                                            // "; ", or a single value, which is used through
                                            // ToString.
                                            if (detailsArr != null && detailsArr.Count > 0)
                                            {
                                                var detailsList = new System.Collections.Generic.List<string>();
                                                foreach (var d in detailsArr) detailsList.Add(d?.ToString() ?? "");
                                                invoiceDetails = string.Join("; ", detailsList);
                                            }
                                            else if (statusObj.ContainsKey("details") && statusObj["details"] != null)
                                            {
                                                invoiceDetails = statusObj["details"].ToString();
                                            }
                                        }
                                        if (ordinal >= 0)
                                            failedDetails[ordinal] = (invoiceCode, invoiceDesc, invoiceDetails, invoiceNum);
                                    }
                                }
                            }
                            catch (Exception pEx)
                            {
                                _logger.Log($"Batch: Blad parsowania /invoices/failed: {pEx.Message}");
                            }
                        }

                        // Utworz pliki .error z ZROZUMIALYMI komunikatami
                        var uniqueErrorCodes = new HashSet<string>();
                        for (int i = 0; i < fileNames.Count; i++)
                        {
                            string baseName = Path.GetFileNameWithoutExtension(fileNames[i]);
                            string invoiceNumber = FileService.ExtractInvoiceNumber(invoiceContents[i]);

                            string errCode = procCode;
                            string errMsg = batchErrorMsg;
                            string errDetails = "";

                            // Ordinals are matched as 1-based: the first file (i = 0) takes the
                            // entry with ordinalNumber 1, and the third file takes ordinal 3.
                            // Files without an entry keep the session code and message.
                            if (failedDetails.TryGetValue(i + 1, out var fd))
                            {
                                if (!string.IsNullOrEmpty(fd.code)) errCode = fd.code;
                                if (!string.IsNullOrEmpty(fd.desc)) errMsg = fd.desc;
                                errDetails = fd.details;
                                if (!string.IsNullOrEmpty(fd.invoiceNumber)) invoiceNumber = fd.invoiceNumber;
                            }

                            // These .error files carry the session reference, and the XMLs stay in
                            // outFolder. On the next run step 0c decides per code: 440 archives
                            // the XML, 430 and 450 delete it, and any other code resends it.
                            _fileService.WriteErrorFile(errorFolder, baseName, errCode, errMsg, errDetails, invoiceNumber, "", sessionRef);

                            string logMsg = $"  [BLAD] {fileNames[i]}: kod {errCode} - {errMsg}";
                            if (!string.IsNullOrEmpty(errDetails)) logMsg += $" ({errDetails})";
                            _logger.Log(logMsg);

                            if (!string.IsNullOrEmpty(errCode)) uniqueErrorCodes.Add(errCode);
                        }
                        _logger.Log("Batch: Utworzono pliki .error ze szczegolami bledow");

                        // Okresl jednolity kod bledu dla wywolujacego
                        if (uniqueErrorCodes.Count == 1)
                        {
                            // With exactly one distinct code, 410 and 422 get their own suffix and
                            // any other single code is still reported as MIXED. With no codes at
                            // all the suffix stays empty. Example: codes {422, 422} →
                            // "|HTTP422-UNIFORM"; {422, 450} → "|MIXED".
                            string singleCode = "";
                            foreach (var c in uniqueErrorCodes) { singleCode = c; break; }
                            if (singleCode == "410") batchErrorSuffix = "|HTTP410-UNIFORM";
                            else if (singleCode == "422") batchErrorSuffix = "|HTTP422-UNIFORM";
                            else batchErrorSuffix = "|MIXED";
                        }
                        else if (uniqueErrorCodes.Count > 1)
                        {
                            batchErrorSuffix = "|MIXED";
                        }

                        // Setting processingDone skips the timeout branch, and the non-zero
                        // batchErrorCount skips result collection. The method then goes straight
                        // to the error result.
                        batchErrorCount = totalFiles;
                        processingDone = true;
                        break;
                    }

                    // Status przetwarzania lub nieznany - kontynuuj polling (nie przerywaj!)
                    if (procCode == "100" || procCode == "110" || procCode == "120" || procCode == "150")
                    {
                        // The listed in-progress codes and any unrecognised code keep polling.
                        // Only the success and error sets above stop the loop early.
                        _logger.Log($"Batch: Przetwarzanie... (status {procCode}, proba {poll})");
                    }
                    else
                    {
                        _logger.Log($"Batch: Nieznany status {procCode}, proba {poll} - kontynuuje polling");
                    }
                } // petla polling progress

                // Timeout pollingu: zapisz .info ERROR/500 i wpis processing_index dla recovery przez tmrProcessingCheck
                if (!processingDone)
                {
                    _logger.Log($"Batch: Timeout - przetwarzanie trwa dluzej niz oczekiwano ({maxPolls} prob x {pollIntervalSec}s)");
                    _logger.Log($"Batch: TIMEOUT po {maxPolls} probach status={lastPollStatus} sesja={sessionRef} - tworze .info ERROR/500 dla recovery przez tmrProcessingCheck");

                    // On timeout every invoice gets a .info with STATUS=ERROR and code 500, plus a
                    // processing_index.txt entry, and the XMLs stay in outFolder. On the next run
                    // that .info makes step 0a delete the outbox copy, while
                    // RecoverStuckProcessing asks the session again for the KSeF numbers.
                    for (int i = 0; i < fileNames.Count; i++)
                    {
                        string baseName = Path.GetFileNameWithoutExtension(fileNames[i]);
                        string invoiceNumber = FileService.ExtractInvoiceNumber(invoiceContents[i]);
                        _fileService.WriteInfoFile(infoFolder, baseName, "ERROR", "500",
                            "Timeout pollingu sesji - sesja KSeF moze byc niegotowa, recovery przez tmrProcessingCheck",
                            invoiceNumber, "", "", sessionRef, "", "");
                        _fileService.AppendProcessingIndex(infoFolder, baseName, sessionRef, "", invoiceNumber);
                    }

                    // The result text is "ERROR: TIMEOUT_AFTER_30_ATTEMPTS", with a space after
                    // the colon, unlike the other error results.
                    return "ERROR: TIMEOUT_AFTER_" + maxPolls + "_ATTEMPTS";
                }

                // Pobierz wyniki sesji
                if (!processingDone || batchErrorCount == 0)
                {
                    _logger.Log("Batch: Polling wynikow (max 15s)...");
                    UpdateProgress("FAKTURY:90|KSeF: przetwarzanie faktur, proszę czekać (~15s)...");
                    string invoicesResponse = "";
                    bool resultsFound = false;
                    // Up to three attempts, each preceded by a 5 s sleep, so about 15 s at most.
                    // The first response whose list (top-level array, invoiceList or invoices) is
                    // non-empty ends the loop and is handed to ProcessBatchResults.
                    for (int attempt = 1; attempt <= 3; attempt++)
                    {
                        System.Threading.Thread.Sleep(5000);
                        Application.DoEvents();
                        invoicesResponse = _sessionService.GetSessionInvoices(sessionRef);
                        if (!string.IsNullOrEmpty(invoicesResponse))
                        {
                            var testArr = JsonHelper.ParseArray(invoicesResponse);
                            if (testArr == null || testArr.Count == 0)
                            {
                                var testDict = JsonHelper.Parse(invoicesResponse);
                                if (testDict != null)
                                {
                                    testArr = JsonHelper.GetArray(testDict, "invoiceList");
                                    if (testArr == null || testArr.Count == 0)
                                        testArr = JsonHelper.GetArray(testDict, "invoices");
                                }
                            }
                            int testCount = testArr != null ? testArr.Count : 0;
                            _logger.Log($"Batch: Proba {attempt}/3 - JSON zawiera {testCount} faktur");
                            if (testCount > 0)
                            {
                                _logger.Log($"Batch: Wyniki po probie {attempt}");
                                resultsFound = true;
                                break;
                            }
                        }
                        else
                        {
                            _logger.Log($"Batch: Proba {attempt}/3 - pusta odpowiedz API");
                        }
                    }
                    _sessionService.GetFailedInvoices(sessionRef);
                    UpdateProgress("FAKTURY:95|KSeF: przetwarzanie zakończone");
                    if (!resultsFound)
                    {
                        // Brak wynikow po 3 probach - zapisz ERROR/500 dla recovery przez tmrProcessingCheck
                        _logger.Log("Batch: Timeout 15s - zapisuje .info ERROR/500 dla recovery przez tmrProcessingCheck");
                        // With no results at all, the invoices get the same ERROR/500 .info and
                        // index entry as on a polling timeout, but here the XMLs are moved to
                        // archive. processingCount is set to the total, so the follow-up below
                        // tries once more.
                        for (int i = 0; i < fileNames.Count; i++)
                        {
                            string baseName = Path.GetFileNameWithoutExtension(fileNames[i]);
                            string invoiceNumber = FileService.ExtractInvoiceNumber(invoiceContents[i]);
                            _fileService.WriteInfoFile(infoFolder, baseName, "ERROR", "500",
                                "Brak odpowiedzi z API po 15s - recovery przez tmrProcessingCheck",
                                invoiceNumber, "", "", sessionRef, "", "");
                            _fileService.AppendProcessingIndex(infoFolder, baseName, sessionRef, "", invoiceNumber);
                            _fileService.MoveXmlToArchive(outFolder, archiveFolder, fileNames[i]);
                        }
                        processingCount = totalFiles;
                    }
                    else
                    {
                        _logger.Log("Batch: Pobrano szczegoly faktur");
                        // ProcessBatchResults fills the three counters by reference. Invoices
                        // still in PROCESSING raise processingCount, which triggers the single
                        // follow-up query below.
                        ProcessBatchResults(invoicesResponse, fileNames, invoiceContents, outFolder, infoFolder, errorFolder, archiveFolder, sessionRef, ref batchSuccessCount, ref batchErrorCount, ref processingCount);
                    }
                }

                // PROCESSING: faktury w toku (numer jeszcze nieprzydzielony) - po krotkim oczekiwaniu
                // ponow pobranie wynikow sesji i zaktualizuj .info -> OK.
                if (processingCount > 0)
                {
                    // A single extra look after 5 s. Invoices still without a number keep their
                    // .info and index entry for RecoverStuckProcessing on a later run; the index
                    // is not pruned here.
                    _logger.Log($"Batch: {processingCount} faktur w trakcie przetwarzania - czekam 5s na numery KSeF...");
                    System.Threading.Thread.Sleep(5000);
                    Application.DoEvents();
                    var latestSessionResponse = _sessionService.GetSessionInvoices(sessionRef);
                    if (!string.IsNullOrEmpty(latestSessionResponse))
                    {
                        UpdateProcessingInvoices(latestSessionResponse, infoFolder, outFolder, archiveFolder, sessionRef);
                    }
                }

                UpdateProgress("FAKTURY:100|Wysyłanie zakończone");
                _logger.Log($"Batch: Wyslano {batchSuccessCount} faktur, Blady {batchErrorCount}");
                SetTrayTip("KSeF 2.0 Client");

                System.Threading.Thread.Sleep(2000);
                UpdateProgress("KONIEC");

                // PROCESSING invoices count as successes here, so "OK" can be returned while some
                // invoices still wait for their KSeF number. Example: 5 sent, 1 rejected →
                // "ERROR:Batch: 4 OK, 1 bledow".
                return batchErrorCount == 0 ? "OK" : "ERROR:Batch: " + batchSuccessCount + " OK, " + batchErrorCount + " bledow" + batchErrorSuffix;
            }
            catch (Exception ex)
            {
                _logger.Log($"Batch: BŁĄD - {ex.Message}");
                _logger.LogErrorToFile("BatchUploadFromFolder", 0, ex.Message);
                SetTrayTip("KSeF 2.0 Client");
                UpdateProgress($"BŁĄD:{ex.Message}");
                return "ERROR:" + ex.Message;
            }
        }

        // ==========================================
        // PROCESS BATCH RESULTS (zapisuje wyniki batch do plikow .info/.error)
        // ==========================================
        private void ProcessBatchResults(string invoicesJson, List<string> fileNames, List<string> xmlContents,
            string outFolder, string infoFolder, string errorFolder, string archiveFolder, string sessionRef,
            ref int successCount, ref int errorCount, ref int processingCount)
        {
            // For each sent file, finds its entry in the session result list and turns it into one
            // outcome: OK with a KSeF number, PROCESSING without one yet, or REJECTED. The three
            // counters belong to the caller and are only ever incremented here.
            try
            {
                // Sprawdz czy UPO auto-download wlaczony
                bool upoAutoEnabled = false;
                string upoFolder = AppConstants.DefaultUpoFolder; // wartosc domyslna

                // Odczytaj ksef_config.ini dla DownloadUpo i UpoFolder
                try
                {
                    // The profile NIP, when set, selects the per-NIP config; otherwise the general
                    // config is read. Any failure leaves UPO download off and the folder at its
                    // default.
                    string nipCfg = AppState.Instance.CurrentProfileNIP;
                    System.Collections.Generic.Dictionary<string, string> appConfig =
                        !string.IsNullOrEmpty(nipCfg) ? _configService.LoadConfigForNIP(nipCfg) : _configService.LoadConfig();

                    if (appConfig != null)
                    {
                        // Klucz nazywa sie DownloadUpo w ksef_config.ini (nie UpoEnabled)
                        upoAutoEnabled = appConfig.ContainsKey("DownloadUpo") && appConfig["DownloadUpo"] == "1";
                        if (appConfig.ContainsKey("UpoFolder") && !string.IsNullOrEmpty(appConfig["UpoFolder"]))
                        {
                            upoFolder = appConfig["UpoFolder"];
                        }
                    }
                }
                catch (Exception cEx)
                {
                    _logger.Log($"ProcessBatchResults: Blad odczytu config UPO: {cEx.Message}");
                }

                // Zapewnij niepusta sciezke (safety fallback)
                if (string.IsNullOrEmpty(upoFolder))
                    upoFolder = AppConstants.DefaultUpoFolder;

                if (upoAutoEnabled)
                {
                    try { Directory.CreateDirectory(upoFolder); } catch { }
                    _logger.Log("ProcessBatchResults: UPO auto-download WLACZONY, folder: " + upoFolder);
                }

                int upoDownloaded = 0;
                int upoErrors = 0;

                // Parsuj JSON invoiceList/invoices - obsluga obu formatow kluczy
                var invoicesArray = JsonHelper.ParseArray(invoicesJson);
                // Results may arrive as a bare JSON array or as an object holding invoiceList or
                // invoices. The fallback order is the same as in the polling step.
                if (invoicesArray == null || invoicesArray.Count == 0)
                {
                    var dict = JsonHelper.Parse(invoicesJson);
                    if (dict != null)
                    {
                        invoicesArray = JsonHelper.GetArray(dict, "invoiceList");
                        if (invoicesArray == null || invoicesArray.Count == 0)
                            invoicesArray = JsonHelper.GetArray(dict, "invoices");
                    }
                }

                _logger.Log($"Batch: JSON zawiera {invoicesArray?.Count ?? 0} faktur (wyslano {fileNames.Count})");

                // Przetworz kazda fakture - dopasowanie po referenceNumber/invoiceNumber
                for (int i = 0; i < fileNames.Count; i++)
                {
                    string baseName = Path.GetFileNameWithoutExtension(fileNames[i]);
                    string invoiceNumber = FileService.ExtractInvoiceNumber(xmlContents[i]);

                    string ksefNumber = "";
                    string referenceNumber = "";
                    string acquisitionDate = "";
                    string invoicingDate = "";
                    // These defaults describe an invoice with no usable entry. Unless a branch
                    // below overrides them, the invoice ends up PROCESSING with code 100, gets a
                    // .info and an index entry, and is moved to archive.
                    string resultStatus = "PROCESSING";  // PROCESSING zamiast OK (API moze nie zwrocic numeru w /invoices)
                    string resultCode = "100";
                    string resultMsg = "Faktura przyjeta, oczekuje na numer KSeF";
                    string exceptionCode = "";
                    string exceptionDescription = "";
                    string exceptionDetails = "";

                    var invoiceItem = FindInvoiceInResults(invoicesArray, invoiceNumber, baseName);

                    // Retry JSON /invoices dla opoznionych wynikow KSeF
                    if (invoiceItem == null)
                    {
                        // Each invoice missing from the list costs a 3 s wait and one more
                        // request. When the retry finds it, the newer list replaces invoicesArray,
                        // so later invoices are searched in it. Example: 4 missing invoices → at
                        // least 12 s extra.
                        System.Threading.Thread.Sleep(3000);
                        Application.DoEvents();
                        string retryResponse = _sessionService.GetSessionInvoices(sessionRef);
                        if (!string.IsNullOrEmpty(retryResponse))
                        {
                            var retryArr = JsonHelper.ParseArray(retryResponse);
                            if (retryArr == null || retryArr.Count == 0)
                            {
                                var retryDict = JsonHelper.Parse(retryResponse);
                                if (retryDict != null)
                                {
                                    retryArr = JsonHelper.GetArray(retryDict, "invoiceList");
                                    if (retryArr == null || retryArr.Count == 0)
                                        retryArr = JsonHelper.GetArray(retryDict, "invoices");
                                }
                            }
                            if (retryArr != null && retryArr.Count > 0)
                            {
                                var retryItem = FindInvoiceInResults(retryArr, invoiceNumber, baseName);
                                if (retryItem != null)
                                {
                                    invoicesArray = retryArr;
                                    invoiceItem = retryItem;
                                    _logger.Log($"Batch: Faktura {baseName} znaleziona po retry JSON");
                                }
                            }
                        }
                    }

                    if (invoiceItem != null)
                    {
                        ksefNumber = JsonHelper.GetString(invoiceItem, "ksefNumber");
                        referenceNumber = JsonHelper.GetString(invoiceItem, "referenceNumber");
                        acquisitionDate = JsonHelper.GetString(invoiceItem, "acquisitionDate");
                        invoicingDate = JsonHelper.GetString(invoiceItem, "invoicingDate");
                        exceptionCode = JsonHelper.GetString(invoiceItem, "exceptionCode");
                        exceptionDescription = JsonHelper.GetString(invoiceItem, "exceptionDescription");
                        exceptionDetails = JsonHelper.GetString(invoiceItem, "exceptionDetails");

                        // Pobierz originalKsefNumber z status.extensions (recovery 440)
                        string originalKsefFromExt = "";
                        // originalKsefNumber under status.extensions is kept as the second source
                        // for the 440 recovery below.
                        var statusObj = JsonHelper.GetDict(invoiceItem, "status");
                        if (statusObj != null)
                        {
                            var extensions = JsonHelper.GetDict(statusObj, "extensions");
                            if (extensions != null)
                                originalKsefFromExt = JsonHelper.GetString(extensions, "originalKsefNumber");
                        }

                        // processingCode, falling back to statusCode, is used only to recognise a
                        // 200 that has no number yet.
                        string invoicingStatus = JsonHelper.GetString(invoiceItem, "processingCode");
                        if (string.IsNullOrEmpty(invoicingStatus))
                            invoicingStatus = JsonHelper.GetString(invoiceItem, "statusCode");

                        _logger.Log($"Batch: Faktura {baseName}: ksefNumber={ksefNumber}, status={invoicingStatus}");

                        // The order of checks matters. A KSeF number wins over any exception code,
                        // and 440 is handled before other exception codes. Only after that are
                        // status 200, or a bare reference number, read as still processing.
                        if (!string.IsNullOrEmpty(ksefNumber))
                        {
                            resultStatus = "OK";
                            resultCode = "200";
                            resultMsg = "Sukces";
                            _logger.Log($"Batch: OK - {baseName} -> KSeF: {ksefNumber}");
                        }
                        else if (!string.IsNullOrEmpty(exceptionCode) && exceptionCode == "440")
                        {
                            // Sprawdz czy .info juz istnieje - duplikat poprawnie wyslany wczesniej?
                            if (File.Exists(Path.Combine(infoFolder, baseName + ".info")))
                            {
                                // With an existing .info the duplicate is reported as REJECTED
                                // 440, and no attempt is made to recover a number.
                                _logger.Log($"Batch: DUPLIKAT - {baseName} -> faktura juz wyslana (istnieje .info)");
                                resultStatus = "REJECTED";
                                resultCode = "440";
                                resultMsg = "Duplikat - faktura juz byla wyslana";
                            }
                            else
                            {
                                // Recovery 440: najpierw z exceptionDetails, potem z status.extensions
                                string recoveredKSeF = ExtractKSeFNumberFromDetails(exceptionDetails);
                                // The number is cut from exceptionDetails first, then taken from
                                // status.extensions. Anything of 10 characters or fewer is treated
                                // as not found, and the invoice is rejected as a duplicate without
                                // a number.
                                if (string.IsNullOrEmpty(recoveredKSeF) && !string.IsNullOrEmpty(originalKsefFromExt))
                                {
                                    recoveredKSeF = originalKsefFromExt;
                                    _logger.Log($"Batch 440: fallback originalKsefNumber -> {recoveredKSeF}");
                                }
                                if (!string.IsNullOrEmpty(recoveredKSeF) && recoveredKSeF.Length > 10)
                                {
                                    _logger.Log($"Batch: RECOVERY - {baseName} -> odzyskano KSeF: {recoveredKSeF}");
                                    // A recovered duplicate becomes a normal OK. Any leftover
                                    // .error for it is removed so that step 0c on the next run
                                    // does not act on the old code.
                                    string staleErrorPath = Path.Combine(errorFolder, baseName + ".error");
                                    try { if (File.Exists(staleErrorPath)) File.Delete(staleErrorPath); } catch { }
                                    ksefNumber = recoveredKSeF;
                                    resultStatus = "OK";
                                    resultCode = "200";
                                    resultMsg = "Faktura odzyskana (duplikat)";
                                }
                                else
                                {
                                    _logger.Log($"Batch: DUPLIKAT-BLAD - {baseName} -> brak numeru KSeF w odpowiedzi");
                                    if (!string.IsNullOrEmpty(exceptionDetails)) _logger.Log($"       {exceptionDetails}");
                                    resultStatus = "REJECTED";
                                    resultCode = "440";
                                    resultMsg = "Duplikat - brak numeru KSeF";
                                }
                            }
                        }
                        else if (!string.IsNullOrEmpty(exceptionCode))
                        {
                            // Any other exception code rejects the invoice with that code and
                            // description. The XML stays in outFolder, so on the next run step 0c
                            // deletes it for 430 or 450 and resends it for other codes.
                            _logger.Log($"Batch: BŁĄD - {baseName} -> code: {exceptionDescription}");
                            if (!string.IsNullOrEmpty(exceptionDetails)) _logger.Log($"       {exceptionDetails}");
                            resultStatus = "REJECTED";
                            resultCode = exceptionCode;
                            resultMsg = exceptionDescription;
                        }
                        else if (invoicingStatus == "200" && string.IsNullOrEmpty(ksefNumber))
                        {
                            // processingCode=200 bez numeru KSeF - numer moze przyjsc z opoznieniem
                            _logger.Log($"Batch: PRZETWARZANIE - {baseName} (status=200, czeka na numer KSeF)");
                            resultStatus = "PROCESSING";
                            resultCode = "200";
                            resultMsg = "Faktura przyjeta, oczekuje na numer KSeF";
                            // processingCount is raised only in these three in-progress branches.
                            // An invoice absent from an empty result list stays PROCESSING without
                            // being counted.
                            processingCount++;
                        }
                        else if (!string.IsNullOrEmpty(referenceNumber))
                        {
                            _logger.Log($"Batch: PRZETWARZANIE - {baseName} (ref={referenceNumber}, czeka na numer KSeF)");
                            processingCount++;
                        }
                        else
                        {
                            _logger.Log($"Batch: BRAK WYNIKU - {baseName} (status nieznany)");
                            processingCount++;
                        }
                    }
                    else
                    {
                        // Brak w wynikach sesji, mimo ze inne faktury wrocily - faktura odrzucona
                        if (invoicesArray != null && invoicesArray.Count > 0)
                        {
                            // Absence from a non-empty result list is read as a schema rejection
                            // with code UNKNOWN. UNKNOWN is not 440, 430 or 450, so the next run
                            // removes this .error and sends the XML again.
                            _logger.Log($"Batch: ODRZUCONA - {baseName} (brak w wynikach sesji mimo {invoicesArray.Count} zwroconych faktur)");
                            resultStatus = "REJECTED";
                            resultCode = "UNKNOWN";
                            resultMsg = "Faktura odrzucona przez KSeF / niezgodna ze schematem (brak w wynikach sesji mimo zwroconych faktur). Sprawdz dlugosc i tresc pol XML, np. nazwa pozycji P_7 (max 256 znakow, bez znakow nowej linii).";
                        }
                        else
                        {
                            // Timeout/429 - API nie zdazylo odpowiedziec, faktura moze byc w toku
                            // Zostaw jako PROCESSING (NIE REJECTED) - recovery przechwyci
                            _logger.Log($"Batch: BRAK WYNIKOW SESJI - {baseName} (timeout/429, zostaje PROCESSING)");
                        }
                    }

                    // REJECTED: zapisz .error (duplikat 440 - XML do archive)
                    // OK/PROCESSING: zapisz .info + przenies XML do archive
                    if (resultStatus == "REJECTED")
                    {
                        // Only 440 rejections move the XML to archive. Every other rejected XML
                        // stays in outFolder next to its .error.
                        _fileService.WriteErrorFile(errorFolder, baseName, resultCode, resultMsg, exceptionDetails, invoiceNumber, referenceNumber, sessionRef);
                        if (resultCode == "440")
                        {
                            _fileService.MoveXmlToArchive(outFolder, archiveFolder, fileNames[i]);
                        }
                        errorCount++;
                    }
                    else
                    {
                        // OK and PROCESSING both get a .info, are moved to archive at the end of
                        // this branch and count as successes.
                        _fileService.WriteInfoFile(infoFolder, baseName, resultStatus, resultCode, resultMsg, invoiceNumber, referenceNumber, ksefNumber, sessionRef, acquisitionDate, invoicingDate);

                        // The archived .lock, which holds the KSeF number, is what step 0d checks
                        // before sending the same base name again.
                        if (resultStatus == "OK" && !string.IsNullOrEmpty(ksefNumber))
                        {
                            // Lock file z numerem KSeF - blokuje ponowne wysylanie
                            _fileService.WriteLockFile(archiveFolder, baseName, ksefNumber);

                            // Generuj QR jesli sa dane
                            if (ksefNumber.Length > 10)
                            {
                                // The XML is normally still in outFolder here, because the move to
                                // archive happens at the end of this branch; archive is only a
                                // fallback.
                                string xmlForQr = Path.Combine(outFolder, fileNames[i]);
                                if (!File.Exists(xmlForQr))
                                    xmlForQr = Path.Combine(archiveFolder, fileNames[i]);

                                if (File.Exists(xmlForQr))
                                {
                                    // The QR environment is taken from BaseUrl: "demo" is checked
                                    // first, then "test", and anything else means PROD.
                                    string env = AppState.Instance.Config.BaseUrl.Contains("demo") ? "DEMO" : (AppState.Instance.Config.BaseUrl.Contains("test") ? "TEST" : "PROD");
                                    string qrUrl;
                                    _qrService.GenerateQRCode(xmlForQr, ksefNumber, env, out qrUrl);
                                    if (!string.IsNullOrEmpty(qrUrl))
                                    {
                                        string infoPath = Path.Combine(infoFolder, baseName + ".info");
                                        if (File.Exists(infoPath))
                                        {
                                            // The QR link is appended to the .info written just
                                            // above, as a QR_URL line in Windows-1250, and only
                                            // when that file exists.
                                            File.AppendAllText(infoPath, "QR_URL=" + qrUrl + "\r\n", Win1250);
                                        }
                                    }
                                }
                            }

                            // UPO auto-download
                            if (upoAutoEnabled && ksefNumber.Length > 10)
                            {
                                try
                                {
                                    string upoContent = "";

                                    // UPO sources are tried in order until one returns content.
                                    // First comes the download URL from the per-invoice status,
                                    // which needs sessionRef, referenceNumber and a 200 status.
                                    // Then comes the session UPO for this KSeF number, and last a
                                    // lookup by KSeF number alone.
                                    if (!string.IsNullOrEmpty(sessionRef) && !string.IsNullOrEmpty(referenceNumber))
                                    {
                                        var statusResult = _sessionService.GetSessionInvoiceStatus(sessionRef, referenceNumber);
                                        if (statusResult.Success && statusResult.StatusCode == 200 && !string.IsNullOrEmpty(statusResult.UpoDownloadUrl))
                                        {
                                            upoContent = _invoiceService.DownloadUpoByUrl(statusResult.UpoDownloadUrl);
                                        }
                                    }

                                    if (string.IsNullOrEmpty(upoContent))
                                    {
                                        upoContent = _sessionService.DownloadUpoContent(sessionRef, ksefNumber);
                                    }

                                    // FALLBACK: Jesli sesyjne UPO puste - probuj pobrac UPO po numerze KSeF
                                    if (string.IsNullOrEmpty(upoContent))
                                    {
                                        upoContent = _sessionService.GetUPOFallback(ksefNumber);
                                    }

                                    if (!string.IsNullOrEmpty(upoContent))
                                    {
                                        // The UPO file name is derived from the KSeF number, so a
                                        // second download for the same number overwrites the
                                        // first.
                                        string upoFileName = "UPO_" + FileService.SanitizeFilename(ksefNumber) + ".xml";
                                        string upoFilePath = Path.Combine(upoFolder, upoFileName);
                                        File.WriteAllText(upoFilePath, upoContent, System.Text.Encoding.UTF8);
                                        upoDownloaded++;
                                        _logger.Log($"UPO pobrane: {upoFileName}");
                                    }
                                    else
                                    {
                                        upoErrors++;
                                        _logger.Log($"UPO niedostepne dla: {ksefNumber}");
                                    }
                                }
                                catch (Exception upoEx)
                                {
                                    // UPO failures are only counted and logged. They never change
                                    // the invoice's status, files or success count.
                                    upoErrors++;
                                    _logger.Log($"UPO blad pobierania dla {ksefNumber}: {upoEx.Message}");
                                }
                            }
                        }

                        // PROCESSING: zapisz wpis w processing_index.txt dla pozniejszej aktualizacji
                        if (resultStatus == "PROCESSING")
                        {
                            // UpdateProcessingInvoices reads these entries split on '|' by
                            // position: base name, session, reference number, invoice number.
                            _fileService.AppendProcessingIndex(infoFolder, baseName, sessionRef, referenceNumber, invoiceNumber);
                        }
                        // Moving to archive happens for OK and PROCESSING alike. PROCESSING
                        // invoices rely on the index entry above to be completed later.
                        _fileService.MoveXmlToArchive(outFolder, archiveFolder, fileNames[i]);
                        successCount++;
                    }
                }

                if (processingCount > 0)
                {
                    _logger.Log($"Batch: {processingCount} faktur w trakcie przetwarzania - czekam 5s...");
                }

                if (upoAutoEnabled)
                {
                    _logger.Log($"Batch UPO: pobrano {upoDownloaded}, bledy {upoErrors}");
                }
            }
            catch (Exception ex)
            {
                // An exception ends the loop. Files not yet handled get neither a .info nor a
                // .error and stay in outFolder; the failure is counted as an error, so the batch
                // does not report OK.
                _logger.Log($"Batch: BŁĄD ProcessBatchResults: {ex.Message}");
                errorCount++;
            }
        }

        // ==========================================
        // RECOVERY: AKTUALIZACJA FAKTUR Z processing_index.txt (CRASH RECOVERY)
        // Wywolywane na starcie BatchUploadFromFolder.
        // Dla kazdej sesji z indeksu pobiera wyniki i ustawia STATUS=OK + numer KSeF + QR.
        // ==========================================
        private void RecoverStuckProcessing(string infoFolder, string outFolder, string archiveFolder)
        {
            // Runs at the start of each upload. It collects the distinct session references from
            // processing_index.txt and asks each session for its invoice list.
            // UpdateProcessingInvoices then promotes entries that now have a KSeF number to OK,
            // and at the end the index is pruned of entries whose .info reads OK.
            try
            {
                string indexPath = Path.Combine(infoFolder, "processing_index.txt");
                if (!File.Exists(indexPath)) return;

                // Without a valid token nothing is queried and the index is left as is; it is
                // picked up again on the next upload.
                if (!_authService.IsTokenValid()) return; // token nieaktualny - odloz do kolejnego cyklu

                string[] lines = File.ReadAllLines(indexPath, Win1250);
                if (lines.Length == 0) return;

                // Zbierz unikalne sessionRef z index
                var sessionRefs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (string line in lines)
                {
                    // Lines are split on '|' and the second field is the session reference.
                    // References that differ only in letter case are queried once.
                    string[] parts = line.Split('|');
                    if (parts.Length >= 2)
                    {
                        string sessionRef = parts[1].Trim();
                        if (!string.IsNullOrEmpty(sessionRef))
                            sessionRefs.Add(sessionRef);
                    }
                }

                if (sessionRefs.Count == 0) return;

                _logger.Log($"Recovery: sprawdzam {sessionRefs.Count} sesji z utknietymi fakturami");

                foreach (string sessionRef in sessionRefs)
                {
                    // An empty response skips that session, and its entries stay in the index.
                    string response = _sessionService.GetSessionInvoices(sessionRef);
                    if (!string.IsNullOrEmpty(response))
                        UpdateProcessingInvoices(response, infoFolder, outFolder, archiveFolder, sessionRef);
                }

                // Pruning runs once, after all sessions. Only lines whose .info has already become
                // OK are removed.
                PruneProcessingIndex(infoFolder);
            }
            catch (Exception ex)
            {
                _logger.Log($"Recovery: Blad - {ex.Message}");
            }
        }

        private void RecoverArchive440Errors(string infoFolder, string errorFolder, string archiveFolder)
        {
            // Looks for archived XMLs that have no .info in infoFolder but do have a .error with
            // code 440, and tries to learn the KSeF number the duplicate already has. A number
            // that is found turns the invoice into an OK .info and removes its error files.
            try
            {
                // Przeszukaj archive za XML bez .info, ktorych .error (w error lub archive) ma kod 440
                if (!Directory.Exists(archiveFolder)) return;
                // A valid token is needed because the second pass queries the session API.
                if (!_authService.IsTokenValid()) return;

                string[] archiveXmls = Directory.GetFiles(archiveFolder, "*.xml");
                int recovered = 0;

                // 1. Szybki filtr: czy w ogole sa bledy 440?
                bool has440 = false;
                // The first pass touches only local files and stops at the first 440. Runs without
                // such errors therefore make no network calls.
                foreach (string xmlFile in archiveXmls)
                {
                    string baseName = Path.GetFileNameWithoutExtension(xmlFile);
                    string infoPath = Path.Combine(infoFolder, baseName + ".info");
                    // Any .info in infoFolder, complete or not, excludes the XML from both passes.
                    if (_fileService.IsInfoFileComplete(infoPath) ||
                        File.Exists(infoPath)) continue;

                    string errorPath = Path.Combine(errorFolder, baseName + ".error");
                    string archErrorPath = Path.Combine(archiveFolder, baseName + ".error");
                    // As in the upload scan, the .error in errorFolder takes precedence over the
                    // archived one.
                    string anyErr = File.Exists(errorPath) ? errorPath :
                                   File.Exists(archErrorPath) ? archErrorPath : null;

                    if (anyErr != null)
                    {
                        string eCode, eSessionRef, eInvoiceRef, eDate;
                        ParseErrorFile440(anyErr, out eCode, out eSessionRef, out eInvoiceRef, out eDate);
                        if (eCode == "440") { has440 = true; break; }
                    }
                }

                if (!has440) return; // brak bledow 440 - szybkie wyjscie

                // 2. Pelny recovery: szukaj numeru KSeF w KSeF
                foreach (string xmlFile in archiveXmls)
                {
                    string baseName = Path.GetFileNameWithoutExtension(xmlFile);
                    string infoPath = Path.Combine(infoFolder, baseName + ".info");
                    if (_fileService.IsInfoFileComplete(infoPath) ||
                        File.Exists(infoPath)) continue;

                    string errorPath = Path.Combine(errorFolder, baseName + ".error");
                    string archErrorPath = Path.Combine(archiveFolder, baseName + ".error");
                    string anyErr = File.Exists(errorPath) ? errorPath :
                                   File.Exists(archErrorPath) ? archErrorPath : null;
                    if (anyErr == null) continue;

                    string errCode, sessionRef, invoiceRef, errorDate;
                    ParseErrorFile440(anyErr, out errCode, out sessionRef, out invoiceRef, out errorDate);
                    if (errCode != "440") continue;

                    // Znajdz numer faktury z XML (P_2A lub P_2), w ostatecznosci INVOICE_REF z .error
                    string invoiceNumber = ExtractInvoiceNumberFromXml(xmlFile);
                    // P_2A is preferred over P_2 in the XML. The INVOICE_REF from the .error is
                    // the last resort, and a file without any invoice number is skipped.
                    if (string.IsNullOrEmpty(invoiceNumber)) invoiceNumber = invoiceRef;
                    if (string.IsNullOrEmpty(invoiceNumber)) continue;

                    string ksefNum = "";
                    string acquisitionDate = "";
                    string invoicingDate = "";

                    // Status faktury w sesji po numerze referencyjnym
                    if (!string.IsNullOrEmpty(sessionRef) && !string.IsNullOrEmpty(invoiceRef))
                    {
                        // Three lookups follow, each only while no number has been found: the
                        // session invoice by INVOICE_REF, then the session's invoice list matched
                        // by invoice number, then the session's failed list. All three need
                        // SESSION_REF, and this first one also needs INVOICE_REF.
                        string sessionInvoiceResponse = _sessionService.GetSessionInvoiceByRef(sessionRef, invoiceRef);
                        if (!string.IsNullOrEmpty(sessionInvoiceResponse))
                        {
                            var jDict = JsonHelper.Parse(sessionInvoiceResponse);
                            if (jDict != null)
                            {
                                ksefNum = JsonHelper.GetString(jDict, "ksefNumber");
                                if (string.IsNullOrEmpty(ksefNum))
                                {
                                    var jStatus = JsonHelper.GetDict(jDict, "status");
                                    if (jStatus != null)
                                    {
                                        var jExt = JsonHelper.GetDict(jStatus, "extensions");
                                        if (jExt != null) ksefNum = JsonHelper.GetString(jExt, "originalKsefNumber");
                                    }
                                }
                                acquisitionDate = JsonHelper.GetString(jDict, "acquisitionDate");
                                invoicingDate = JsonHelper.GetString(jDict, "invoicingDate");
                            }
                        }
                    }

                    // Fallback: lista faktur sesji
                    if (string.IsNullOrEmpty(ksefNum) && !string.IsNullOrEmpty(sessionRef))
                    {
                        string sessionInvoices = _sessionService.GetSessionInvoices(sessionRef);
                        TryFindInvoice440(sessionInvoices, invoiceNumber, ref ksefNum, ref acquisitionDate, ref invoicingDate);
                    }

                    // Fallback: lista odrzuconych faktur sesji
                    if (string.IsNullOrEmpty(ksefNum) && !string.IsNullOrEmpty(sessionRef))
                    {
                        string failedInvoices = _sessionService.GetFailedInvoices(sessionRef);
                        TryFindInvoice440(failedInvoices, invoiceNumber, ref ksefNum, ref acquisitionDate, ref invoicingDate);
                    }

                    // As in the batch 440 handling, numbers of 10 characters or fewer are treated
                    // as not found. The new .info excludes the XML from both passes on later runs.
                    if (ksefNum.Length > 10)
                    {
                        try { if (File.Exists(errorPath)) File.Delete(errorPath); } catch { }
                        try { if (File.Exists(archErrorPath)) File.Delete(archErrorPath); } catch { }
                        _fileService.WriteInfoFile(infoFolder, baseName, "OK", "200", "Faktura odzyskana (440 recovery)", invoiceNumber, invoiceRef, ksefNum, sessionRef, acquisitionDate, invoicingDate);
                        _logger.Log($"Recovery 440: {Path.GetFileName(xmlFile)} -> KSeF: {ksefNum}");
                        recovered++;
                    }
                }

                if (recovered > 0)
                    _logger.Log($"Recovery 440: odzyskano {recovered} faktur");
            }
            catch (Exception ex)
            {
                _logger.Log($"Recovery 440: Blad - {ex.Message}");
            }
        }

        // Helper: parsuj plik .error - czyta STATUS_CODE/ERROR_CODE, SESSION_REF, INVOICE_REF, ERROR_DATE
        private void ParseErrorFile440(string path, out string errCode, out string sessionRef, out string invoiceRef, out string errorDate)
        {
            // Every output starts empty, so a missing or unreadable file yields empty values
            // instead of an exception. Keys are matched case-sensitively at the start of a line,
            // and when both STATUS_CODE and ERROR_CODE appear, the one on the later line wins.
            errCode = ""; sessionRef = ""; invoiceRef = ""; errorDate = "";
            try
            {
                foreach (string line in File.ReadAllLines(path, Win1250))
                {
                    // The Substring offsets equal the key lengths including '=': 12 for
                    // STATUS_CODE=, SESSION_REF= and INVOICE_REF=, and 11 for ERROR_CODE= and
                    // ERROR_DATE=.
                    if (line.StartsWith("STATUS_CODE=", StringComparison.Ordinal)) errCode = line.Substring(12);
                    else if (line.StartsWith("ERROR_CODE=", StringComparison.Ordinal)) errCode = line.Substring(11);
                    else if (line.StartsWith("SESSION_REF=", StringComparison.Ordinal)) sessionRef = line.Substring(12);
                    else if (line.StartsWith("INVOICE_REF=", StringComparison.Ordinal)) invoiceRef = line.Substring(12);
                    else if (line.StartsWith("ERROR_DATE=", StringComparison.Ordinal)) errorDate = line.Substring(11);
                }
            }
            catch { }
        }

        // Helper: wyciagnij numer faktury z XML (P_2A lub P_2)
        private string ExtractInvoiceNumberFromXml(string xmlPath)
        {
            // Elements are found by local name anywhere in the document, so namespaces and
            // prefixes do not matter. The first P_2A wins, then the first P_2, and any load or
            // parse error returns an empty string.
            try
            {
                var doc = new System.Xml.XmlDocument();
                // Read through a stream: Mono takes a path string as a URI and loses folders named with '\'.
                using (var xmlStream = File.OpenRead(xmlPath)) doc.Load(xmlStream);
                var n = doc.SelectSingleNode("//*[local-name()='P_2A']");
                if (n != null) return n.InnerText.Trim();
                n = doc.SelectSingleNode("//*[local-name()='P_2']");
                if (n != null) return n.InnerText.Trim();
            }
            catch { }
            return "";
        }

        // Helper: szukaj faktury w JSON (invoices/invoiceList/failedInvoices) po numerze
        private void TryFindInvoice440(string responseJson, string invoiceNumber, ref string ksefNum, ref string acquisitionDate, ref string invoicingDate)
        {
            // A top-level array is used directly. An object response is searched under invoices,
            // invoiceList and failedInvoices, taking the first array that is not null. Matching is
            // by exact invoiceNumber, and the first match ends the search even if it carries no
            // KSeF number.
            if (string.IsNullOrEmpty(responseJson) || string.IsNullOrEmpty(invoiceNumber)) return;
            try
            {
                var arr = JsonHelper.ParseArray(responseJson);
                if (arr == null)
                {
                    var dict = JsonHelper.Parse(responseJson);
                    arr = dict != null ? (JsonHelper.GetArray(dict, "invoices") ?? JsonHelper.GetArray(dict, "invoiceList"))
                                       ?? JsonHelper.GetArray(dict, "failedInvoices") : null;
                }
                if (arr == null || arr.Count == 0) return;

                foreach (var item in arr)
                {
                    var obj = item as Dictionary<string, object>;
                    if (obj == null) continue;
                    string itemInvoiceNumber = JsonHelper.GetString(obj, "invoiceNumber");
                    if (itemInvoiceNumber != invoiceNumber) continue;
                    // The ref outputs are overwritten only on a match, so a failed search leaves
                    // the caller's earlier values in place for the next fallback.
                    ksefNum = JsonHelper.GetString(obj, "ksefNumber");
                    if (string.IsNullOrEmpty(ksefNum))
                    {
                        var st = JsonHelper.GetDict(obj, "status");
                        if (st != null)
                        {
                            var ext = JsonHelper.GetDict(st, "extensions");
                            if (ext != null) ksefNum = JsonHelper.GetString(ext, "originalKsefNumber");
                        }
                    }
                    acquisitionDate = JsonHelper.GetString(obj, "acquisitionDate");
                    invoicingDate = JsonHelper.GetString(obj, "invoicingDate");
                    return;
                }
            }
            catch { }
        }

        // Helper: oblicz zakres dat z ERROR_DATE (30 dni wstecz - 7 dni wprzod)
        private void CalcDateRange440(string errorDate, out string dateFrom, out string dateTo)
        {
            // Builds a window from 30 days before to 7 days after the first ten characters of
            // errorDate, read as yyyy-MM-dd. The second AddDays(30 + 7) starts from the already
            // shifted date. Example: an error dated day D gives D-30 to D+7. A shorter or
            // unparsable value falls back to the last 365 days up to today.
            DateTime baseDate;
            try
            {
                if (errorDate != null && errorDate.Length >= 10)
                {
                    baseDate = DateTime.ParseExact(errorDate.Substring(0, 10), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                    baseDate = baseDate.AddDays(-30);
                    dateFrom = baseDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                    baseDate = baseDate.AddDays(30 + 7);
                    dateTo = baseDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                    return;
                }
            }
            catch { }
            // Fallback: 365 dni (ostatnie 12 miesiecy)
            baseDate = DateTime.Now.AddDays(-365);
            dateFrom = baseDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            baseDate = DateTime.Now;
            dateTo = baseDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        }
        private void PruneProcessingIndex(string infoFolder)
        {
            // Rewrites processing_index.txt without the lines whose .info first line contains
            // STATUS=OK (case-insensitive). Entries with a missing .info, ERROR/500 or PROCESSING
            // stay for the next recovery.
            try
            {
                string indexPath = Path.Combine(infoFolder, "processing_index.txt");
                if (!File.Exists(indexPath)) return;

                // Usuwaj z indeksu tylko wpisy, ktorych .info ma STATUS=OK
                string[] lines = File.ReadAllLines(indexPath, Win1250);
                var kept = new System.Collections.Generic.List<string>();
                int removed = 0;

                foreach (string line in lines)
                {
                    string[] parts = line.Split('|');
                    // Lines with an empty first field, including blank lines, are kept unchanged.
                    if (parts.Length < 1 || string.IsNullOrEmpty(parts[0]))
                    {
                        kept.Add(line);
                        continue;
                    }

                    string baseName = parts[0].Trim();
                    string infoFile = Path.Combine(infoFolder, baseName + ".info");

                    // Usun wpis tylko jesli .info istnieje I STATUS=OK.
                    // Jesli STATUS=ERROR/500 lub PROCESSING - zachowaj!
                    bool shouldPrune = false;
                    if (File.Exists(infoFile))
                    {
                        string firstLine = "";
                        try
                        {
                            using (var reader = new System.IO.StreamReader(infoFile, Win1250))
                            {
                                // Only the first line of the .info is read, so the STATUS value
                                // must appear there for an entry to be pruned.
                                firstLine = reader.ReadLine() ?? "";
                            }
                        }
                        catch { }

                        // Usun wpis tylko gdy STATUS=OK (faktura pomyslnie zakonczona)
                        if (firstLine.IndexOf("STATUS=OK", StringComparison.OrdinalIgnoreCase) >= 0)
                            shouldPrune = true;
                    }

                    if (shouldPrune)
                        removed++;
                    else
                        kept.Add(line);
                }

                // The file is rewritten only when something was removed, so an index with nothing
                // to prune is left untouched.
                if (removed > 0)
                {
                    System.IO.File.WriteAllLines(indexPath, kept, Win1250);
                    _logger.Log($"Recovery: usunieto {removed} wpisow z processing_index.txt");
                }
            }
            catch (Exception ex)
            {
                _logger.Log($"Recovery: PruneProcessingIndex blad - {ex.Message}");
            }
        }

        // ==========================================
        // UPDATE PROCESSING INVOICES (aktualizuj faktury z processing_index.txt, ktore maja juz numer KSeF)
        // ==========================================
        private void UpdateProcessingInvoices(string invoicesJson, string infoFolder, string outFolder, string archiveFolder, string sessionRef)
        {
            // Promotes index entries to OK when the given session result list now holds a KSeF
            // number for them: the .info is rewritten as STATUS=OK with the number, and a QR link
            // is appended. Index lines are not changed here; PruneProcessingIndex removes them
            // later.
            try
            {
                string indexPath = Path.Combine(infoFolder, "processing_index.txt");
                if (!File.Exists(indexPath)) return;

                var invoicesArray = JsonHelper.ParseArray(invoicesJson);
                if (invoicesArray == null || invoicesArray.Count == 0)
                {
                    var dict = JsonHelper.Parse(invoicesJson);
                    if (dict != null)
                    {
                        invoicesArray = JsonHelper.GetArray(dict, "invoiceList");
                        if (invoicesArray == null || invoicesArray.Count == 0)
                            invoicesArray = JsonHelper.GetArray(dict, "invoices");
                    }
                }

                if (invoicesArray == null || invoicesArray.Count == 0) return;

                string[] lines = File.ReadAllLines(indexPath, Win1250);
                foreach (string line in lines)
                {
                    string[] parts = line.Split('|');
                    // Lines with fewer than two fields are ignored. With fewer than four fields
                    // the invoice number is empty, and matching relies on the base name alone.
                    if (parts.Length < 2) continue;

                    string baseName = parts[0].Trim();
                    // parts[1] = sessionRef, parts[2] = referenceNumber, parts[3] = invoiceNumber
                    string invoiceNumber = parts.Length >= 4 ? parts[3].Trim() : "";

                    string infoPath = Path.Combine(infoFolder, baseName + ".info");
                    // An entry whose .info no longer exists is skipped.
                    if (!File.Exists(infoPath)) continue;

                    var invoiceItem = FindInvoiceInResults(invoicesArray, invoiceNumber, baseName);
                    if (invoiceItem == null) continue; // nie ma w JSON - zostaw PROCESSING

                    string ksefNumber = JsonHelper.GetString(invoiceItem, "ksefNumber");
                    string refNumber = JsonHelper.GetString(invoiceItem, "referenceNumber");
                    string acqDate = JsonHelper.GetString(invoiceItem, "acquisitionDate");
                    string invDate = JsonHelper.GetString(invoiceItem, "invoicingDate");

                    // An entry matched without a number keeps its current .info, whatever its
                    // status. Otherwise the .info is rewritten with the sessionRef passed in and
                    // the invoice number from the index line.
                    if (string.IsNullOrEmpty(ksefNumber)) continue; // nadal bez numeru

                    // Numer KSeF przydzielony - zapisz .info jako OK
                    _fileService.WriteInfoFile(infoFolder, baseName, "OK", "200", "Sukces", invoiceNumber, refNumber, ksefNumber, sessionRef, acqDate, invDate);
                    _logger.Log($"Batch: PROCESSING -> OK - {baseName} -> KSeF: {ksefNumber}");

                    // QR
                    if (ksefNumber.Length > 10)
                    {
                        // The XML is looked up in outFolder first, then in archive. Without
                        // either, no QR link is added.
                        string xmlPath = Path.Combine(outFolder, baseName + ".xml");
                        if (!File.Exists(xmlPath))
                            xmlPath = Path.Combine(archiveFolder, baseName + ".xml");
                        if (File.Exists(xmlPath))
                        {
                            string environment = AppState.Instance.Config.BaseUrl.Contains("demo") ? "DEMO" : (AppState.Instance.Config.BaseUrl.Contains("test") ? "TEST" : "PROD");
                            string qrUrl;
                            _qrService.GenerateQRCode(xmlPath, ksefNumber, environment, out qrUrl);
                            if (!string.IsNullOrEmpty(qrUrl) && File.Exists(infoPath))
                            {
                                File.AppendAllText(infoPath, "QR_URL=" + qrUrl + "\r\n", Win1250);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Log($"Batch: Blad UpdateProcessingInvoices: {ex.Message}");
            }
        }

        // Helper: znajdz fakture w tablicy po referenceNumber lub invoiceNumber
        private static Dictionary<string, object> FindInvoiceInResults(System.Collections.ArrayList arr, string invoiceNumber, string baseName)
        {
            // An entry matches when its non-empty referenceNumber or invoiceNumber equals either
            // the invoice number from the XML or the file's base name. Items that are not JSON
            // objects are skipped. The first matching entry is returned, so two files sharing an
            // invoice number resolve to the same entry.
            if (arr == null || arr.Count == 0) return null;
            foreach (var item in arr)
            {
                if (!(item is Dictionary<string, object> obj)) continue;
                string refNum = JsonHelper.GetString(obj, "referenceNumber");
                string invNum = JsonHelper.GetString(obj, "invoiceNumber");
                if ((!string.IsNullOrEmpty(refNum) && refNum == invoiceNumber) ||
                    (!string.IsNullOrEmpty(invNum) && invNum == invoiceNumber) ||
                    (!string.IsNullOrEmpty(refNum) && refNum == baseName) ||
                    (!string.IsNullOrEmpty(invNum) && invNum == baseName))
                {
                    return obj;
                }
            }
            return null;
        }

        // Helper: wyciagnij numer KSeF z tekstu "...KSeF: 1234567890-20260222-..."
        private static string ExtractKSeFNumberFromDetails(string details)
        {
            // Takes the text after the first "KSeF: " up to the next space. Example: "... KSeF:
            // AAA-BBB-CCC istnieje" gives "AAA-BBB-CCC". Without a following space, the rest of
            // the string is returned, trimmed.
            if (string.IsNullOrEmpty(details)) return "";
            int idx = details.IndexOf("KSeF: ");
            if (idx < 0) return "";
            string rest = details.Substring(idx + 6);
            int spaceIdx = rest.IndexOf(' ');
            if (spaceIdx > 0) rest = rest.Substring(0, spaceIdx);
            return rest.Trim();
        }

        // Helper: pobierz paczke eksportu faktur sprzedazowych z KSeF (Subject1).
        // Osobny eksport z wlasnym kursorem HWM (LastHwmDate_Subject1), gdy useHwm=true.
        private bool DownloadSalesExport(string dateFrom, string dateTo, string salesFolder, bool useHwm, string hwmSection, out int downloaded, out int skipped, out int errors)
        {
            // Returns true for a clean run or a legitimately empty export, and false when
            // initiation, the export status or any part fails. The out counters report per-invoice
            // results; failed file writes raise errors without making the result false.
            downloaded = 0; skipped = 0; errors = 0;
            try
            {
                if (useHwm)
                {
                    // With useHwm the saved Subject1 cursor replaces dateFrom. The 3-month trim
                    // below runs afterwards, so an old cursor is clamped too.
                    string salesHwm = IniFileHelper.ReadValue(hwmSection, "LastHwmDate_Subject1", "", AppConstants.ConfigFile);
                    if (!string.IsNullOrEmpty(salesHwm))
                    {
                        dateFrom = salesHwm;
                        _logger.Log("Sync: Sprzedazowe - kontynuacja przyrostowa od HWM: " + salesHwm);
                    }
                    else
                    {
                        _logger.Log("Sync: Sprzedazowe - pierwsze pobranie, okno domyslne");
                    }
                }

                DateTime parsedFrom, parsedTo;
                if (DateTime.TryParse(dateFrom, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out parsedFrom) &&
                    DateTime.TryParse(dateTo, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out parsedTo))
                {
                    // The limit is three calendar months before the end date. Example: a
                    // five-month request is cut to start exactly three months before To, and the
                    // wanted start is recorded for LastRangeTrimmedInfo.
                    DateTime limitDate = parsedTo.AddMonths(-3);
                    if (parsedFrom < limitDate)
                    {
                        _logger.Log("Sync: Sprzedazowe - ograniczono zakres do max 3 miesiecy");
                        ZapiszPrzyciecieZakresu(parsedFrom, limitDate, parsedTo);
                        dateFrom = limitDate.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
                    }
                }

                _logger.Log("Sync: Sprzedazowe - Od: " + dateFrom + " Do: " + dateTo);
                UpdateProgress("FAKTURY:92|Inicjowanie eksportu faktur sprzedażowych z KSeF 2.0...");

                var exportInit = _invoiceService.InitiateInvoiceExport(dateFrom, dateTo, "Subject1");
                // The export time is recorded right after the initiation attempt, whether or not
                // it succeeded. It feeds the shared 15-minute cooldown checked by SyncInvoices and
                // IsExportCooldownActive.
                AppState.Instance.LastExportTime = DateTime.Now;
                if (!exportInit.Success || string.IsNullOrEmpty(exportInit.ReferenceNumber))
                {
                    _logger.Log("Sync: Sprzedazowe - BLAD inicjacji eksportu - " + exportInit.ErrorMessage);
                    errors++;
                    return false;
                }
                _logger.Log("Sync: Sprzedazowe - eksport zainicjowany ref=" + exportInit.ReferenceNumber + " - czekam na ukonczenie...");

                // Only a final StatusCode of 200 counts as a finished export; anything else ends
                // the sales download with one error.
                var exportStatus = _invoiceService.WaitForExportCompletion(exportInit.ReferenceNumber, 60, 2000);
                if (exportStatus.StatusCode != 200)
                {
                    _logger.Log("Sync: Sprzedazowe - BLAD eksportu - status " + exportStatus.StatusCode + ": " + exportStatus.StatusDescription);
                    errors++;
                    return false;
                }
                if (exportStatus.Package == null || exportStatus.Package.Parts == null || exportStatus.Package.Parts.Count == 0)
                {
                    _logger.Log("Sync: Brak faktur sprzedazowych w eksporcie (pusta paczka)");
                    return true; // sukces - legalnie pusty zakres
                }

                _logger.Log("Sync: Sprzedazowe - eksport gotowy - " + exportStatus.Package.InvoiceCount + " faktur w " + exportStatus.Package.Parts.Count + " czesciach");
                Directory.CreateDirectory(salesFolder);

                // allPartsOk=false gdy ktorakolwiek czesc nie zostanie rozpakowana - HWM nie jest wtedy zapisywany
                bool allPartsOk = true;
                int partNumSales = 0;
                foreach (var part in exportStatus.Package.Parts)
                {
                    partNumSales++;
                    // Progress spreads the parts over 92–98 percent using integer division.
                    // Example: 3 parts → 94, 96, 98.
                    UpdateProgress("FAKTURY:" + (92 + partNumSales * 6 / exportStatus.Package.Parts.Count) + "|Pobieranie sprzedażowych - część " + partNumSales + " z " + exportStatus.Package.Parts.Count);

                    bool partOk;
                    // Each part is decrypted with the AES key and IV from the initiation response.
                    // A failed part stops the loop, leaves later parts undownloaded and keeps the
                    // cursor unchanged.
                    var invoices = _invoiceService.DownloadAndDecryptExportPackage(part, exportInit.AesKey, exportInit.InitializationVector, out partOk);
                    if (!partOk)
                    {
                        allPartsOk = false;
                        _logger.Log("Sync: Sprzedazowe - BLAD rozpakowania czesci " + partNumSales + "/" + exportStatus.Package.Parts.Count + " - HWM zostaje na poprzedniej wartosci (Mantis #9222)");
                        errors++;
                        break;
                    }
                    if (invoices == null || invoices.Count == 0)
                    {
                        continue;
                    }

                    foreach (var inv in invoices)
                    {
                        // Entries without a number or content are dropped silently and counted
                        // nowhere.
                        if (string.IsNullOrEmpty(inv.KsefNumber) || string.IsNullOrEmpty(inv.XmlContent)) continue;
                        string saveBase = FileService.SanitizeFilename(inv.KsefNumber);
                        string savePath = Path.Combine(salesFolder, saveBase + ".xml");
                        string archivePath = Path.Combine(salesFolder, "archive", saveBase + ".xml");
                        string skippedPath = Path.Combine(salesFolder, "skipped", saveBase + ".xml");
                        string errorPath = Path.Combine(salesFolder, "error", saveBase + ".xml");
                        // SKIP: juz pobrana, w archive, w skipped lub w error
                        if (File.Exists(savePath) || File.Exists(archivePath) ||
                            File.Exists(skippedPath) || File.Exists(errorPath))
                        {
                            // An invoice already present in the sales folder, or in its archive,
                            // skipped or error subfolder, counts as skipped and is not rewritten.
                            skipped++;
                            continue;
                        }
                        try
                        {
                            File.WriteAllText(savePath, inv.XmlContent, System.Text.Encoding.UTF8);
                            downloaded++;
                        }
                        catch (Exception writeEx)
                        {
                            _logger.Log("Sync: Sprzedazowe - BLAD zapisu " + savePath + " - " + writeEx.Message);
                            errors++;
                        }
                    }
                    System.Windows.Forms.Application.DoEvents();
                }

                // HWM cursor: przy obcietej paczce LastPermanentStorageDate, w przeciwnym razie PermanentStorageHwmDate
                if (useHwm && allPartsOk && exportStatus.Package.InvoiceCount > 0)
                {
                    // The cursor moves only when HWM is on, every part was unpacked and the
                    // package reports invoices. A truncated package stores
                    // LastPermanentStorageDate so the next run continues from there; otherwise
                    // PermanentStorageHwmDate is stored. Both are written in UTC as
                    // yyyy-MM-ddTHH:mm:ssZ.
                    string lastHwmSales = null;
                    if (exportStatus.Package.IsTruncated && exportStatus.Package.LastPermanentStorageDate.HasValue)
                        lastHwmSales = exportStatus.Package.LastPermanentStorageDate.Value.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);
                    else if (exportStatus.Package.PermanentStorageHwmDate.HasValue)
                        lastHwmSales = exportStatus.Package.PermanentStorageHwmDate.Value.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);
                    if (!string.IsNullOrEmpty(lastHwmSales))
                    {
                        try
                        {
                            // A failed cursor write is only logged. The next run then repeats from
                            // the old cursor, and the duplicate checks above skip files already
                            // saved.
                            IniFileHelper.WriteValue(hwmSection, "LastHwmDate_Subject1", lastHwmSales, AppConstants.ConfigFile);
                            _logger.Log("Sync: Sprzedazowe - zapisano HWM cursor: " + lastHwmSales + " (IsTruncated=" + exportStatus.Package.IsTruncated + ")");
                        }
                        catch (Exception hwmEx)
                        {
                            _logger.Log("Sync: Sprzedazowe - BLAD zapisu HWM: " + hwmEx.Message);
                        }
                    }
                }
                else if (useHwm && allPartsOk)
                {
                    _logger.Log("Sync: Sprzedazowe - HWM NIEZAPISANY - eksport pusty (faktur=0), kursor bez zmian (Mantis #9333)");
                }
                else if (useHwm)
                {
                    _logger.Log("Sync: Sprzedazowe - HWM NIEZAPISANY - rozpakowanie nieudane, retry z poprzednim HWM (Mantis #9222)");
                }
                return allPartsOk;
            }
            catch (Exception salesEx)
            {
                _logger.Log("Sync: Sprzedazowe - BLAD - " + salesEx.Message);
                _logger.LogErrorToFile("DownloadSalesExport", 0, salesEx.Message);
                errors++;
                return false;
            }
        }

        /// <summary>
        /// Sprawdza 15-minutowy odstep od ostatniego eksportu faktur.
        /// </summary>
        public bool IsExportCooldownActive(out int secondsLeft)
        {
            // The cooldown lasts 900 s after AppState.LastExportTime, measured in local time, and
            // an unset time means no cooldown. Example: 600 s elapsed → true with 300 s left; 900
            // s or more → false.
            secondsLeft = 0;
            if (AppState.Instance.LastExportTime == default(DateTime)) return false;

            int diff = 900 - (int)(DateTime.Now - AppState.Instance.LastExportTime).TotalSeconds;
            if (diff <= 0) return false;
            secondsLeft = diff;
            return true;
        }

        /// <summary>
        /// Osobne pobranie faktur sprzedazowych (Subject1) dla wskazanego zakresu dat, bez kursora HWM.
        /// </summary>
        /// <param name="dateFrom">Data poczatku zakresu</param>
        /// <param name="dateTo">Data konca zakresu</param>
        /// <param name="salesFolder">Folder docelowy dla faktur sprzedazowych</param>
        /// <returns>true jeśli powodzenie</returns>
        public bool SyncSalesRange(string dateFrom, string dateTo, string salesFolder)
        {
            // Downloads sales invoices for an explicit range without reading or moving the
            // Subject1 cursor. It shares the SyncInProgress flag with SyncInvoices but creates no
            // busy lock and does not check the cooldown. It may point Config at the download
            // environment and restores it before returning.
            string originalBaseUrl = "";
            string originalAccessToken = "";
            bool environmentSwitched = false;
            var config = AppState.Instance.Config;

            try
            {
                // Counters and trim info are reset before the in-progress check, so a refused call
                // also clears the previous results.
                LastSyncErrorsSales = 0;
                LastSyncDownloadedSales = 0;
                LastSyncSkippedSales = 0;
                LastRangeTrimmedFrom = null; LastRangeTrimmedWanted = null; LastRangeTrimmedTo = null;

                if (AppState.Instance.SyncInProgress)
                {
                    _logger.Log("SalesRange: Synchronizacja juz trwa");
                    return false;
                }

                AppState.Instance.SyncInProgress = true;

                if (!_authService.IsTokenValid())
                {
                    _logger.Log("SalesRange: Token wygasl - proba refresh...");
                    // An expired token is refreshed once. On failure the flag is cleared before
                    // returning false.
                    if (!_authService.RefreshToken().Success)
                    {
                        _logger.Log("SalesRange: Refresh nieudany - wymagane ponowne logowanie");
                        AppState.Instance.SyncInProgress = false;
                        return false;
                    }
                }

                // Srodowisko pobierania sprzedazowych (jak w SyncInvoices)
                originalBaseUrl = config.BaseUrl;
                originalAccessToken = config.AccessToken;
                // The switch happens only when a different download URL is configured, and PROD
                // additionally requires IsProdDownloadAllowed. The download token replaces the
                // access token only when one is set.
                if (!string.IsNullOrEmpty(config.DownloadEnvironment) && !string.IsNullOrEmpty(config.DownloadBaseUrl)
                    && !string.Equals(config.DownloadBaseUrl, config.BaseUrl, StringComparison.OrdinalIgnoreCase))
                {
                    bool useProd = config.DownloadEnvironment.Trim().ToUpperInvariant() == "PROD";
                    if (!useProd || _configService.IsProdDownloadAllowed())
                    {
                        config.BaseUrl = config.DownloadBaseUrl;
                        if (!string.IsNullOrEmpty(config.DownloadToken)) config.AccessToken = config.DownloadToken;
                        environmentSwitched = true;
                        _logger.Log("SalesRange: Pobieranie ze srodowiska " + config.DownloadEnvironment);
                    }
                }
                // If the token is not valid after the switch, the original URL and token are put
                // back and the download continues against the main environment.
                if (environmentSwitched && !_authService.IsTokenValid())
                {
                    config.BaseUrl = originalBaseUrl;
                    config.AccessToken = originalAccessToken;
                    environmentSwitched = false;
                    _logger.Log("SalesRange: Token srodowiska pobierania niewazny - kontynuuje z glownym");
                }

                int salesDownloaded, salesSkipped, salesErrors;
                // useHwm is false, so dateFrom is used as given (after the 3-month trim) and no
                // cursor is written; hwmSection is not read in that mode.
                bool ok = DownloadSalesExport(dateFrom, dateTo, salesFolder, false, AppConstants.ConfigSection, out salesDownloaded, out salesSkipped, out salesErrors);
                LastSyncDownloadedSales = salesDownloaded;
                LastSyncSkippedSales = salesSkipped;
                LastSyncErrorsSales = salesErrors;
                _logger.Log("SalesRange: Pobrano " + salesDownloaded + " faktur, Pominieto " + salesSkipped + ", Bledy " + salesErrors);

                if (environmentSwitched)
                {
                    config.BaseUrl = originalBaseUrl;
                    config.AccessToken = originalAccessToken;
                }

                UpdateProgress("KONIEC");
                AppState.Instance.SyncInProgress = false;
                // Success needs both a completed download and no per-invoice errors, such as
                // failed file writes.
                return ok && salesErrors == 0;
            }
            catch (Exception ex)
            {
                _logger.Log("SalesRange: BLAD - " + ex.Message);
                _logger.LogErrorToFile("SyncSalesRange", 0, ex.Message);
                if (environmentSwitched)
                {
                    try { config.BaseUrl = originalBaseUrl; config.AccessToken = originalAccessToken; } catch { }
                }
                AppState.Instance.SyncInProgress = false;
                return false;
            }
        }

        // ==========================================
        // SYNC INVOICES - pobieranie faktur zakupowych (i opcjonalnie sprzedazowych)
        // ==========================================
        public bool SyncInvoices(string dateFrom, string dateTo, string saveFolder)
        {
            // Downloads purchase invoices (Subject2) into saveFolder, and sales invoices too when
            // DownloadSubject1 is "1". It returns true on normal completion even when exports
            // failed, so callers check LastSyncErrors and LastSyncErrorsSales for that. It returns
            // false only when a sync is already running, the token cannot be refreshed, or an
            // exception occurs.
            string originalBaseUrl = "";
            string originalAccessToken = "";
            bool environmentSwitched = false;

            try
            {
                LastSyncErrors = 0;
                LastSyncDownloaded = 0;
                LastSyncSkipped = 0;
                LastSyncErrorsSales = 0;
                LastSyncDownloadedSales = 0;
                LastSyncSkippedSales = 0;
                LastSyncKsefNumbers = new System.Collections.Generic.List<string>();
                LastRangeTrimmedFrom = null; LastRangeTrimmedWanted = null; LastRangeTrimmedTo = null;

                if (AppState.Instance.SyncInProgress)
                {
                    _logger.Log("Synchronizacja juz trwa");
                    return false;
                }

                AppState.Instance.SyncInProgress = true;
                // The busy lock is created after the flag is set. Every return path below removes
                // it and clears SyncInProgress.
                _signalService.CreateBusyLock();

                // Ogranicz zakres pobierania do max 3 miesiecy (zgodnosc z KSeF API)
                DateTime workingFrom, workingTo;
                // This first trim applies to the requested range. It fixes the start that is later
                // reused for sales invoices through savedDateFrom.
                if (DateTime.TryParse(dateFrom, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out workingFrom) &&
                    DateTime.TryParse(dateTo, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out workingTo))
                {
                    DateTime limitDate = workingTo.AddMonths(-3);
                    if (workingFrom < limitDate)
                    {
                        _logger.Log("Sync: Ograniczono zakres pobierania do max 3 miesiecy");
                        ZapiszPrzyciecieZakresu(workingFrom, limitDate, workingTo);
                        dateFrom = limitDate.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
                    }
                }

                _logger.Log("Sync: Sprawdzanie tokena sesyjnego...");
                if (!_authService.IsTokenValid())
                {
                    _logger.Log("Sync: Token wygasl - proba refresh...");
                    var refreshedLogin = _authService.RefreshToken();
                    if (!refreshedLogin.Success)
                    {
                        _logger.Log("Sync: Refresh nieudany - wymagane ponowne logowanie");
                        AppState.Instance.SyncInProgress = false;
                        _signalService.RemoveBusyLock();
                        return false;
                    }
                    _logger.Log("Sync: Token odswiezony, kontynuuje sync");
                }

                _logger.Log("Sync: Token OK - sesja wazna");

                // Sprawdz srodowisko i odrzuc PROD przed ProdDownloadDate
                var config = AppState.Instance.Config;
                string currentBaseUrl = config.BaseUrl ?? "";
                // Production is recognised by the production API host in BaseUrl, excluding the
                // api-test and api-demo hosts. Before AppConstants.ProdDownloadStartDate the sync
                // ends here and still returns true.
                bool isProductionUrl = currentBaseUrl.Contains("api.ksef.mf.gov.pl") &&
                                         !currentBaseUrl.Contains("api-test") &&
                                         !currentBaseUrl.Contains("api-demo");

                if (isProductionUrl)
                {
                    DateTime prodDownloadDate = KSeFClient.Constants.AppConstants.ProdDownloadStartDate;
                    if (DateTime.Now < prodDownloadDate)
                    {
                        _logger.Log($"UWAGA: Pobieranie z PROD dostepne od 1 lutego 2026 - pomijam");
                        AppState.Instance.SyncInProgress = false;
                        _signalService.RemoveBusyLock();
                        return true;
                    }
                    _logger.Log($"=== POBIERANIE Z SERWERA PROD ===");
                }
                else
                {
                    string env = currentBaseUrl.Contains("test") ? "TEST" : (currentBaseUrl.Contains("demo") ? "DEMO" : "PROD");
                    _logger.Log($"=== POBIERANIE Z SERWERA {env} ===");
                }

                // Kursor HWM w sekcji per-profil (KSeF_<NIP>) lub w sekcji KSeF
                string hwmSection = !string.IsNullOrEmpty(AppState.Instance.CurrentProfileNIP)
                    ? "KSeF_" + AppState.Instance.CurrentProfileNIP : AppConstants.ConfigSection;
                // The purchase cursor is stored under LastHwmDate_Subject2, in the profile section
                // KSeF_<NIP> or, without a profile, in the shared section. The sales cursor sits
                // in the same section under its own key.
                string lastHwmDate = IniFileHelper.ReadValue(hwmSection, "LastHwmDate_Subject2", "", AppConstants.ConfigFile);
                // Sprzedazowe licza zakres od pierwotnej daty (maja wlasny kursor HWM)
                string savedDateFrom = dateFrom;

                if (!string.IsNullOrEmpty(lastHwmDate))
                {
                    // A stored cursor replaces the requested start for purchases only; sales keep
                    // savedDateFrom and apply their own cursor.
                    dateFrom = lastHwmDate;
                    _logger.Log("Sync: Kontynuacja przyrostowa od HWM: " + lastHwmDate);
                }
                else
                {
                    _logger.Log("Sync: Pierwsze sync - pobieranie z domyslnego okna daysBack");
                }

                // Ogranicz zakres (od HWM) do max 3 miesiecy (zgodnosc z KSeF API)
                DateTime hwmFrom, hwmTo;
                if (DateTime.TryParse(dateFrom, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out hwmFrom) &&
                    DateTime.TryParse(dateTo, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out hwmTo))
                {
                    // Second trim, now applied to the cursor-based start. If both trims fire,
                    // ZapiszPrzyciecieZakresu keeps the earlier of the two requested starts.
                    DateTime limitDate = hwmTo.AddMonths(-3);
                    if (hwmFrom < limitDate)
                    {
                        _logger.Log("Sync: Ograniczono zakres pobierania do max 3 miesiecy");
                        ZapiszPrzyciecieZakresu(hwmFrom, limitDate, hwmTo);
                        dateFrom = limitDate.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
                    }
                }

                _logger.Log("Sync: Od: " + dateFrom + " Do: " + dateTo);

                _logger.Log("=== Krok 0: Przywracanie usunietych ===");
                // Deleted invoices are restored from archive before downloading, so the duplicate
                // checks below find them back in saveFolder and skip them.
                ProcessDeletedList(saveFolder);

                // Zapamietaj oryginalne srodowisko
                originalBaseUrl = config.BaseUrl;
                // The original URL and token are captured after the token check and refresh, so
                // restoring them later puts back the refreshed main token.
                originalAccessToken = config.AccessToken;

                // Reset flag - bedzie ustawione na true jesli uzyjemy innego srodowiska
                environmentSwitched = false;

                // Sprawdz czy mamy skonfigurowane srodowisko do pobierania
                if (!string.IsNullOrEmpty(config.DownloadEnvironment) && !string.IsNullOrEmpty(config.DownloadBaseUrl))
                {
                    // Jesli URLs sa same - nie zmieniaj srodowiska
                    if (string.Equals(config.DownloadBaseUrl, config.BaseUrl, StringComparison.OrdinalIgnoreCase))
                    {
                        _logger.Log("Sync: DownloadBaseUrl == BaseUrl - uzywam aktualnego tokena");
                    }
                    else
                    {
                        bool useProd = config.DownloadEnvironment.Trim().ToUpperInvariant() == "PROD";

                        if (useProd && !_configService.IsProdDownloadAllowed())
                        {
                            _logger.Log("UWAGA: Pobieranie z PROD dostepne od 1 lutego 2026 - uzywam " + originalBaseUrl);
                        }
                        else
                        {
                            // Przelacz na srodowisko pobierania
                            config.BaseUrl = config.DownloadBaseUrl;
                            if (!string.IsNullOrEmpty(config.DownloadToken))
                            {
                                config.AccessToken = config.DownloadToken;
                            }
                            environmentSwitched = true;  // Flaga: przelaczylismy srodowisko
                            if (useProd)
                                _logger.Log("=== POBIERANIE Z SERWERA PROD ===" + Environment.NewLine + config.BaseUrl);
                            else
                                _logger.Log("=== POBIERANIE Z SERWERA " + config.DownloadEnvironment + " ===");
                        }
                    }
                }

                // Jesli token dla srodowiska pobierania niewazny - wroc do glownego srodowiska
                if (environmentSwitched && !_authService.IsTokenValid())
                {
                    // Falls back to the main environment instead of failing the sync.
                    _logger.Log("Sync: BŁĄD - Token dla srodowiska pobierania niewazny");
                    config.BaseUrl = originalBaseUrl;
                    config.AccessToken = originalAccessToken;
                    environmentSwitched = false;
                    _logger.Log("Sync: Przywrocono oryginalne srodowisko, kontynuuje z glownym tokenem");
                }

                // === KSeF 2.0: INVOICE EXPORT API (/invoices/exports) ===
                _logger.Log("Sync: Zliczanie faktur do pobrania...");

                _logger.Log("Sync: Inicjacja eksportu faktur zakupowych (/invoices/exports)...");
                UpdateProgress("FAKTURY:1|Inicjowanie eksportu faktur zakupowych z KSeF 2.0...");

                int downloadedCount = 0;
                int skippedCount = 0;
                int errorCount = 0;

                // Cooldown 15 minut MIEDZY eksportami (niezaleznie od NIP-a)
                var lastExport = AppState.Instance.LastExportTime;
                // Same 900 s rule as IsExportCooldownActive, computed inline. During the cooldown
                // nothing is downloaded, sales included, all counters are zero and the method
                // returns true; deleted invoices have already been restored by then.
                if (lastExport != default(DateTime))
                {
                    int cooldownSeconds = 900 - (int)(DateTime.Now - AppState.Instance.LastExportTime).TotalSeconds;
                    if (cooldownSeconds > 0)
                    {
                        _logger.Log("Sync: Pobieranie zakupowych - cooldown 15min (jeszcze " + cooldownSeconds + "s)");
                        // Przywroc oryginalne srodowisko
                        if (environmentSwitched)
                        {
                            config.BaseUrl = originalBaseUrl;
                            config.AccessToken = originalAccessToken;
                            _logger.Log("Sync: Przywrocono oryginalne srodowisko: " + originalBaseUrl);
                        }
                        LastSyncErrors = 0; LastSyncDownloaded = 0; LastSyncSkipped = 0;
                        LastSyncErrorsSales = 0; LastSyncDownloadedSales = 0; LastSyncSkippedSales = 0;
                        SetTrayTip("KSeF 2.0 Client");
                        UpdateProgress("KONIEC");
                        AppState.Instance.SyncInProgress = false;
                        _signalService.RemoveBusyLock();
                        return true;
                    }
                }

                // 1. Inicjacja eksportu zakupowych (faktury otrzymane)
                var exportInit = _invoiceService.InitiateInvoiceExport(dateFrom, dateTo, "Subject2");
                // The timestamp is set right after the initiation call, whether or not it
                // succeeded, so a failed initiation also starts the cooldown. The sales export
                // later sets it again.
                AppState.Instance.LastExportTime = DateTime.Now;

                // A failed initiation or export counts as one error, and the sales download below
                // still runs.
                if (!exportInit.Success || string.IsNullOrEmpty(exportInit.ReferenceNumber))
                {
                    _logger.Log($"Sync: BLAD inicjacji eksportu - {exportInit.ErrorMessage}");
                    errorCount++;
                }
                else
                {
                    _logger.Log($"Sync: Eksport zainicjowany ref={exportInit.ReferenceNumber} - czekam na ukonczenie...");
                    UpdateProgress("FAKTURY:5|Oczekiwanie na ukończenie eksportu (asynchroniczne)...");

                    // 2. Oczekiwanie na status eksportu (do 120s - 60 prob x 2s)
                    var exportStatus = _invoiceService.WaitForExportCompletion(exportInit.ReferenceNumber, 60, 2000);

                    if (exportStatus.StatusCode != 200)
                    {
                        _logger.Log($"Sync: BLAD eksportu - status {exportStatus.StatusCode}: {exportStatus.StatusDescription}");
                        errorCount++;
                    }
                    else if (exportStatus.Package == null || exportStatus.Package.Parts == null || exportStatus.Package.Parts.Count == 0)
                    {
                        _logger.Log("Sync: Brak faktur zakupowych w eksporcie (pusta paczka)");
                    }
                    else
                    {
                        int totalInvoices = exportStatus.Package.InvoiceCount;
                        _logger.Log($"Sync: Eksport gotowy - {totalInvoices} faktur w {exportStatus.Package.Parts.Count} czesciach");

                        // 3. Pobierz i rozpakuj paczke
                        Directory.CreateDirectory(saveFolder);

                        // allPartsOk=false gdy ktorakolwiek czesc nie zostanie rozpakowana - HWM nie jest wtedy zapisywany
                        bool allPartsOk = true;
                        int partNum = 0;

                        foreach (var part in exportStatus.Package.Parts)
                        {
                            partNum++;
                            // Progress for purchase parts spans 10–90 percent. Example: 4 parts →
                            // 30, 50, 70, 90.
                            UpdateProgress($"FAKTURY:{10 + (partNum * 80 / exportStatus.Package.Parts.Count)}|Pobieranie części {partNum} z {exportStatus.Package.Parts.Count}");
                            SetTrayTip($"KSeF 2.0 - Pobieranie pakietu eksportu ({partNum} z {exportStatus.Package.Parts.Count})");

                            bool partOk;
                            var invoices = _invoiceService.DownloadAndDecryptExportPackage(part, exportInit.AesKey, exportInit.InitializationVector, out partOk);

                            // Blad rozpakowania - przerwij pobieranie, HWM bez zmian (Mantis #9222)
                            if (!partOk)
                            {
                                allPartsOk = false;
                                _logger.Log("Sync: BLAD rozpakowania czesci " + partNum + "/" + exportStatus.Package.Parts.Count + " - HWM zostaje na poprzedniej wartosci (Mantis #9222)");
                                errorCount++;
                                break;
                            }

                            if (invoices == null || invoices.Count == 0)
                            {
                                _logger.Log($"Sync: Brak faktur w czesci {partNum}");
                                continue;
                            }

                            foreach (var invoice in invoices)
                            {
                                if (string.IsNullOrEmpty(invoice.KsefNumber) || string.IsNullOrEmpty(invoice.XmlContent)) continue;

                                string safeName = FileService.SanitizeFilename(invoice.KsefNumber);
                                string savePath = Path.Combine(saveFolder, safeName + ".xml");
                                string archivePath = Path.Combine(saveFolder, "archive", safeName + ".xml");
                                string errorPath = Path.Combine(saveFolder, "error", safeName + ".xml");

                                // Faktura otrzymana ponownie - usun stary plik z error
                                if (File.Exists(errorPath))
                                {
                                    // A copy under saveFolder/error is deleted whenever the
                                    // invoice arrives again. The invoice is then saved anew unless
                                    // the root or archive already holds it.
                                    try { File.Delete(errorPath); } catch { }
                                    _logger.Log("Sync: Usunieto stary plik z error: " + errorPath);
                                }

                                // Pomin jesli plik juz istnieje w root lub w archive
                                if (File.Exists(savePath) || File.Exists(archivePath))
                                {
                                    // Unlike the sales path, no skipped subfolder is checked here;
                                    // only the root and archive count as already downloaded.
                                    skippedCount++;
                                    continue;
                                }

                                try
                                {
                                    // Zapisz XML i zlicz sukces
                                    File.WriteAllText(savePath, invoice.XmlContent, Encoding.UTF8);
                                    downloadedCount++;
                                    LastSyncKsefNumbers.Add(invoice.KsefNumber);
                                }
                                catch (Exception saveEx)
                                {
                                    _logger.Log($"Sync: BLAD zapisu {savePath} - {saveEx.Message}");
                                    errorCount++;
                                }
                            }

                            // DoEvents co paczke
                            Application.DoEvents();
                        }

                        // HWM cursor zapisywany tylko gdy wszystkie czesci rozpakowano i paczka nie jest pusta
                        if (allPartsOk && exportStatus.Package.InvoiceCount > 0)
                        {
                            // Same cursor rule as for sales, stored under LastHwmDate_Subject2. An
                            // empty or failed export keeps the previous cursor, so the next run
                            // repeats that range.
                            string lastHwm = null;
                            if (exportStatus.Package.IsTruncated && exportStatus.Package.LastPermanentStorageDate.HasValue)
                                lastHwm = exportStatus.Package.LastPermanentStorageDate.Value.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);
                            else if (exportStatus.Package.PermanentStorageHwmDate.HasValue)
                                lastHwm = exportStatus.Package.PermanentStorageHwmDate.Value.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);

                            if (!string.IsNullOrEmpty(lastHwm))
                            {
                                try
                                {
                                    IniFileHelper.WriteValue(hwmSection, "LastHwmDate_Subject2", lastHwm, AppConstants.ConfigFile);
                                    _logger.Log("Sync: Zapisano HWM cursor: " + lastHwm + " (IsTruncated=" + exportStatus.Package.IsTruncated + ")");
                                }
                                catch (Exception hwmEx)
                                {
                                    _logger.Log("Sync: BŁĄD zapisu HWM: " + hwmEx.Message);
                                }
                            }
                        }
                        else if (allPartsOk)
                        {
                            // Pusty eksport (faktur=0) - kursor bez zmian
                            _logger.Log("Sync: HWM NIEZAPISANY - eksport pusty (faktur=0), kursor bez zmian (Mantis #9333)");
                        }
                        else
                        {
                            _logger.Log("Sync: HWM NIEZAPISANY - rozpakowanie nieudane, klient sprobuje ponownie z poprzednim HWM (Mantis #9222)");
                        }
                    }
                }

                _logger.Log($"Sync: Zakupowe - Pobrano {downloadedCount} faktur, Pominieto {skippedCount}, Bledy {errorCount}");

                // === SPRZEDAZOWE: DownloadSubject1 odczytywane bezposrednio z ini (sekcja profilu, potem KSeF, potem sekcja NIP sesji) ===
                string downloadSubject1Value = IniFileHelper.ReadValue(hwmSection, "DownloadSubject1", "", AppConstants.ConfigFile);
                // DownloadSubject1 is looked up in the profile section, then the shared section,
                // then the section for config.NIP. The first non-empty value is used, and only "1"
                // enables sales.
                if (string.IsNullOrEmpty(downloadSubject1Value) && hwmSection != AppConstants.ConfigSection)
                {
                    downloadSubject1Value = IniFileHelper.ReadValue(AppConstants.ConfigSection, "DownloadSubject1", "", AppConstants.ConfigFile);
                }
                // Without a profile the checkbox value sits in the section of the form's NIP
                // (chkPobierajSprzedazowe_CheckedChanged), which is the session's NIP.
                if (string.IsNullOrEmpty(downloadSubject1Value))
                    downloadSubject1Value = IniFileHelper.ReadValue(_configService.GetConfigSectionForNIP(config.NIP), "DownloadSubject1", "", AppConstants.ConfigFile);

                int salesDownloaded = 0;
                int salesSkipped = 0;
                int salesErrors = 0;
                if (downloadSubject1Value == "1")
                {
                    // Sales go to the InSalesFolder of the current profile's folders and start
                    // from savedDateFrom with their own cursor. The boolean result is ignored;
                    // only the counters are kept.
                    var foldersSales = _configService.GetFoldersForNIP(AppState.Instance.CurrentProfileNIP);
                    DownloadSalesExport(savedDateFrom, dateTo, foldersSales["InSalesFolder"], true, hwmSection, out salesDownloaded, out salesSkipped, out salesErrors);
                    LastSyncDownloadedSales = salesDownloaded;
                    LastSyncSkippedSales = salesSkipped;
                    LastSyncErrorsSales = salesErrors;
                    _logger.Log("Sync: Sprzedazowe (Subject1) - Pobrano " + salesDownloaded + " faktur, Pominieto " + salesSkipped + ", Bledy " + salesErrors);
                }
                else
                {
                    _logger.Log("Sync: Pobieranie sprzedazowych (Subject1) wylaczone (DownloadSubject1=0)");
                }

                _logger.Log("Sync: UPO nie jest pobierane dla faktur zakupowych");

                // Przywroc oryginalne srodowisko (jesli zmienione)
                if (environmentSwitched)
                {
                    // Restoration happens only after both purchases and sales, so the sales export
                    // also runs against the switched environment.
                    config.BaseUrl = originalBaseUrl;
                    config.AccessToken = originalAccessToken;
                    _logger.Log($"Sync: Przywrocono oryginalne srodowisko: {originalBaseUrl}");
                }

                LastSyncErrors = errorCount;
                LastSyncDownloaded = downloadedCount;
                LastSyncSkipped = skippedCount;
                SetTrayTip("KSeF 2.0 Client");
                UpdateProgress("KONIEC"); // Przywroc ikone na koniec
                AppState.Instance.SyncInProgress = false; // Reset przed return - inaczej ponowne wywolanie blokuje na "juz trwa"
                _signalService.RemoveBusyLock();
                return true; // Zwroc sukces mimo bledow w operacjach dodatkowych
            }
            catch (Exception ex)
            {
                _logger.Log($"Sync: BŁĄD - {ex.Message}");
                _logger.LogErrorToFile("SyncInvoices", 0, ex.Message);

                // Przywroc oryginalne srodowisko w przypadku bledu
                if (environmentSwitched)
                {
                    try
                    {
                        var errorConfig = AppState.Instance.Config;
                        errorConfig.BaseUrl = originalBaseUrl;
                        errorConfig.AccessToken = originalAccessToken;
                    }
                    catch { }
                }

                AppState.Instance.SyncInProgress = false; // Reset przed return - inaczej stan zostaje zablokowany
                _signalService.RemoveBusyLock();
                SetTrayTip("KSeF 2.0 Client");
                UpdateProgress($"BŁĄD:{ex.Message}");
                // Only this exception path writes the error signal. Export failures above end with
                // true and no signal.
                _signalService.WriteErrorSignal("3"); // krytyczny: tylko wyjatek/crash
                return false;
            }
        }

        // ==========================================
        // PROCESS DELETED LIST (Restore deleted invoices from archive)
        // ==========================================
        private void ProcessDeletedList(string saveFolder)
        {
            // Reads KSeF numbers, one per line, from deleted_list.txt in the signal folder. Each
            // matching file is moved from saveFolder/archive back to saveFolder when no file with
            // that name is there yet. The list is deleted afterwards even if some moves failed, so
            // each request is handled once.
            try
            {
                string deletedListPath = Path.Combine(AppConstants.SignalFolder, "deleted_list.txt");
                if (!File.Exists(deletedListPath)) return;

                string[] lines = File.ReadAllLines(deletedListPath, Win1250);
                var ksefNumbers = new System.Collections.Generic.List<string>();

                foreach (string line in lines)
                {
                    string trimmed = line.Trim();
                    if (!string.IsNullOrEmpty(trimmed)) { ksefNumbers.Add(trimmed); }
                }

                if (ksefNumbers.Count == 0)
                {
                    try { File.Delete(deletedListPath); } catch { }
                    _logger.Log("ProcessDeletedList: Lista pusta");
                    return;
                }

                int restored = 0;
                string archiveFolder = Path.Combine(saveFolder, "archive");

                foreach (string ksefNo in ksefNumbers)
                {
                    // The file name is built with the same SanitizeFilename as the download loop,
                    // so restored names match the names the purchase sync writes and checks.
                    string safeNumber = FileService.SanitizeFilename(ksefNo);
                    string archiveFile = Path.Combine(archiveFolder, safeNumber + ".xml");
                    string inboxFile = Path.Combine(saveFolder, safeNumber + ".xml");

                    if (File.Exists(archiveFile) && !File.Exists(inboxFile))
                    {
                        try
                        {
                            File.Move(archiveFile, inboxFile);
                            restored++;
                        }
                        catch { }
                    }
                }

                try { File.Delete(deletedListPath); } catch { }

                if (restored > 0)
                    _logger.Log($"ProcessDeletedList: Przywrocono {restored} usunietych faktur");
            }
            catch (Exception ex)
            {
                _logger.Log($"ProcessDeletedList Error: {ex.Message}");
            }
        }

        /// <summary>
        /// Windows-1250 code page used for every .info, .error, index and deleted-list file that
        /// this class reads or writes directly. It is created once per type, when the class is
        /// first used.
        /// </summary>
        private static readonly System.Text.Encoding Win1250 = System.Text.Encoding.GetEncoding(1250);
    }
}
