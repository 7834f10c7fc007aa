/*
 * Polls the server for invoices whose local .info status files still wait for a KSeF number, and
 * rewrites those files once an answer arrives. CheckAndUpdateProcessingInvoices first resolves the
 * base folders and runs two local repairs on each one: RecoverMissingInfoFiles recreates .info
 * files from processing_index.txt, and ReconcileSplitBrainStatuses promotes entries whose 440
 * error file carries a KSeF number. It then collects the pending .info files, groups them by
 * session reference, and queries each session's invoice list and failed list. When a session reply
 * is empty, it falls back to a date-range metadata query, which is kept in the _procMetaCache
 * fields for 15 minutes across calls. Each matched file becomes an .error file or an OK .info,
 * with a QR link and an optional UPO download, and a refresh signal file is written when anything
 * changed.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using KSeFClient.Infrastructure;
using System.Linq;
using KSeFClient.Services;
using System.Collections.Concurrent;
using KSeFClient.Constants;

namespace KSeFClient.Forms
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Returns without effect when the token is invalid or no base folder resolves. Nearly
        /// every step below has its own catch, so one unreadable file or failed request is logged
        /// or ignored without ending the pass; the outer catch only logs. The counter updated
        /// counts both OK and ERROR transitions and decides whether the refresh signal is written.
        /// </summary>
        private void CheckAndUpdateProcessingInvoices()
        {
            try
            {
                // Checked before any folder is scanned or repaired, so no file is touched and no
                // request is made without a valid token.
                if (!_authService.IsTokenValid())
                    return;

                List<string> processingBaseFolders = ResolveAllProcessingBaseFolders();
                if (processingBaseFolders.Count == 0)
                    return;

                // The repairs run before the scan. Any .info file recreated from the index is
                // therefore picked up by the scan in this same pass, and entries promoted by the
                // 440 recovery already carry status OK and a KSeF number when they are read.
                foreach (string baseFolder in processingBaseFolders)
                {
                    RecoverMissingInfoFiles(baseFolder);
                    ReconcileSplitBrainStatuses(baseFolder); // Auto-recovery: PROCESSING + KsefNumber w error
                }

                // processingFiles holds the full paths of pending .info files across all base
                // folders. ksefSessionsSet removes duplicate session references
                // case-insensitively, so a session with many invoices is queried only once.
                List<string> processingFiles = new List<string>();
                HashSet<string> ksefSessionsSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // Sesje z fakturami wyslanymi mniej niz 7 dni temu (poza trwalym ERROR 500)
                HashSet<string> ksefSessionsStale = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (string processingBaseFolder in processingBaseFolders)
                {
                    // Only the top level of <base>\out\info is scanned.
                    string processInfoPath = Path.Combine(processingBaseFolder, "out", "info");
                    if (Directory.Exists(processInfoPath))
                    {
                        foreach (string f in Directory.GetFiles(processInfoPath, "*.info"))
                        {
                            try
                            {
                                Dictionary<string, string> info = _fileService.ReadInfoFile(f);
                                string st = info.ContainsKey("STATUS") ? info["STATUS"] : "";
                                string sessionRef = info.ContainsKey("SESSION_REF") ? info["SESSION_REF"] : "";
                                // FileService decides which entries count as awaiting a number;
                                // the lines below add their own handling for ERROR entries on top
                                // of that.
                                bool isAwaitingKsef = KSeFClient.Services.FileService.IsInfoAwaitingKsefNumber(info);
                                string errCodeRaw = info.ContainsKey("STATUS_CODE") ? info["STATUS_CODE"] : "";

                                // Pomijaj stare ERROR, ktorych recovery juz nie odzyska
                                double recoveryAgeDays = 0;
                                if (isAwaitingKsef && st == "ERROR")
                                {
                                    string sendDateRaw = info.ContainsKey("SEND_DATE") ? info["SEND_DATE"] : "";
                                    DateTime sendDate;
                                    if (!string.IsNullOrEmpty(sendDateRaw) && DateTime.TryParse(sendDateRaw, out sendDate))
                                    {
                                        recoveryAgeDays = (DateTime.Now - sendDate).TotalDays;
                                        // Example: an ERROR with STATUS_CODE TIMEOUT sent 10 days
                                        // ago gets a cutoff of 30 and is still polled. An ERROR
                                        // with code 400 sent 10 days ago reaches the 7-day cutoff
                                        // and is dropped from this pass, so it adds nothing to the
                                        // session sets.
                                        bool isTransientError = errCodeRaw == "TIMEOUT" || errCodeRaw == "500";
                                        // 7 dni dla permanent error, 30 dni dla transient
                                        double cutoffDays = isTransientError ? 30 : 7;
                                        if (recoveryAgeDays >= cutoffDays)
                                        {
                                            _logger.Log("[PROC] Skip zombie >=" + (recoveryAgeDays >= 30 ? "30" : "7") + "d (recovery juz nie odzyska): " + Path.GetFileName(f) + " - czekam na ewentualny resend XML");
                                            continue;
                                        }
                                    }
                                }

                                // Entries without SESSION_REF are never polled, because there is
                                // no session to ask about them.
                                if (isAwaitingKsef && !string.IsNullOrEmpty(sessionRef))
                                {
                                    processingFiles.Add(f);
                                    ksefSessionsSet.Add(sessionRef);
                                    // An ERROR with code 500 is still matched against its
                                    // session's replies, but it never puts its session into
                                    // ksefSessionsStale. Other entries do so only while younger
                                    // than 7 days. One qualifying file is enough to mark the whole
                                    // session.
                                    bool isPermanentErr = (st == "ERROR" && errCodeRaw == "500");
                                    if (!isPermanentErr)
                                    {
                                        if (recoveryAgeDays < 7) ksefSessionsStale.Add(sessionRef);
                                    }
                                }
                            }
                            catch { }
                        }
                    }
                }

                // With nothing pending, the config is not read and no request is made.
                if (processingFiles.Count == 0)
                    return;

                _logger.Log("Processing: Znaleziono " + processingFiles.Count + " faktur do sprawdzenia");

                int updated = 0;

                bool downloadUpo = false;
                string upoFolder = AppConstants.DefaultUpoFolder;
                try
                {
                    string activeNip = AppState.Instance.CurrentProfileNIP;
                    // UPO settings come from the active profile's config when a profile NIP is
                    // set, and from the default config otherwise. If loading fails, downloadUpo
                    // stays false and the default folder is kept.
                    Dictionary<string, string> cfg = !string.IsNullOrEmpty(activeNip) ? _configService.LoadConfigForNIP(activeNip) : _configService.LoadConfig();
                    if (cfg != null)
                    {
                        downloadUpo = cfg.ContainsKey("DownloadUpo") && cfg["DownloadUpo"] == "1";
                        if (cfg.ContainsKey("UpoFolder") && !string.IsNullOrEmpty(cfg["UpoFolder"]))
                            upoFolder = cfg["UpoFolder"];
                    }
                }
                catch { }
                if (string.IsNullOrEmpty(upoFolder)) upoFolder = AppConstants.DefaultUpoFolder;

                // Every session goes through the same steps: get the invoice list (or a fallback),
                // get the per-invoice failures, then update each pending file that belongs to this
                // session.
                foreach (string ksefSession in ksefSessionsSet)
                {
                    // The reply may be a bare JSON array or an object that wraps the list in
                    // invoiceList or invoices. The parsing below tries these three shapes in that
                    // order.
                    string checkResult = _sessionService.GetSessionInvoices(ksefSession);
                    bool usingQueryMetadataFallback = false;

                    ArrayList foundInvoices = null;
                    if (!string.IsNullOrEmpty(checkResult))
                    {
                        foundInvoices = JsonHelper.ParseArray(checkResult);

                        // Fallback: root object wrapper (niektóre endpointy KSeF)
                        if (foundInvoices == null || foundInvoices.Count == 0)
                        {
                            var rootObj = JsonHelper.Parse(checkResult);
                            if (rootObj != null)
                            {
                                foundInvoices = JsonHelper.GetArray(rootObj, "invoiceList");
                                if (foundInvoices == null || foundInvoices.Count == 0)
                                    foundInvoices = JsonHelper.GetArray(rootObj, "invoices");
                            }
                        }
                    }

                    // Pusta odpowiedz sesji - QueryMetadata tylko dla sesji z listy stale
                    bool sessionReplyEmpty = string.IsNullOrEmpty(checkResult);

                    // A non-empty reply with no invoices, or an empty reply for a session not in
                    // ksefSessionsStale, gives an empty list with no metadata query. The files
                    // then stay as they are and are retried on the next call. Only an empty reply
                    // for a stale-set session uses the metadata fallback. A non-empty list also
                    // enters the else branch, but both inner checks leave it untouched.
                    if ((foundInvoices == null || foundInvoices.Count == 0) && (!sessionReplyEmpty || !ksefSessionsStale.Contains(ksefSession)))
                    {
                        _logger.Log("Processing: Sesja " + ksefSession + " - brak wynikow /invoices, retry przy nastepnym ticku (bez QueryMetadata)");
                        // The empty list still lets the failed-invoices lookup below run, so
                        // per-invoice rejections are recorded even when no accepted invoice is
                        // listed.
                        foundInvoices = new ArrayList();
                    }
                    else
                    {
                        if (foundInvoices == null || foundInvoices.Count == 0)
                        {
                            // The cache is reused only within its TTL and only for the same NIP
                            // and base URL, so switching profile or environment forces a fresh
                            // query. The query is not tied to a session, so one cached result
                            // serves every expired session in that window.
                            if (_procMetaCache != null && _procMetaCacheUntil > DateTime.Now &&
                                _procMetaCacheKey == (AppState.Instance.Config.NIP + "|" + AppState.Instance.Config.BaseUrl))
                            {
                                _logger.Log("Processing: Sesja " + ksefSession + " wygasla - uzywam cache QueryMetadata (do " + _procMetaCacheUntil.ToString("HH:mm") + ")");
                                usingQueryMetadataFallback = true;
                                foundInvoices = _procMetaCache;
                                // An empty cached list means a recent error-free query found
                                // nothing. The session is skipped until the TTL ends instead of
                                // being queried again.
                                if (foundInvoices.Count == 0) continue;
                            }
                        }

                        if (foundInvoices == null || foundInvoices.Count == 0)
                        {
                            _logger.Log("Processing: Sesja " + ksefSession + " wygasla - fallback QueryMetadata...");
                            usingQueryMetadataFallback = true;

                            // The query start is clamped between 85 and 30 days back. Example: the
                            // item "60" keeps the 85-day default, because 60 is not greater than
                            // 85, giving now-85. The item "120" gives now-120, which is clamped to
                            // now-85. Numeric items therefore always start 85 days back, and only
                            // the one fixed-date item can move the start inside that range.
                            DateTime metaFrom;
                            string metaDayRange = cboSyncDays.SelectedItem?.ToString();
                            if (metaDayRange == "Od 01.04.2026")
                            {
                                metaFrom = new DateTime(2026, 4, 1);
                            }
                            else
                            {
                                int metaLookbackDays = 85;
                                int metaParsed;
                                if (!string.IsNullOrEmpty(metaDayRange) && int.TryParse(metaDayRange, out metaParsed) && metaParsed > metaLookbackDays)
                                    metaLookbackDays = metaParsed;
                                metaFrom = DateTime.UtcNow.AddDays(-metaLookbackDays);
                            }
                            DateTime latestMetaStart = DateTime.UtcNow.AddDays(-30);
                            if (metaFrom > latestMetaStart) metaFrom = latestMetaStart;
                            DateTime earliestMetaStart = DateTime.UtcNow.AddDays(-85);
                            if (metaFrom < earliestMetaStart) metaFrom = earliestMetaStart;

                            // Both ends are whole UTC days. The end is the close of tomorrow, so
                            // invoices accepted late today fall inside the window whatever the
                            // local time zone.
                            string metaDateFrom = metaFrom.ToString("yyyy-MM-dd") + "T00:00:00Z";
                            string metaDateTo = DateTime.UtcNow.AddDays(1).ToString("yyyy-MM-dd") + "T23:59:59Z";

                            // Subject1 is queried first. Subject2 is tried only when Subject1
                            // returned nothing and LastQueryError stayed empty, so an HTTP failure
                            // is not hidden by a second query.
                            var metaInvoices = _invoiceService.QueryAllInvoicesMetadata(metaDateFrom, metaDateTo, "Subject1", null, "PermanentStorage");

                            // Subject2 tylko gdy Subject1 zwrocil pusty wynik bez bledu HTTP
                            string metaLastError = _invoiceService.LastQueryError;
                            if ((metaInvoices == null || metaInvoices.Count == 0) && string.IsNullOrEmpty(metaLastError))
                            {
                                _logger.Log("Processing: Subject1 pusty, probuje Subject2 dla sesji " + ksefSession);
                                metaInvoices = _invoiceService.QueryAllInvoicesMetadata(metaDateFrom, metaDateTo, "Subject2", null, "PermanentStorage");
                                metaLastError = _invoiceService.LastQueryError;
                            }
                            else if (!string.IsNullOrEmpty(metaLastError))
                            {
                                _logger.Log("Processing: QueryMetadata nieudane (" + metaLastError + ") - pomijam fallback Subject2 dla sesji " + ksefSession);
                            }

                            foundInvoices = new ArrayList();
                            if (metaInvoices != null)
                            {
                                foreach (var mInv in metaInvoices)
                                {
                                    // Normalize the keys for JsonHelper.GetString
                                    var normalized = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                                    foreach (var kvp in mInv) normalized[kvp.Key] = kvp.Value;
                                    // Normalize ksefNumber field (API returns ksefReferenceNumber)
                                    if (normalized.ContainsKey("ksefReferenceNumber") && !normalized.ContainsKey("ksefNumber"))
                                        normalized["ksefNumber"] = normalized["ksefReferenceNumber"];
                                    // Each row is stored as Dictionary<string, object>, the same
                                    // type the match loops cast to, so metadata rows and /invoices
                                    // rows go through the same matching code.
                                    foundInvoices.Add(normalized);
                                }
                            }

                            // Przy bledzie HTTP nie cache'uj wyniku
                            if (string.IsNullOrEmpty(metaLastError))
                            {
                                // The normalized list is cached, including an empty one. An empty
                                // cached list makes later expired sessions skip straight to the
                                // next session until the TTL ends.
                                _procMetaCache = foundInvoices;
                                _procMetaCacheUntil = DateTime.Now.AddMinutes(15); // TTL 15 min
                                _procMetaCacheKey = AppState.Instance.Config.NIP + "|" + AppState.Instance.Config.BaseUrl;
                                _logger.Log("[PROC] QueryMetadata zacache'owany do " + _procMetaCacheUntil.ToString("HH:mm"));
                            }
                            // Pusty wynik: NIE ustawiaj status ERROR - zachowaj status, retry przy nastepnym sync
                            if (foundInvoices.Count == 0)
                            {
                                _logger.Log("Processing: QueryMetadata pusty dla sesji " + ksefSession + " - zachowuje status, retry przy nastepnym sync");
                                continue;
                            }
                        }
                    }

                    // Lookup failed invoices per sesja (kod bledu per faktura)
                    Dictionary<string, Dictionary<string, string>> failedMap = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
                    // Failures are looked up only when the session's own reply was used. In the
                    // metadata fallback no per-invoice errors are collected for this session.
                    if (!usingQueryMetadataFallback)
                    {
                        try
                        {
                            string failedJsonRaw = _sessionService.GetFailedInvoices(ksefSession);
                            if (!string.IsNullOrEmpty(failedJsonRaw))
                            {
                                // The failed list may also be wrapped in invoiceList or invoices;
                                // entries that are not objects, or that have no invoiceNumber, are
                                // skipped.
                                Dictionary<string, object> failedRoot = JsonHelper.Parse(failedJsonRaw);
                                ArrayList failedList = JsonHelper.GetArray(failedRoot, "invoiceList");
                                if (failedList == null || failedList.Count == 0)
                                    failedList = JsonHelper.GetArray(failedRoot, "invoices");
                                if (failedList != null)
                                {
                                    foreach (object fObj in failedList)
                                    {
                                        Dictionary<string, object> fInv = fObj as Dictionary<string, object>;
                                        if (fInv == null) continue;
                                        string fNum = JsonHelper.GetString(fInv, "invoiceNumber");
                                        if (string.IsNullOrEmpty(fNum)) continue;

                                        // failedInvoices[].status — {code, description, details}
                                        Dictionary<string, object> fStat = JsonHelper.GetDict(fInv, "status");
                                        string fCode = "", fDesc = "", fDetStr = "";
                                        if (fStat != null)
                                        {
                                            fCode = JsonHelper.GetString(fStat, "code");
                                            fDesc = JsonHelper.GetString(fStat, "description");
                                            ArrayList fDetList = JsonHelper.GetArray(fStat, "details");
                                            if (fDetList != null && fDetList.Count > 0)
                                            {
                                                List<string> lines = new List<string>();
                                                foreach (object d in fDetList) lines.Add(d != null ? d.ToString() : "");
                                                // Example: details ["A", null, "B"] are joined as
                                                // "A; ; B", so one text line can go into the error
                                                // file.
                                                fDetStr = string.Join("; ", lines);
                                            }
                                        }

                                        // failedMap is keyed by invoice number without regard to
                                        // case. A later entry with the same number overwrites an
                                        // earlier one, and referenceNumber is carried into the
                                        // error file.
                                        failedMap[fNum] = new Dictionary<string, string>(){
                                            ["code"] = fCode,
                                            ["desc"] = fDesc,
                                            ["details"] = fDetStr,
                                            ["referenceNumber"] = JsonHelper.GetString(fInv, "referenceNumber")
                                        };
                                    }
                                }
                            }
                        }
                        catch (Exception ffEx)
                        {
                            _logger.Log("Processing: blad pobrania /invoices/failed dla sesji " + ksefSession + ": " + ffEx.Message);
                        }
                    }

                    // Every pending file is checked for every session, and the SESSION_REF
                    // comparison keeps only the files of the current session. Each file is re-read
                    // here, so changes made while handling an earlier session are seen.
                    foreach (string procFile in processingFiles)
                    {
                        try
                        {
                            string dir = Path.GetDirectoryName(procFile);
                            Dictionary<string, string> existingInfo = _fileService.ReadInfoFile(procFile);
                            string existingSession = existingInfo.ContainsKey("SESSION_REF") ? existingInfo["SESSION_REF"] : "";
                            if (!string.Equals(existingSession, ksefSession, StringComparison.OrdinalIgnoreCase)) continue;

                            string existingInvoiceNumber = existingInfo.ContainsKey("INVOICE_NUMBER") ? existingInfo["INVOICE_NUMBER"] : "";
                            string existingInvoiceRef = existingInfo.ContainsKey("INVOICE_REF") ? existingInfo["INVOICE_REF"] : "";

                            string baseName = Path.GetFileNameWithoutExtension(procFile);

                            // Gdy brak INVOICE_NUMBER w .info, wyciagnij numer faktury z pliku XML
                            if (string.IsNullOrEmpty(existingInvoiceNumber))
                            {
                                // dir is <base>\out\info, so parentDir is <base>\out. The archived
                                // XML is tried first, then the copy directly in out.
                                string parentDir = Path.GetFullPath(Path.Combine(dir, ".."));
                                string xmlPath = Path.Combine(parentDir, "archive", baseName + ".xml");
                                if (!File.Exists(xmlPath)) xmlPath = Path.Combine(parentDir, baseName + ".xml");
                                existingInvoiceNumber = _fileService.ExtractInvoiceNumberFromFile(xmlPath);
                            }

                            // Sprawdz czy failed invoices zawiera te fakture -> ERROR z WLASNYM code
                            Dictionary<string, string> perInvError;
                            // Entries with an empty invoiceNumber were never added to failedMap,
                            // so a file whose number is still empty cannot match here.
                            if (failedMap.TryGetValue(existingInvoiceNumber, out perInvError))
                            {
                                string eCode = perInvError.ContainsKey("code") ? perInvError["code"] : "";
                                string eDesc = perInvError.ContainsKey("desc") ? perInvError["desc"] : "";
                                string eDet = perInvError.ContainsKey("details") ? perInvError["details"] : "";
                                string eRef = perInvError.ContainsKey("referenceNumber") ? perInvError["referenceNumber"] : "";

                                // Writing the .error file, deleting the .info and pruning the
                                // index entry together stop RecoverMissingInfoFiles from
                                // recreating a PROCESSING entry for this name. That method skips
                                // names that have an .error file and names missing from the index.
                                string outErrPath = Path.GetFullPath(Path.Combine(dir, "..", "error"));
                                try { Directory.CreateDirectory(outErrPath); } catch { }
                                _fileService.WriteErrorFile(outErrPath, baseName, eCode, eDesc, eDet,
                                    existingInvoiceNumber, eRef, ksefSession);
                                try { File.Delete(procFile); } catch { }
                                PruneProcessingIndexEntry(dir, baseName);
                                _logger.Log("PROCESSING -> ERROR: " + baseName + " (kod " + eCode + " - " + eDesc + ")");
                                updated++;
                                continue;
                            }

                            string newKsef = "";
                            string ksefInvoiceRef = existingInvoiceRef;
                            string acquisitionDate = "";
                            string invoicingDate = "";

                            // Jesli fallback QueryMetadata - matchuj po numerze faktury (referenceNumber z INFO pliku moze nie istniec)
                            if (usingQueryMetadataFallback || string.IsNullOrEmpty(existingInvoiceRef))
                            {
                                foreach (object item in foundInvoices)
                                {
                                    var inv = item as Dictionary<string, object>;
                                    if (inv != null && InvoiceNumbersEqual(JsonHelper.GetString(inv, "invoiceNumber"), existingInvoiceNumber))
                                    {
                                        newKsef = JsonHelper.GetString(inv, "ksefNumber");
                                        if (string.IsNullOrEmpty(newKsef)) newKsef = JsonHelper.GetString(inv, "ksefReferenceNumber");
                                        ksefInvoiceRef = JsonHelper.GetString(inv, "referenceNumber");
                                        acquisitionDate = JsonHelper.GetString(inv, "acquisitionDate");
                                        invoicingDate = JsonHelper.GetString(inv, "invoicingDate");
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                foreach (object item in foundInvoices)
                                {
                                    var inv = item as Dictionary<string, object>;
                                    if (inv != null && JsonHelper.GetString(inv, "referenceNumber") == existingInvoiceRef)
                                    {
                                        newKsef = JsonHelper.GetString(inv, "ksefNumber");
                                        if (string.IsNullOrEmpty(newKsef)) newKsef = JsonHelper.GetString(inv, "ksefReferenceNumber");
                                        acquisitionDate = JsonHelper.GetString(inv, "acquisitionDate");
                                        invoicingDate = JsonHelper.GetString(inv, "invoicingDate");
                                        break;
                                    }
                                }
                            }

                            // A KSeF number of 10 characters or fewer counts as not found, so the
                            // file is not rewritten and stays pending for the next pass. The
                            // rewrite keeps the session and invoice number and stores the
                            // acquisition and invoicing dates from the matched row.
                            if (!string.IsNullOrEmpty(newKsef) && newKsef.Length > 10)
                            {
                                _fileService.WriteInfoFile(dir, baseName, "OK", "200", "Przyjeta", existingInvoiceNumber, ksefInvoiceRef, newKsef, ksefSession, acquisitionDate, invoicingDate);
                                updated++;
                                string oldStatus = existingInfo.ContainsKey("STATUS") ? existingInfo["STATUS"] : "";
                                // Any earlier status other than PROCESSING, such as an ERROR still
                                // awaiting a number, is logged as OK-BEZ-KSEF.
                                string transitionTag = oldStatus == "PROCESSING" ? "PROCESSING" : "OK-BEZ-KSEF";
                                _logger.Log(transitionTag + " -> OK: " + baseName + " -> " + newKsef);
                                PruneProcessingIndexEntry(dir, baseName);

                                // Generate QR code now that we have the KSeF number. A failure
                                // here is logged and does not skip the UPO step below.
                                try
                                {
                                    if (newKsef.Length > 10)
                                    {
                                        // This lookup tries the XML directly in out first and the
                                        // archive copy second.
                                        string outFolder = Path.GetFullPath(Path.Combine(dir, ".."));
                                        string xmlPath = Path.Combine(outFolder, baseName + ".xml");
                                        if (!File.Exists(xmlPath)) xmlPath = Path.Combine(outFolder, "archive", baseName + ".xml");
                                        if (File.Exists(xmlPath))
                                        {
                                            string qrUrl;
                                            _qrService.GenerateQRCode(xmlPath, newKsef, GetSelectedEnvironmentName(), out qrUrl);
                                            if (!string.IsNullOrEmpty(qrUrl))
                                            {
                                                // QR_URL is appended to the .info just rewritten
                                                // above, in code page 1250 like the other text
                                                // writes in this method.
                                                string infoPath = Path.Combine(dir, baseName + ".info");
                                                if (File.Exists(infoPath))
                                                    File.AppendAllText(infoPath, "QR_URL=" + qrUrl + "\r\n", Encoding.GetEncoding(1250));
                                            }
                                        }
                                    }
                                }
                                catch (Exception qrEx) { _logger.Log("QR blad przy PROCESSING->OK: " + qrEx.Message); }

                                // Download UPO for PROCESSING→OK
                                try
                                {
                                    // The session-based UPO download is tried first, then a
                                    // fallback by KSeF number alone. The file name comes from the
                                    // sanitized number, and an existing UPO with the same name is
                                    // overwritten.
                                    if (downloadUpo && newKsef.Length > 10)
                                    {
                                        Directory.CreateDirectory(upoFolder);
                                        string upoContent = "";
                                        if (!string.IsNullOrEmpty(ksefSession))
                                            upoContent = _sessionService.DownloadUpoContent(ksefSession, newKsef);
                                        if (string.IsNullOrEmpty(upoContent))
                                            upoContent = _sessionService.GetUPOFallback(newKsef);
                                        if (!string.IsNullOrEmpty(upoContent))
                                        {
                                            string upoFilename = "UPO_" + KSeFClient.Services.FileService.SanitizeFilename(newKsef) + ".xml";
                                            File.WriteAllText(Path.Combine(upoFolder, upoFilename), upoContent, Encoding.UTF8);
                                            _logger.Log("UPO pobrane (PROCESSING->OK): " + upoFilename);
                                        }
                                        else
                                        {
                                            _logger.Log("UPO niedostepne dla: " + newKsef);
                                        }
                                    }
                                }
                                catch (Exception upoEx) { _logger.Log("UPO blad przy PROCESSING->OK: " + upoEx.Message); }
                            }
                        }
                        catch { }
                    }
                }

                // The signal file holds the number of changed invoices and is written only when at
                // least one file moved to OK or ERROR.
                if (updated > 0)
                {
                    _logger.Log("Zaktualizowano " + updated + " faktur ze statusem PROCESSING");
                    try
                    {
                        string refreshPath = Path.Combine(AppConstants.SignalFolder, AppConstants.SignalFileRefresh);
                        Directory.CreateDirectory(AppConstants.SignalFolder);
                        File.WriteAllText(refreshPath, updated.ToString(), Encoding.GetEncoding(1250));
                    }
                    catch (Exception refEx)
                    {
                        _logger.Log("refresh.cmd zapis blad: " + refEx.Message);
                    }
                }

                // Post-sync: sprawdz czy .info nadal czeka na numer KSeF
                int stillProcessing = 0;
                // Files moved to ERROR were deleted, so the existence check drops them. Only files
                // that still exist and are not OK are counted as waiting.
                foreach (string procFile in processingFiles)
                {
                    try
                    {
                        if (!File.Exists(procFile)) continue; // Plik zniknal = zaktualizowano lub przeniesiono
                        Dictionary<string, string> pInfo = _fileService.ReadInfoFile(procFile);
                        string pStatus = pInfo.ContainsKey("STATUS") ? pInfo["STATUS"] : "";
                        if (pStatus == "OK") continue; // Juz zaktualizowano

                        stillProcessing++;
                    }
                    catch { }
                }
                if (stillProcessing > 0)
                    _logger.Log("Processing: " + stillProcessing + " faktur nadal czeka na numer KSeF (retry przy nastepnym sync)");
            }
            catch (Exception ex) { _logger.Log("BŁĄD CheckProcessing: " + ex.Message); }
        }

        // Zwraca wszystkie foldery bazowe do skanowania PROCESSING:
        // - folder biezacego profilu
        // - bez profilu: folder per-NIP z domyslnego ksef_config.ini (jesli istnieje)
        // - z profilem: folder domyslny (jesli istnieje)
        private List<string> ResolveAllProcessingBaseFolders()
        {
            // The primary folder falls back to AppConstants.BaseFolder when the config gives none
            // or a blank value. An extra folder is added only when it is not already listed
            // (compared case-insensitively) and its out\info folder exists. On an exception, the
            // folders collected so far are returned.
            List<string> list = new List<string>();
            try
            {
                string currentNip = AppState.Instance.CurrentProfileNIP ?? "";
                Dictionary<string, string> folders = _configService.GetFoldersForNIP(currentNip);
                string primaryBase = folders.ContainsKey("BaseFolder") ? folders["BaseFolder"] : AppConstants.BaseFolder;
                if (string.IsNullOrWhiteSpace(primaryBase)) primaryBase = AppConstants.BaseFolder;
                list.Add(primaryBase);

                if (string.IsNullOrWhiteSpace(currentNip))
                {
                    string defaultConfigPath = AppConstants.ConfigFile;
                    string defaultNipRaw = IniFileHelper.ReadValue(AppConstants.ConfigSection, "NIP", "", defaultConfigPath);
                    string defaultNip = NipValidator.NormalizeNIP(defaultNipRaw);
                    // Only a normalized NIP of exactly 10 characters leads to a per-NIP folder;
                    // any other length adds nothing.
                    if (defaultNip.Length == 10)
                    {
                        string perNipFolder = Path.Combine(AppConstants.BaseFolder, defaultNip);
                        if (list.FindIndex(x => string.Equals(x, perNipFolder, StringComparison.OrdinalIgnoreCase)) < 0)
                        {
                            string perNipInfoPath = Path.Combine(perNipFolder, "out", "info");
                            if (Directory.Exists(perNipInfoPath)) list.Add(perNipFolder);
                        }
                    }
                }
                else
                {
                    string defaultBase = AppConstants.BaseFolder;
                    if (list.FindIndex(x => string.Equals(x, defaultBase, StringComparison.OrdinalIgnoreCase)) < 0)
                    {
                        string defaultInfoPath = Path.Combine(defaultBase, "out", "info");
                        if (Directory.Exists(defaultInfoPath)) list.Add(defaultBase);
                    }
                }
            }
            catch { }
            return list;
        }

        private static bool HasInfoFiles(string infoPath)
        {
            try
            {
                if (string.IsNullOrEmpty(infoPath) || !Directory.Exists(infoPath)) return false;
                return Directory.GetFiles(infoPath, "*.info").Length != 0;
            }
            catch
            {
                return false;
            }
        }

        // Auto-recovery brakujacych plikow .info: dla .xml bez .info i bez .error odtworz wpis PROCESSING
        // na podstawie processing_index.txt
        private void RecoverMissingInfoFiles(string baseFolder)
        {
            try
            {
                string outPath      = Path.Combine(baseFolder, "out");
                string infoPath     = Path.Combine(outPath, "info");
                string xmlErrPath   = Path.Combine(outPath, "error");
                string indexPath    = Path.Combine(infoPath, "processing_index.txt");

                // Without an out folder or an index file there is nothing to rebuild from, so the
                // method returns before creating any folder.
                if (!Directory.Exists(outPath) || !File.Exists(indexPath)) return;
                Directory.CreateDirectory(infoPath);

                Dictionary<string, string[]> procIndex = LoadProcessingIndex(indexPath);
                if (procIndex.Count == 0) return;

                int recovered = 0;
                // Only XML files directly in out are considered; archived XMLs are never given a
                // new .info.
                foreach (string xml in Directory.GetFiles(outPath, "*.xml", SearchOption.TopDirectoryOnly))
                {
                    string baseName = Path.GetFileNameWithoutExtension(xml);
                    string expectedInfo = Path.Combine(infoPath, baseName + ".info");
                    string expectedErr  = Path.Combine(xmlErrPath, baseName + ".error");

                    // Together with the next check, this means any .info file that exists,
                    // complete or not, is never overwritten here.
                    if (_fileService.IsInfoFileComplete(expectedInfo)) continue;
                    if (File.Exists(expectedInfo)) continue;      // plik istnieje ale niekompletny
                    if (File.Exists(expectedErr)) continue;       // ma error - nie ruszaj
                    if (!procIndex.ContainsKey(baseName)) continue;

                    // The index fields are 0 base name, 1 session reference, 2 invoice reference
                    // and 3 invoice number. An entry without a session reference is skipped,
                    // because it could never be polled.
                    string[] entry = procIndex[baseName];
                    string sessionRef  = entry.Length > 1 ? entry[1] : "";
                    string invoiceRef  = entry.Length > 2 ? entry[2] : "";
                    string invoiceNum  = entry.Length > 3 ? entry[3] : "";
                    if (string.IsNullOrEmpty(sessionRef)) continue;

                    // The rebuilt entry has status PROCESSING, code 150 and an empty KSeF number
                    // and dates, so the main scan can poll it through its session in the same
                    // pass.
                    _fileService.WriteInfoFile(infoPath, baseName,
                        "PROCESSING", "150", "Odtworzono brakujacy plik .info",
                        invoiceNum, invoiceRef, "", sessionRef, "", "");
                    recovered++;
                }
                if (recovered > 0)
                    _logger.Log("Processing: Odtworzono " + recovered + " brakujacych plikow .info");
            }
            catch (Exception ex)
            {
                _logger.Log("BLAD RecoverMissingInfoFiles: " + ex.Message);
            }
        }

        // Auto-recovery split-brain statusu: .info ma PROCESSING (lub ERROR+TIMEOUT) bez numeru KSeF,
        // a odpowiadajacy .error z kodem 440 zawiera numer KSeF - aktualizuj .info na OK.
        private void ReconcileSplitBrainStatuses(string baseFolder)
        {
            try
            {
                string infoPath     = Path.Combine(baseFolder, "out", "info");
                string errorPath    = Path.Combine(baseFolder, "out", "error");
                string archivePath  = Path.Combine(baseFolder, "out", "archive");
                if (!Directory.Exists(infoPath)) return;

                int fixedCount = 0;
                foreach (string infoFile in Directory.GetFiles(infoPath, "*.info"))
                {
                    Dictionary<string, string> info;
                    if (!TryReadInfoFile(infoFile, out info)) continue;
                    string status      = info.ContainsKey("STATUS") ? info["STATUS"] : "";
                    string ksefNumber  = info.ContainsKey("KSEF_NUMBER") ? info["KSEF_NUMBER"] : "";
                    string statusCode  = info.ContainsKey("STATUS_CODE") ? info["STATUS_CODE"] : "";

                    // Example: STATUS=ERROR with STATUS_CODE=TIMEOUT and no KSEF_NUMBER is a
                    // candidate. STATUS=ERROR with code 500 is skipped, and so is any entry that
                    // already has KSEF_NUMBER.
                    if (!(status == "PROCESSING" || (status == "ERROR" && statusCode == "TIMEOUT")) || !string.IsNullOrEmpty(ksefNumber))
                        continue;

                    string baseName = Path.GetFileNameWithoutExtension(infoFile);
                    List<string> searchPaths = new List<string>();
                    // The candidate error files are searched in this order: out\error,
                    // out\archive, then the per-NIP and default error folders added below.
                    searchPaths.Add(Path.Combine(errorPath, baseName + ".error"));
                    searchPaths.Add(Path.Combine(archivePath, baseName + ".error"));

                    // Dodatkowo folder per-NIP oraz folder domyslny
                    string sourceNip = "";
                    // The extra paths come from the scanned tree, not from the NIP typed in the
                    // form: a per-NIP folder is named by its NIP, and the default folder, which has
                    // none, is searched alone.
                    if (string.Equals(Path.GetDirectoryName(baseFolder), AppConstants.BaseFolder, StringComparison.OrdinalIgnoreCase))
                        sourceNip = Path.GetFileName(baseFolder);
                    // Example: for baseFolder BaseFolder\<nip>, sourceNip is <nip>, the per-NIP
                    // path equals the first candidate and is not added twice, and
                    // BaseFolder\out\error is added. For baseFolder equal to BaseFolder itself,
                    // its parent is compared, so sourceNip stays empty and only the two local
                    // paths are searched.
                    if (!string.IsNullOrEmpty(sourceNip))
                    {
                        string perNipError = Path.Combine(AppConstants.BaseFolder, sourceNip, "out", "error", baseName + ".error");
                        string defaultError = Path.Combine(AppConstants.BaseFolder, "out", "error", baseName + ".error");
                        if (!searchPaths.Contains(perNipError)) searchPaths.Add(perNipError);
                        if (!searchPaths.Contains(defaultError)) searchPaths.Add(defaultError);
                    }
                    string foundKsef = "";
                    foreach (string cand in searchPaths)
                    {
                        Dictionary<string, string> err;
                        if (!File.Exists(cand) || !TryReadInfoFile(cand, out err)) continue;

                        // .error files are parsed with the same key=value reader. ERROR_CODE is
                        // preferred over STATUS_CODE, and the text is taken from ERROR_DETAILS,
                        // then STATUS_DETAILS, then ERROR_MESSAGE.
                        string errorCode = err.ContainsKey("ERROR_CODE") ? err["ERROR_CODE"] : (err.ContainsKey("STATUS_CODE") ? err["STATUS_CODE"] : "");
                        if (errorCode != "440") continue;

                        foundKsef = ExtractKsefNumberFromErrorDetails(
                            err.ContainsKey("ERROR_DETAILS") ? err["ERROR_DETAILS"] : (err.ContainsKey("STATUS_DETAILS") ? err["STATUS_DETAILS"] : (err.ContainsKey("ERROR_MESSAGE") ? err["ERROR_MESSAGE"] : "")));
                        // The first candidate that yields a number longer than 10 characters wins;
                        // shorter results keep the search going.
                        if (!string.IsNullOrEmpty(foundKsef) && foundKsef.Length > 10) break;
                    }
                    if (!string.IsNullOrEmpty(foundKsef) && foundKsef.Length > 10)
                    {
                        string invoiceNumber = info.ContainsKey("INVOICE_NUMBER") ? info["INVOICE_NUMBER"] : "";
                        string invoiceRef    = info.ContainsKey("INVOICE_REF") ? info["INVOICE_REF"] : "";
                        string sessionRef    = info.ContainsKey("SESSION_REF") ? info["SESSION_REF"] : "";
                        string acqDate       = info.ContainsKey("ACQUISITION_DATE") ? info["ACQUISITION_DATE"] : "";
                        string invDate       = info.ContainsKey("INVOICING_DATE") ? info["INVOICING_DATE"] : "";

                        // Invoice number, references, session and dates are carried over from the
                        // old .info; only the status fields and the KSeF number change.
                        _fileService.WriteInfoFile(infoPath, baseName,
                            "OK", "200", "Faktura odzyskana (duplikat)",
                            invoiceNumber, invoiceRef, foundKsef, sessionRef, acqDate, invDate);

                        // Cleanup: usun wszystkie stare pliki .error tej faktury
                        foreach (string errFile in searchPaths)
                        {
                            // Every candidate path is removed, including the default folder's
                            // error file of the same base name, so no stale error remains for this
                            // invoice.
                            try { if (File.Exists(errFile)) File.Delete(errFile); } catch { }
                        }
                        // The info folder is passed here, as in the main loop, because
                        // processing_index.txt lives in out\info.
                        PruneProcessingIndexEntry(infoPath, baseName);
                        fixedCount++;
                        _logger.Log("Processing RECOVERY 440: " + baseName + " -> KSeF: " + foundKsef);
                    }
                }

                if (fixedCount > 0)
                    _logger.Log("Processing: Recovery 440 zakonczony, odzyskano " + fixedCount + " faktur");
            }
            catch (Exception ex)
            {
                _logger.Log("BLAD ReconcileSplitBrainStatuses: " + ex.Message);
            }
        }

        // Wyciagnij numer KSeF z wiadomosci bledu 440 (tekst po "KSeF: ")
        private static string ExtractKsefNumberFromErrorDetails(string details)
        {
            // The marker search ignores case, and 6 is the length of "KSeF: ". Example: "Duplikat.
            // KSeF: ABC123 w sesji" leaves "ABC123 w sesji", which is cut at the first space to
            // "ABC123". Without the marker the result is "".
            if (string.IsNullOrEmpty(details)) return "";
            int idx = details.IndexOf("KSeF: ", StringComparison.OrdinalIgnoreCase);
            if (idx < 0) return "";
            string rest = details.Substring(idx + 6);
            int spaceIdx = rest.IndexOf(' ');
            if (spaceIdx > 0) rest = rest.Substring(0, spaceIdx);
            return rest.Trim();
        }

        // Wczytaj processing_index.txt: dict<baseName, pierwsze 4 pola linii rozdzielone '|'>
        private static Dictionary<string, string[]> LoadProcessingIndex(string indexPath)
        {
            var result = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            string[] lines;
            // An unreadable index gives an empty dictionary, which makes RecoverMissingInfoFiles
            // return without changes.
            try { lines = File.ReadAllLines(indexPath, Encoding.GetEncoding(1250)); }
            catch { return result; }
            foreach (string raw in lines)
            {
                // Example: "INV_1 | S-REF | I-REF" becomes key INV_1 with the entry ["INV_1",
                // "S-REF", "I-REF", ""]. Fields past the fourth are ignored. Base names are
                // matched without regard to case, and when a name appears twice the last line
                // wins.
                string line = (raw ?? "").Trim();
                if (line.Length == 0) continue;
                var parts = line.Split('|');
                if (parts.Length < 1) continue;
                string baseName = parts[0].Trim();
                if (string.IsNullOrEmpty(baseName)) continue;
                string[] entry = new string[4];
                for (int k = 0; k < 4; k++)
                    entry[k] = k < parts.Length ? (parts[k] ?? "").Trim() : "";
                result[baseName] = entry;
            }
            return result;
        }

        private bool TryReadInfoFile(string filePath, out Dictionary<string, string> info)
        {
            // Returns true with an empty dictionary when the reader returns null, and false only
            // when it throws. Callers therefore see every missing key as "".
            info = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                Dictionary<string, string> parsed = _fileService.ReadInfoFile(filePath);
                if (parsed != null) info = parsed;
                return true;
            }
            catch
            {
                return false;
            }
        }
        // --- Invoice number normalization: remove / - _ . space \ and compare case-insensitive ---
        private static string NormalizeInvoiceNumber(string s)
        {
            // Example: "FV/12/A" and "fv-12 a" both become "fv12a", so numbers formatted
            // differently by the server and by the XML still match.
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                if (c == '/' || c == '-' || c == '_' || c == '.' || c == ' ' || c == '\\') continue;
                sb.Append(char.ToLowerInvariant(c));
            }
            return sb.ToString();
        }
        private static bool InvoiceNumbersEqual(string a, string b)
        {
            // Null and empty both normalize to "", so two missing numbers compare equal, and a
            // file whose number is still empty can match a row whose invoiceNumber is empty.
            return NormalizeInvoiceNumber(a) == NormalizeInvoiceNumber(b);
        }
    }
}
