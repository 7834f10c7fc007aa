/*
 * Drives the session side of the KSeF API. SendBatchInvoices packs XML invoices into a ZIP,
 * encrypts it with a fresh AES key, opens a batch session, uploads the encrypted file and closes
 * the session. The query methods fetch session status, invoice lists, failed invoices,
 * single-invoice status and UPO documents. All of them read BaseUrl and AccessToken from the
 * shared AppState.Instance.Config, and most GETs go through GetWithAuthRecovery, which retries
 * once after AuthService renews the token. GetUPOFallback finds an invoice's session with
 * FindSessionForInvoice, which lists recent sessions and searches each one's invoice list, and
 * then downloads the UPO by session and KSeF number.
 */
using KSeFClient.Infrastructure;
using KSeFClient.Models;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using KSeFClient.Constants;

namespace KSeFClient.Services
{
    public class KSeFSessionService
    {
        private readonly KSeFHttpClient _http;
        private readonly KSeFCryptoService _crypto;
        private readonly Logger _logger;

        // Guard against repeated 401 retries: after a failed recovery a short cooldown
        // is used so the caller gets a fast failure instead of calling /auth/* again.
        private DateTime _authRecoveryBlockedUntil = DateTime.MinValue;

        public KSeFSessionService(KSeFHttpClient http, KSeFCryptoService crypto, Logger logger)
        {
            _http = http;
            _crypto = crypto;
            _logger = logger;
        }

        /// <summary>
        /// Optional and assigned after construction; while it is null, a 401 is returned to the
        /// caller with no renewal attempt, both here and in SendBatchInvoices.
        /// </summary>
        public KSeFAuthService AuthService { get; set; }

        // Central GET with one-time re-authentication on HTTP 401.
        private HttpResult GetWithAuthRecovery(string url, string context)
        {
            // The retry below reads config.AccessToken again from this same shared object, so it
            // sends whatever token is stored there once EnsureTokenValid returns.
            KSeFConfig config = AppState.Instance.Config;
            HttpResult r = _http.Get(url, config.AccessToken);
            // Recovery happens at most once per call, only for a 401, only when AuthService is
            // set, and only after the cooldown has passed; any other status is returned unchanged.
            if (r.StatusCode == 401 && AuthService != null && DateTime.Now >= _authRecoveryBlockedUntil)
            {
                _logger.Log(context + ": HTTP 401 - odzyskiwanie sesji...");
                // Setting TokenExpiry to MinValue marks the stored token as expired in the shared
                // config before EnsureTokenValid runs, because the server has just rejected it
                // whatever its local expiry says.
                config.TokenExpiry = DateTime.MinValue;
                if (AuthService.EnsureTokenValid(context))
                {
                    // The retried result replaces r even if it is another 401; no second recovery
                    // is attempted within the same call.
                    r = _http.Get(url, config.AccessToken);
                    _logger.Log(context + ": Retry - HTTP " + r.StatusCode);
                }
                else
                {
                    // Backoff: if recovery fails, we should not hammer /auth/* for the next ~60s.
                    _authRecoveryBlockedUntil = DateTime.Now.AddMinutes(1);
                }
            }
            return r;
        }

        // ---------------------------------------------------------------
        // WYSYLANIE PACZKI (BATCH)
        // ---------------------------------------------------------------

        // POST /sessions/batch -> upload parts -> POST /sessions/batch/{ref}/close
        public BatchSessionResult SendBatchInvoices(List<string> xmlContents, List<string> fileNames)
        {
            // Every failure path returns this object with Success still false and ErrorCode and
            // ErrorMessage set; the finally block still runs on those early returns and removes
            // the temporary files.
            BatchSessionResult result = new BatchSessionResult();
            // Declared outside the try so the finally block can delete whatever paths were
            // assigned before a failure.
            string tempDir = "";
            string zipPath = "";
            try
            {
                KSeFConfig config = AppState.Instance.Config;
                // The timestamp has one-second resolution and names both the work folder and the
                // ZIP, e.g. KSeF_Temp_20250115093000 and KSeF_Batch_20250115093000.zip in the
                // system temp directory.
                string ts = DateTime.Now.ToString("yyyyMMddHHmmss");
                tempDir = Path.Combine(Path.GetTempPath(), "KSeF_Temp_" + ts);
                zipPath = Path.Combine(Path.GetTempPath(), "KSeF_Batch_" + ts + ".zip");

                Directory.CreateDirectory(tempDir);

                // 1. Zapisz pliki XML do katalogu tymczasowego
                for (int i = 0; i < xmlContents.Count; i++)
                {
                    // File names come from position only: item 0 becomes faktura0001.xml and item
                    // 11 becomes faktura0012.xml.
                    string fileName = "faktura" + (i + 1).ToString("D4") + ".xml";
                    string filePath = Path.Combine(tempDir, fileName);
                    // UTF8Encoding(false) writes the XML as UTF-8 without a byte-order mark.
                    File.WriteAllText(filePath, xmlContents[i], new UTF8Encoding(false));
                }

                // 2. Utwórz ZIP
                if (File.Exists(zipPath))
                {
                    File.Delete(zipPath);
                }
                // CreateFromDirectory fails when the target file already exists, which is why any
                // leftover ZIP is deleted first; includeBaseDirectory false puts the XML files at
                // the ZIP root.
                System.IO.Compression.ZipFile.CreateFromDirectory(tempDir, zipPath,
                    System.IO.Compression.CompressionLevel.Optimal, false);
                _logger.Log("Batch: Utworzono ZIP: " + zipPath);

                // 3. Odczytaj ZIP i oblicz rozmiar + hash
                byte[] zipData = File.ReadAllBytes(zipPath);
                _logger.Log("Batch: Rozmiar ZIP: " + zipData.Length + " bajtow");

                // This hash covers the plain ZIP and goes into batchFile.fileHash; the encrypted
                // bytes get their own hash below for the single file part.
                string zipFileHash = _crypto.ComputeSHA256Base64(zipData);

                // 4. Wygeneruj klucze szyfrowania
                byte[] aesKey = KSeFCryptoService.GenerateRandomBytes(32);
                // 32 random bytes form the AES-256 key and 16 bytes the CBC IV, and both are
                // generated anew for each batch.
                byte[] iv = KSeFCryptoService.GenerateRandomBytes(16);

                // 5. Zaszyfruj ZIP AES-256-CBC
                byte[] encryptedZip = _crypto.AES_CBC_Encrypt(zipData, aesKey, iv);
                // A null or empty ciphertext counts as an encryption failure and ends the send
                // before any HTTP call is made.
                if (encryptedZip == null || encryptedZip.Length == 0)
                {
                    result.ErrorCode = "ENCRYPT_ERROR";
                    result.ErrorMessage = "Nie udało się zaszyfrować paczki ZIP";
                    return result;
                }
                _logger.Log("Batch: Zaszyfrowano ZIP: " + encryptedZip.Length + " bajtow");

                // Hash zaszyfrowanej zawartości
                string encryptedFileHash = _crypto.ComputeSHA256Base64(encryptedZip);

                // 6. Zaszyfruj klucz AES RSA-OAEP
                string encryptedKey = _crypto.EncryptAESKeyWithRSA(aesKey);
                // The AES key is sent only in RSA-encrypted form; an empty result stops the send
                // before the session is opened.
                if (string.IsNullOrEmpty(encryptedKey))
                {
                    result.ErrorCode = "ENCRYPT_KEY_ERROR";
                    result.ErrorMessage = "Nie udało się zaszyfrować klucza AES";
                    return result;
                }

                // 7. Zakoduj IV
                string initializationVector = Convert.ToBase64String(iv);

                // 8. POST /sessions/batch (schema 1-0E)
                string openJson = "{\"formCode\":{\"systemCode\":\"FA (3)\",\"schemaVersion\":\"1-0E\",\"value\":\"FA\"}," +
                    "\"batchFile\":{\"fileSize\":" + zipData.Length +
                    ",\"fileHash\":\"" + zipFileHash + "\"" +
                    ",\"fileParts\":[{\"ordinalNumber\":1" +
                    ",\"fileSize\":" + encryptedZip.Length +
                    ",\"fileHash\":\"" + encryptedFileHash + "\"}]}," +
                    "\"encryption\":{\"encryptedSymmetricKey\":\"" + encryptedKey + "\"" +
                    ",\"initializationVector\":\"" + initializationVector + "\"}}";

                // openJson declares the whole encrypted ZIP as one part (ordinalNumber 1).
                // batchFile carries the size and hash of the plain ZIP, the part carries those of
                // the encrypted bytes, and encryption carries the wrapped key and the Base64 IV.
                string batchUrl = config.BaseUrl + ApiEndpoints.SessionsBatch;
                HttpResult openRes = _http.PostJson(batchUrl, openJson, config.AccessToken);

                // Retry przy 401 (sesja wygasla w trakcie - auto-odnowienie tokena):
                if (openRes.StatusCode == 401 && AuthService != null)
                {
                    // This is the same single-retry recovery as GetWithAuthRecovery but for the
                    // POST; the cooldown field is neither checked nor set here.
                    _logger.Log("Batch: HTTP 401 - odzyskiwanie sesji...");
                    config.TokenExpiry = DateTime.MinValue;
                    if (AuthService.EnsureTokenValid("Batch"))
                    {
                        _logger.Log("Batch: Token odnowiony - ponawiam POST /sessions/batch...");
                        openRes = _http.PostJson(batchUrl, openJson, config.AccessToken);
                        _logger.Log("Batch: Retry - HTTP " + openRes.StatusCode);
                    }
                    else
                    {
                        _logger.Log("Batch: 401 - nie udalo sie odnowic tokena, przerywam wysylke");
                    }
                }

                // Only 201 counts as an opened session. Any other code is reported as a failure,
                // with the API's exception description when the body contains one and the raw body
                // otherwise.
                if (!openRes.Success || openRes.StatusCode != 201)
                {
                    KSeFExceptionInfo exInfo = JsonHelper.ParseException(openRes.Body, openRes.StatusCode);
                    // ErrorCode holds the HTTP status as text, e.g. "400".
                    result.ErrorCode = openRes.StatusCode.ToString();
                    result.ErrorMessage = exInfo.HasException ? exInfo.ExceptionDescription : openRes.Body;
                    _logger.Error("Batch: POST /sessions/batch HTTP " + openRes.StatusCode + ": " + result.ErrorMessage);
                    return result;
                }

                var openDict = JsonHelper.Parse(openRes.Body);
                // The reference is read from referenceNumber, with sessionReferenceNumber as the
                // fallback; it can still be empty, and that later makes Success false.
                result.SessionRef = JsonHelper.GetString(openDict, "referenceNumber");
                if (string.IsNullOrEmpty(result.SessionRef))
                {
                    result.SessionRef = JsonHelper.GetString(openDict, "sessionReferenceNumber");
                }
                _logger.Log("Batch: Sesja utworzona: " + result.SessionRef);

                // 9. Pobierz URL do uploadu (może być w partList lub jako bezpośredni URL)
                string uploadUrl = ExtractUploadUrl(openRes.Body);
                string uploadMethod = ExtractUploadMethod(openRes.Body);

                // The URL comes from a text scan of the raw body. If none is found, the session
                // has already been opened, but the method stops with NO_UPLOAD_URL.
                if (string.IsNullOrEmpty(uploadUrl))
                {
                    result.ErrorCode = "NO_UPLOAD_URL";
                    result.ErrorMessage = "Brak URL do uploadu w odpowiedzi API";
                    _logger.Error("Batch: Brak URL do uploadu w odpowiedzi: " + openRes.Body);
                    return result;
                }

                _logger.Log("Batch: Upload URL uzyskany, metoda: " + uploadMethod);

                // 10. Wyslij zaszyfrowany ZIP na otrzymany URL
                _logger.Log("Batch: Wysylanie zaszyfrowanego ZIP (" + encryptedZip.Length + " bajtow)...");
                // Only the encrypted bytes are sent to the returned URL, and no access token is
                // passed with them.
                HttpResult uploadRes = _http.PutBytes(uploadUrl, encryptedZip);

                if (!uploadRes.Success)
                {
                    result.ErrorCode = "UPLOAD_ERROR";
                    result.ErrorMessage = "Błąd uploadu do Azure: HTTP " + uploadRes.StatusCode + " " + uploadRes.ErrorMessage;
                    _logger.Error("Batch: Upload failed: " + result.ErrorMessage);
                    return result;
                }
                _logger.Log("Batch: Upload OK (HTTP " + uploadRes.StatusCode + ")");

                // 11. Zamknij sesję - KSeF zbuduje finalny ZIP z czesci i przetworzy
                string closeUrl = config.BaseUrl + ApiEndpoints.SessionsBatchClose.Replace("{sessionRef}", result.SessionRef);
                // The close URL fills {sessionRef} in the endpoint template; the close is an
                // empty-body POST carrying the access token.
                HttpResult closeRes = _http.PostEmpty(closeUrl, config.AccessToken);
                // A failed close is only logged, and the method still reports success when a
                // session reference was obtained.
                if (!closeRes.Success)
                {
                    _logger.Log("Batch: UWAGA - zamkniecie sesji HTTP " + closeRes.StatusCode + " (kontynuuje - przetwarzanie moze trwac)");
                }
                else
                {
                    _logger.Log("Batch: Sesja zamknieta");
                }

                AppState.Instance.Config.SessionId = ""; // Sesja wsadowa zamykana natychmiast
                // Reaching this line means the open and the upload succeeded, so success depends
                // only on having a session reference.
                result.Success = !string.IsNullOrEmpty(result.SessionRef);
                if (result.Success)
                {
                    _logger.Log("Batch: Paczka wyslana! Sesja: " + result.SessionRef + " (" + xmlContents.Count + " faktur)");
                }
            }
            catch (Exception ex)
            {
                // Any exception, including file I/O in the temp directory, ends here with
                // INTERNAL_ERROR and the exception text.
                result.ErrorCode = "INTERNAL_ERROR";
                result.ErrorMessage = ex.Message;
                _logger.Error("SendBatchInvoices: " + ex.Message);
            }
            finally
            {
                try
                {
                    // Cleanup errors are swallowed so that they cannot replace the result being
                    // returned.
                    if (!string.IsNullOrEmpty(tempDir) && Directory.Exists(tempDir))
                    {
                        Directory.Delete(tempDir, true);
                    }
                    if (!string.IsNullOrEmpty(zipPath) && File.Exists(zipPath))
                    {
                        File.Delete(zipPath);
                    }
                }
                catch
                {
                }
            }
            return result;
        }

        /// <summary>
        /// Finds the first "url" key anywhere in the raw JSON, nested or not, then the first
        /// http(s):// after its colon, and returns the text up to the next double quote. A missing
        /// key, colon, scheme or closing quote gives an empty string, and so does a null body
        /// through the catch.
        /// </summary>
        private string ExtractUploadUrl(string responseJson)
        {
            try
            {
                int keyIdx = responseJson.IndexOf("\"url\"", StringComparison.Ordinal);
                if (keyIdx < 0) return "";
                // keyIdx + 4 points at the closing quote of the five-character "url", so the colon
                // search begins just before the colon.
                int colonIdx = responseJson.IndexOf(':', keyIdx + 4);
                if (colonIdx < 0) return "";
                int startIdx = responseJson.IndexOf("https://", colonIdx, StringComparison.Ordinal);
                if (startIdx < 0)
                    startIdx = responseJson.IndexOf("http://", colonIdx, StringComparison.Ordinal);
                if (startIdx < 0) return "";
                int endQuote = responseJson.IndexOf('"', startIdx);
                if (endQuote < 0) return "";
                return responseJson.Substring(startIdx, endQuote - startIdx);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Reads a top-level method field and upper-cases it, e.g. "put" becomes "PUT"; a missing
        /// field or a parse failure gives "PUT".
        /// </summary>
        private string ExtractUploadMethod(string responseJson)
        {
            try
            {
                string method = JsonHelper.GetString(JsonHelper.Parse(responseJson), "method");
                return string.IsNullOrEmpty(method) ? "PUT" : method.ToUpperInvariant();
            }
            catch
            {
                return "PUT";
            }
        }

        // ---------------------------------------------------------------
        // POBIERANIE STATUSU SESJI
        // ---------------------------------------------------------------
        public string GetSessionStatus(string sessionRef)
        {
            // Unlike the other getters, this returns the response body even when the request
            // failed, so a caller can receive error JSON; only a null body or an exception yields
            // an empty string.
            try
            {
                // sessionRef is appended directly to the SessionsStatus endpoint without URL
                // escaping.
                string url = AppState.Instance.Config.BaseUrl + ApiEndpoints.SessionsStatus + sessionRef;
                HttpResult res = GetWithAuthRecovery(url, "GetSessionStatus");
                if (!res.Success)
                {
                    _logger.Error("GetSessionStatus HTTP " + res.StatusCode + ": " + res.Body);
                }
                return res.Body != null ? res.Body : "";
            }
            catch (Exception ex)
            {
                _logger.Error("GetSessionStatus: " + ex.Message);
                return "";
            }
        }

        // ---------------------------------------------------------------
        // POBIERANIE UPO FAKTUR W SESJI
        // ---------------------------------------------------------------
        public string GetSessionInvoices(string sessionRef)
        {
            try
            {
                // The URL is the status endpoint, then sessionRef, then the SessionInvoices
                // suffix. A failure is logged and yields an empty string, which
                // FindSessionForInvoice treats as a reason to skip that session.
                string url = AppState.Instance.Config.BaseUrl + ApiEndpoints.SessionsStatus + sessionRef + ApiEndpoints.SessionInvoices;
                HttpResult res = GetWithAuthRecovery(url, "GetSessionInvoices");
                if (!res.Success)
                {
                    _logger.Error("GetSessionInvoices HTTP " + res.StatusCode + ": " + res.Body);
                }
                return res.Success ? res.Body : "";
            }
            catch (Exception ex)
            {
                _logger.Error("GetSessionInvoices: " + ex.Message);
                return "";
            }
        }

        // ---------------------------------------------------------------
        // POBIERANIE FAKTUR WADLIWYCH W SESJI
        // ---------------------------------------------------------------
        public string GetFailedInvoices(string sessionRef)
        {
            try
            {
                // Uses the same URL shape as GetSessionInvoices but with the SessionInvoicesFailed
                // suffix; failures return an empty string.
                string url = AppState.Instance.Config.BaseUrl + ApiEndpoints.SessionsStatus + sessionRef + ApiEndpoints.SessionInvoicesFailed;
                HttpResult res = GetWithAuthRecovery(url, "GetFailedInvoices");
                if (!res.Success)
                {
                    _logger.Error("GetFailedInvoices HTTP " + res.StatusCode + ": " + res.Body);
                }
                return res.Success ? res.Body : "";
            }
            catch (Exception ex)
            {
                _logger.Error("GetFailedInvoices: " + ex.Message);
                return "";
            }
        }

        public string GetSessionInvoiceByRef(string sessionRef, string invoiceRef)
        {
            try
            {
                // Blank or whitespace-only references return an empty string without sending a
                // request.
                if (string.IsNullOrWhiteSpace(sessionRef) || string.IsNullOrWhiteSpace(invoiceRef))
                {
                    return "";
                }

                KSeFConfig config = AppState.Instance.Config;
                // The path is written out here rather than taken from ApiEndpoints, and both
                // references are escaped with Uri.EscapeDataString, unlike the other session URLs.
                string url = config.BaseUrl
                    + "/sessions/"
                    + Uri.EscapeDataString(sessionRef)
                    + "/invoices/"
                    + Uri.EscapeDataString(invoiceRef);

                HttpResult res = GetWithAuthRecovery(url, "GetSessionInvoiceByRef");
                if (!res.Success)
                {
                    _logger.Error("GetSessionInvoiceByRef HTTP " + res.StatusCode + ": " + res.Body);
                }
                return res.Success ? res.Body : "";
            }
            catch (Exception ex)
            {
                _logger.Error("GetSessionInvoiceByRef: " + ex.Message);
                return "";
            }
        }

        // ---------------------------------------------------------------
        // BUDOWANIE CACHE FAKTUR SESJI (dla szybkiego dostepu do UPO)
        // ---------------------------------------------------------------
        public void BuildInvoiceCache(string sessionRef, string invoicesJson)
        {
            // Reads invoicesJson as a top-level JSON array. Each object becomes one cache entry
            // with its ksefReferenceNumber and upoUrl, tagged with sessionRef, and non-object
            // elements are skipped. A null array returns without touching the cache, and any
            // exception is only logged.
            try
            {
                List<SessionInvoiceCache> items = new List<SessionInvoiceCache>();
                System.Collections.ArrayList arr = JsonHelper.ParseArray(invoicesJson);
                if (arr == null) return;

                foreach (object obj in arr)
                {
                    var dict = obj as Dictionary<string, object>;
                    if (dict == null) continue;
                    items.Add(new SessionInvoiceCache
                    {
                        KsefNumber = JsonHelper.GetString(dict, "ksefReferenceNumber"),
                        SessionRef = sessionRef,
                        UpoUrl = JsonHelper.GetString(dict, "upoUrl")
                    });
                }
                // The collected list, which may be empty, is handed to the shared AppState cache.
                AppState.Instance.BuildCache(items);
                _logger.Log("Cache faktur zbudowany: " + items.Count + " pozycji");
            }
            catch (Exception ex)
            {
                _logger.Error("BuildInvoiceCache: " + ex.Message);
            }
        }

        public SessionInvoiceCache FindInCache(string ksefNumber)
        {
            // The lookup goes straight to the shared AppState cache filled by BuildInvoiceCache,
            // and no request is made.
            return AppState.Instance.FindInCache(ksefNumber);
        }

        // ---------------------------------------------------------------
        // LISTA SESJI (szukanie sesji dla faktury)
        // ---------------------------------------------------------------
        public string ListSessions(string sessionType, string dateFrom, string dateTo)
        {
            try
            {
                // sessionType is appended directly after the SessionsQuery endpoint, then one page
                // of up to 50 sessions is requested.
                string url = AppState.Instance.Config.BaseUrl + ApiEndpoints.SessionsQuery + sessionType + "&pageSize=50";
                // The date filter is added only when both bounds are present; if either is
                // missing, the listing is unfiltered.
                if (!string.IsNullOrEmpty(dateFrom) && !string.IsNullOrEmpty(dateTo))
                {
                    url += "&dateCreatedFrom=" + dateFrom + "&dateCreatedTo=" + dateTo;
                }
                HttpResult res = GetWithAuthRecovery(url, "ListSessions");
                return res.Success ? res.Body : "";
            }
            catch (Exception ex)
            {
                _logger.Error("ListSessions: " + ex.Message);
                return "";
            }
        }

        public string FindSessionForInvoice(string ksefNumber)
        {
            // Returns the reference of the first listed session whose invoice list contains the
            // KSeF number as a quoted string, searching Batch sessions before Online ones. It
            // returns an empty string on no match or on an exception, and each candidate session
            // costs one GetSessionInvoices request.
            try
            {
                _logger.Log("FindSessionForInvoice: Szukam sesji dla " + ksefNumber);

                // Proba 1: Szukaj sesji batch i online z filtrem na zakres daty numeru KSeF
                string dateFrom = "";
                string dateTo = "";

                // A date filter is derived only when eight characters follow the first dash and at
                // least one more comes after them. For ABC-20250115-XYZ, dashIdx is 3 and 16 > 12,
                // so datePart is 20250115, which gives 2025-01-15T00:00:00Z to
                // 2025-01-15T23:59:59Z.
                int dashIdx = ksefNumber.IndexOf('-');
                if (dashIdx > 0 && ksefNumber.Length > dashIdx + 9)
                {
                    string datePart = ksefNumber.Substring(dashIdx + 1, 8);
                    long dummy;
                    // If those eight characters do not parse as a number, both dates stay empty
                    // and ListSessions runs without a date filter.
                    if (long.TryParse(datePart, out dummy) && datePart.Length == 8)
                    {
                        string formattedDate = datePart.Substring(0, 4) + "-" + datePart.Substring(4, 2) + "-" + datePart.Substring(6, 2);
                        dateFrom = formattedDate + "T00:00:00Z";
                        dateTo = formattedDate + "T23:59:59Z";
                        _logger.Log("FindSessionForInvoice: Data z numeru KSeF: " + formattedDate);
                    }
                }

                string[] typesToTry = { "Batch", "Online" };
                // At most 20 sessions are examined per session type, which bounds the invoice-list
                // requests to 20 per type.
                int maxSessions = 20;

                foreach (string sessionType in typesToTry)
                {
                    _logger.Log("FindSessionForInvoice: Przeszukuje sesje typu " + sessionType);
                    string json = ListSessions(sessionType, dateFrom, dateTo);
                    if (string.IsNullOrEmpty(json)) continue;

                    var dict = JsonHelper.Parse(json);
                    if (dict == null) continue;

                    // Sessions are read from the sessions key, or from sessionList when sessions
                    // is absent.
                    ArrayList sessions = JsonHelper.GetArray(dict, "sessions");
                    if (sessions == null)
                        sessions = JsonHelper.GetArray(dict, "sessionList");

                    // FALLBACK: jesli nie ma pola sessions/sessionList, szukaj referenceNumber w calym JSON
                    if (sessions == null || sessions.Count == 0)
                    {
                        // The text-scan fallback applies the same 20-session limit and the same
                        // quoted-number match, and a miss moves on to the next session type.
                        string fallbackRef = ScanSessionsForInvoice(json, ksefNumber, maxSessions);
                        if (!string.IsNullOrEmpty(fallbackRef))
                            return fallbackRef;
                        continue;
                    }

                    int checkedCount = 0;
                    foreach (object s in sessions)
                    {
                        if (checkedCount >= maxSessions) break;
                        var session = s as Dictionary<string, object>;
                        if (session == null) continue;

                        string refNum = JsonHelper.GetString(session, "referenceNumber");
                        if (string.IsNullOrEmpty(refNum))
                            refNum = JsonHelper.GetString(session, "sessionReferenceNumber");
                        if (string.IsNullOrEmpty(refNum)) continue;

                        // Only entries with a reference count toward maxSessions; entries without
                        // one are skipped without using up the limit.
                        checkedCount++;

                        string invoicesJson = GetSessionInvoices(refNum);
                        if (string.IsNullOrEmpty(invoicesJson)) continue;

                        // Matching is a plain substring test on the raw invoice-list body, so the
                        // number must appear with its surrounding double quotes somewhere in it.
                        if (invoicesJson.Contains("\"" + ksefNumber + "\""))
                        {
                            _logger.Log("FindSessionForInvoice: Znaleziono w sesji " + refNum);
                            return refNum;
                        }
                    }
                }

                _logger.Log("FindSessionForInvoice: Nie znaleziono sesji dla " + ksefNumber);
            }
            catch (Exception ex)
            {
                _logger.Error("FindSessionForInvoice: " + ex.Message);
            }
            return "";
        }

        // ---------------------------------------------------------------
        // GET_UPO FALLBACK: pobiera UPO przez sesje gdy cache nie ma faktury
        // (np. sesja wsadowa trwala za dlugo, cache wyczyszczony, itp.)
        // ---------------------------------------------------------------
        public string GetUPOFallback(string ksefNumber)
        {
            // Chains FindSessionForInvoice and DownloadUpoContent. An empty result means either
            // that no session was found or that the UPO request returned nothing, and only the log
            // tells the two cases apart.
            try
            {
                _logger.Log("GetUPOFallback: Szukam sesji dla " + ksefNumber);
                string sessionRef = FindSessionForInvoice(ksefNumber);

                if (string.IsNullOrEmpty(sessionRef))
                {
                    _logger.Log("GetUPOFallback: Nie znaleziono sesji dla " + ksefNumber);
                    return "";
                }

                _logger.Log("GetUPOFallback: Znaleziono sesje " + sessionRef + ", pobieram UPO...");
                string upoXml = DownloadUpoContent(sessionRef, ksefNumber);

                if (!string.IsNullOrEmpty(upoXml))
                {
                    _logger.Log("GetUPOFallback: UPO pobrane OK dla " + ksefNumber + " (dlugosc: " + upoXml.Length + ")");
                }
                else
                {
                    _logger.Log("GetUPOFallback: UPO puste/niedostepne dla " + ksefNumber);
                }

                return upoXml;
            }
            catch (Exception ex)
            {
                _logger.Error("GetUPOFallback: " + ex.Message);
                return "";
            }
        }

        public string DownloadUpoContent(string sessionRef, string ksefNumber)
        {
            try
            {
                // The {sessionRef} and {ksefNumber} placeholders in the UpoByKsefNumber template
                // are filled without escaping, and the response body is returned as-is as the UPO
                // content.
                string url = AppState.Instance.Config.BaseUrl + ApiEndpoints.UpoByKsefNumber
                    .Replace("{sessionRef}", sessionRef)
                    .Replace("{ksefNumber}", ksefNumber);

                HttpResult res = GetWithAuthRecovery(url, "DownloadUpoContent");
                // A successful status with an empty body still counts as no UPO and yields an
                // empty string.
                if (res.Success && !string.IsNullOrEmpty(res.Body))
                {
                    _logger.Log("UPO pobrane przez sesję: " + ksefNumber);
                    return res.Body;
                }
                _logger.Log("DownloadUpoContent: brak UPO dla " + ksefNumber + " HTTP=" + res.StatusCode);
                return "";
            }
            catch (Exception ex)
            {
                _logger.Error("DownloadUpoContent: " + ex.Message);
                return "";
            }
        }

        // ---------------------------------------------------------------
        // STATUS FAKTURY W SESJI: GET /sessions/{ref}/invoices/{invoiceRef}
        // Zwraca status faktury w sesji (w tym upoDownloadUrl).
        // ---------------------------------------------------------------
        public SessionInvoiceStatusResult GetSessionInvoiceStatus(string sessionRef, string invoiceRef)
        {
            // Success stays false on every early return. HttpStatus is set once a request has been
            // made, so a caller can tell a 404 from a request that was never sent (HttpStatus 0).
            var result = new SessionInvoiceStatusResult();
            try
            {
                // Empty references return the default result without sending a request.
                if (string.IsNullOrEmpty(sessionRef) || string.IsNullOrEmpty(invoiceRef)) return result;

                string url = AppState.Instance.Config.BaseUrl + ApiEndpoints.SessionInvoiceStatus
                    .Replace("{sessionRef}", sessionRef)
                    .Replace("{invoiceRef}", invoiceRef);

                HttpResult res = GetWithAuthRecovery(url, "GetSessionInvoiceStatus");
                // The status is recorded before the success check so that failed calls still
                // expose their HTTP code.
                result.HttpStatus = res.StatusCode;
                if (!res.Success || string.IsNullOrEmpty(res.Body)) return result;

                var dict = JsonHelper.Parse(res.Body);
                if (dict == null) return result;

                var status = JsonHelper.GetDict(dict, "status");
                if (status != null)
                {
                    // status.code is preferred; when it is missing or 0, the top-level
                    // processingCode is used, and 0 remains if neither is present.
                    result.StatusCode = JsonHelper.GetInt(status, "code", 0);
                    result.StatusDescription = JsonHelper.GetString(status, "description");
                }
                if (result.StatusCode == 0)
                    result.StatusCode = JsonHelper.GetInt(dict, "processingCode", 0);

                result.UpoDownloadUrl = JsonHelper.GetString(dict, "upoDownloadUrl");
                // Success means only that a body was received and parsed; StatusCode can still be
                // 0 and UpoDownloadUrl empty.
                result.Success = true;
                return result;
            }
            catch (Exception ex)
            {
                _logger.Error("GetSessionInvoiceStatus: " + ex.Message);
                return result;
            }
        }

        /// <summary>
        /// Scans the session listing text for "referenceNumber" keys in order and checks each
        /// value's invoice list, returning the first session that contains the quoted KSeF number.
        /// Every key found counts toward maxSessions, even one with an empty value, and the scan
        /// stops early when a key, colon or quote is missing.
        /// </summary>
        private string ScanSessionsForInvoice(string sessionsJson, string ksefNumber, int maxSessions)
        {
            int searchFrom = 0;
            int scannedCount = 0;
            while (scannedCount < maxSessions)
            {
                int keyIdx = sessionsJson.IndexOf("\"referenceNumber\"", searchFrom, StringComparison.Ordinal);
                if (keyIdx < 0) break;
                // keyIdx + 17 skips the 17-character quoted key "referenceNumber" itself.
                int colonIdx = sessionsJson.IndexOf(':', keyIdx + 17);
                if (colonIdx < 0) break;
                // The value is the text between the next pair of double quotes after the colon;
                // searchFrom then moves past it so the next iteration finds the following key.
                int startQuote = sessionsJson.IndexOf('"', colonIdx);
                if (startQuote < 0) break;
                int endQuote = sessionsJson.IndexOf('"', startQuote + 1);
                if (endQuote < 0) break;
                string refNum = sessionsJson.Substring(startQuote + 1, endQuote - startQuote - 1);
                searchFrom = endQuote + 1;
                scannedCount++;

                if (string.IsNullOrEmpty(refNum)) continue;

                // Sprawdzamy czy ta sesja zawiera nasza fakture
                string invoicesJson = GetSessionInvoices(refNum);
                if (!string.IsNullOrEmpty(invoicesJson) && invoicesJson.Contains("\"" + ksefNumber + "\""))
                {
                    _logger.Log("FindSessionForInvoice: Znaleziono w sesji " + refNum);
                    return refNum;
                }
            }
            return "";
        }
    }
}
