/*
 * Wraps the KSeF REST API for invoices: sending encrypted invoices and polling their status,
 * paging through invoice metadata, saving invoice XML and UPO files, building a QR preview link
 * and running asynchronous exports. Most calls read the base URL and access token from the shared
 * AppState.Instance.Config when they run, so a token stored there by a refresh is used by the next
 * request. An export runs in order: InitiateInvoiceExport creates the AES key and IV,
 * WaitForExportCompletion polls for a package of part URLs, and DownloadAndDecryptExportPackage
 * needs that key and IV for each part. Failures come back as result objects, empty strings or
 * LastQueryError.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using KSeFClient.Infrastructure;
using KSeFClient.Models;
using KSeFClient.Constants;

namespace KSeFClient.Services
{
    /// <summary>
    /// Keeps no per-call state apart from LastQueryError. The token and the rate-limit cooldown
    /// live in AppState, so separate instances of this class share them.
    /// </summary>
    public class KSeFInvoiceService
    {
        private readonly KSeFHttpClient _http;
        /// <summary>
        /// Computes the invoice hash, encrypts invoices and the export AES key, and decrypts export
        /// parts.
        /// </summary>
        private readonly KSeFCryptoService _crypto;
        private readonly FileService _fileService;
        private readonly Logger _logger;
        /// <summary>
        /// Optional. When it is null, QueryAllInvoicesMetadata skips its token pre-check, and every
        /// 401 branch skips recovery and keeps the failed response.
        /// </summary>
        private readonly KSeFAuthService _authService;

        /// <summary>
        /// Set only by QueryAllInvoicesMetadata, which clears it at the start of each call. A
        /// non-empty value afterwards marks a query that was skipped or stopped early, and the
        /// returned list then holds whatever pages arrived before the stop.
        /// </summary>
        public string LastQueryError { get; private set; } = "";

        /// <summary>
        /// authService may be omitted. The other dependencies are stored as given, without checks.
        /// </summary>
        public KSeFInvoiceService(KSeFHttpClient http, KSeFCryptoService crypto, FileService fileService, Logger logger, KSeFAuthService authService = null)
        {
            _http = http;
            _crypto = crypto;
            _fileService = fileService;
            _authService = authService;
            _logger = logger;
        }

        /// <summary>
        /// Sends one invoice by hashing the plain XML, encrypting it and posting both in a single
        /// JSON body. ErrorCode is ENCRYPT_ERROR when encryption returns nothing, the HTTP status
        /// as text when the post fails, and INTERNAL_ERROR on any exception.
        /// </summary>
        public KSeFInvoiceResult SendInvoice(string xmlContent, string xmlFileName)
        {
            KSeFInvoiceResult result = new KSeFInvoiceResult();
            try
            {
                KSeFConfig config = AppState.Instance.Config;

                // Hash przed szyfrowaniem
                string hash = _crypto.ComputeSHA256Base64(xmlContent);

                // Szyfruj faktura
                string encrypted = _crypto.EncryptInvoice(xmlContent);
                // A null or empty ciphertext stops before any network call, so nothing is sent.
                if (string.IsNullOrEmpty(encrypted))
                {
                    result.ErrorCode = "ENCRYPT_ERROR";
                    result.ErrorMessage = "Nie udało się zaszyfrować faktury";
                    return result;
                }

                // Rozmiar faktury przed szyfrowaniem
                int contentSize = System.Text.Encoding.UTF8.GetByteCount(xmlContent);

                // Online session invoice send - uzywamy poprawnego schematu API
                string body = "{\"invoicePayload\":{\"type\":\"encrypted\",\"encryptedBody\":\"" + encrypted + "\"},\"invoiceHash\":{\"hashSHA\":{\"algorithm\":\"SHA-256\",\"encoding\":\"Base64\",\"value\":\"" + hash + "\"},\"fileSize\":" + contentSize + "}}";

                // The fileSize in the body is the UTF-8 byte count of the plain XML, not of the
                // encrypted payload; for example "ąb" counts 3 bytes although it has 2 characters.
                // The ciphertext and the hash are concatenated into the JSON text as they are.
                string url = config.BaseUrl + ApiEndpoints.InvoicesSend;
                // There is no 401 refresh in this method, so an expired token ends in a failed
                // result.
                HttpResult r = _http.PostJson(url, body, config.AccessToken);

                if (!r.Success)
                {
                    // When the error body parses into a KSeF exception, its description becomes
                    // the message; otherwise the raw body is used. ErrorCode holds the numeric
                    // HTTP status as a string, for example "400".
                    KSeFExceptionInfo exInfo = JsonHelper.ParseException(r.Body, r.StatusCode);
                    result.ErrorCode = r.StatusCode.ToString();
                    result.ErrorMessage = exInfo.HasException ? exInfo.ExceptionDescription : r.Body;
                    return result;
                }

                // Odpowiedz z API zawiera od razu ksefReferenceNumber
                Dictionary<string, object> json = JsonHelper.Parse(r.Body);
                result.KsefReferenceNumber = JsonHelper.GetString(json, "ksefReferenceNumber");
                result.InvoiceReferenceNumber = JsonHelper.GetString(json, "invoiceReferenceNumber");
                result.SessionReferenceNumber = JsonHelper.GetString(json, "sessionReferenceNumber");
                result.AcquisitionDate = JsonHelper.GetString(json, "acquisitionDate");
                result.InvoicingDate = JsonHelper.GetString(json, "invoicingDate");
                // Success depends only on the HTTP outcome; fields absent from the response come
                // back as whatever JsonHelper.GetString yields for a missing key.
                result.Success = true;
                result.ResponseJson = r.Body;

                _logger.Log("Faktura wyslana: " + xmlFileName + " -> " + result.KsefReferenceNumber);
            }
            catch (Exception ex)
            {
                // Any exception lands here, including one from a null config, and the result keeps
                // Success false.
                result.ErrorCode = "INTERNAL_ERROR";
                result.ErrorMessage = ex.Message;
                _logger.Error("SendInvoice: " + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Polls the invoice status with back-off until a final code arrives or maxWaitSeconds of
        /// sleeping has passed. With the default of 60, the sleeps are 2, 4, 8, 15, 15, 15 and 15
        /// seconds, so the status is requested 7 times, after 0, 2, 6, 14, 29, 44 and 59 seconds of
        /// sleep. Time spent inside the HTTP calls is not counted, so the real wait is longer.
        /// </summary>
        public KSeFInvoiceResult WaitForProcessing(string invoiceRef, int maxWaitSeconds = 60)
        {
            // InvoiceReferenceNumber is preset so that every outcome, including a timeout or an
            // exception, shows which invoice it concerns.
            KSeFInvoiceResult result = new KSeFInvoiceResult { InvoiceReferenceNumber = invoiceRef };

            try
            {
                KSeFConfig config = AppState.Instance.Config;
                int waited = 0;
                // Starting delay; it doubles after each sleep and is capped at 15000 ms at the end
                // of the loop.
                int delayMs = 2000;

                // waited adds up only the milliseconds slept. A maxWaitSeconds of 0 or less skips
                // polling entirely and returns the timeout result at once.
                while (waited < maxWaitSeconds * 1000)
                {
                    string url = config.BaseUrl + ApiEndpoints.InvoicesStatus + invoiceRef + "/status";
                    HttpResult r = _http.Get(url, config.AccessToken);

                    // A failed HTTP call and an unrecognised processingCode below 400 both fall
                    // through to the sleep and are retried until the time runs out.
                    if (r.Success)
                    {
                        Dictionary<string, object> json = JsonHelper.Parse(r.Body);
                        string processingCode = JsonHelper.GetString(json, "processingCode");

                        // processingCode is compared as text. "200" and "OK" both end the wait
                        // with Success true and StatusCode "200".
                        if (processingCode == "200" || processingCode == "OK")
                        {
                            result.KsefReferenceNumber = JsonHelper.GetString(json, "ksefReferenceNumber");
                            result.AcquisitionDate = JsonHelper.GetString(json, "acquisitionDate");
                            result.InvoicingDate = JsonHelper.GetString(json, "invoicingDate");
                            result.StatusCode = "200";
                            result.StatusDescription = "Faktura przyjeta";
                            result.Success = true;
                            return result;
                        }
                        else if (processingCode == "100" || processingCode == "PROCESSING")
                        {
                            // jeszcze przetwarzane - kontynuuj czekanie
                            _logger.Log("Przetwarzanie... (" + (waited / 1000) + "s)");
                        }
                        else if (processingCode == "ERROR" || (int.TryParse(processingCode, out int rejectionCode) && rejectionCode >= 400))
                        {
                            // A code counts as a rejection when it is "ERROR" or parses as an
                            // integer of 400 or more, for example "440". ErrorCode then holds that
                            // code, and the wait ends at once with Success false.
                            result.ErrorCode = processingCode;
                            string desc = JsonHelper.GetString(json, "processingDescription");
                            result.ErrorMessage = string.IsNullOrEmpty(desc) ? "Błąd przetwarzania" : desc;
                            return result;
                        }
                    }

                    System.Threading.Thread.Sleep(delayMs);
                    waited += delayMs;
                    // Example of the doubling: 2000, then 4000, then 8000, then 16000 clipped to
                    // 15000. Once the delay reaches 15000 the condition stops further changes.
                    if (delayMs < 15000) delayMs = Math.Min(delayMs * 2, 15000); // max 15s
                }

                // Timeout - faktura przyjeta ale jeszcze nie zakonczona
                result.StatusCode = "PROCESSING";
                // A timeout still reports Success true and is told apart only by StatusCode
                // "PROCESSING", with no KsefReferenceNumber set. Callers must check StatusCode,
                // not Success alone.
                result.StatusDescription = "Faktura przyjeta, oczekuje na numer KSeF";
                result.Success = true;
            }
            catch (Exception ex)
            {
                // An exception leaves Success false and keeps the preset InvoiceReferenceNumber.
                result.ErrorCode = "INTERNAL_ERROR";
                result.ErrorMessage = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Reads one invoice through the same ApiEndpoints.InvoicesGet path that
        /// DownloadInvoiceXmlWithStatus uses, but as text with JSON parsing. A failed call returns
        /// the status code and raw body as the error.
        /// </summary>
        public KSeFInvoiceResult GetInvoice(string invoiceRef)
        {
            KSeFInvoiceResult result = new KSeFInvoiceResult();

            try
            {
                KSeFConfig config = AppState.Instance.Config;
                string url = config.BaseUrl + ApiEndpoints.InvoicesGet + invoiceRef;
                HttpResult r = _http.Get(url, config.AccessToken);

                if (!r.Success)
                {
                    result.ErrorCode = r.StatusCode.ToString();
                    result.ErrorMessage = r.Body;
                    return result;
                }

                // ResponseJson is stored before parsing, so the raw body survives even when
                // JsonHelper.Parse throws and the catch marks the call as failed.
                result.ResponseJson = r.Body;

                Dictionary<string, object> json = JsonHelper.Parse(r.Body);
                result.KsefReferenceNumber = JsonHelper.GetString(json, "ksefReferenceNumber");
                result.InvoiceReferenceNumber = JsonHelper.GetString(json, "invoiceReferenceNumber");
                result.AcquisitionDate = JsonHelper.GetString(json, "acquisitionDate");
                result.InvoicingDate = JsonHelper.GetString(json, "invoicingDate");
                result.Success = true;
            }
            catch (Exception ex)
            {
                result.ErrorCode = "INTERNAL_ERROR";
                result.ErrorMessage = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Makes a single status query with no waiting; this is the same status URL that
        /// WaitForProcessing polls.
        /// </summary>
        public KSeFInvoiceStatus GetInvoiceStatus(string invoiceRef)
        {
            KSeFInvoiceStatus result = new KSeFInvoiceStatus();

            try
            {
                KSeFConfig config = AppState.Instance.Config;
                string url = config.BaseUrl + ApiEndpoints.InvoicesStatus + invoiceRef + "/status";
                HttpResult r = _http.Get(url, config.AccessToken);

                if (!r.Success)
                {
                    result.ErrorCode = r.StatusCode.ToString();
                    result.ErrorMessage = r.Body;
                    return result;
                }

                Dictionary<string, object> json = JsonHelper.Parse(r.Body);
                result.KsefReferenceNumber = JsonHelper.GetString(json, "ksefReferenceNumber");
                // Status is numeric here, unlike WaitForProcessing, which compares processingCode
                // as text. 0 is the fallback handed to JsonHelper.GetInt.
                result.Status = JsonHelper.GetInt(json, "processingCode", 0);
                result.StatusDescription = JsonHelper.GetString(json, "processingDescription");
                result.InvoicingMode = JsonHelper.GetString(json, "invoicingMode");
                result.ResponseJson = r.Body;
                result.Success = true;
            }
            catch (Exception ex)
            {
                result.ErrorCode = "INTERNAL_ERROR";
                result.ErrorMessage = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Fetches one page of metadata and returns the raw response body, or "" on any failure.
        /// Paging, rate-limit handling and LastQueryError are left out here, unlike
        /// QueryAllInvoicesMetadata.
        /// </summary>
        public string QueryInvoicesMetadata(string dateFrom, string dateTo, string subjectType = "Subject1", int pageSize = 100, int pageOffset = 0, string dateType = "Invoicing")
        {
            try
            {
                KSeFConfig config = AppState.Instance.Config;
                // The path is written out here instead of taken from ApiEndpoints. The body below
                // carries no invoiceTypes or sort, unlike the paged query.
                string url = config.BaseUrl + "/invoices/query/metadata?pageSize=" + pageSize + "&pageOffset=" + pageOffset;

                string body = "{\"subjectType\":\"" + subjectType + "\",\"dateRange\":{\"dateType\":\"" + dateType + "\",\"from\":\"" + dateFrom + "\",\"to\":\"" + dateTo + "\"}}";

                HttpResult r = _http.PostJson(url, body, config.AccessToken);

                // Token wygasl (401) - odswież i ponów raz
                if (r.StatusCode == 401)
                {
                    // Wymus odswiezenie tokenu
                    config.TokenExpiry = DateTime.MinValue;
                    _logger.Error("QueryInvoices: Token wygasl (401) - proba refresh...");
                    if (_authService != null)
                    {
                        // After a successful refresh, the same URL and body are posted once more
                        // with config.AccessToken read again. A failed refresh or a second 401
                        // leaves r failing.
                        KSeFOperationResult refreshResult = _authService.RefreshToken();
                        if (refreshResult.Success)
                        {
                            r = _http.PostJson(url, body, config.AccessToken);
                            _logger.Log("QueryInvoices: Retry po refresh - status " + r.StatusCode);
                        }
                    }
                }

                // Only the body of a successful response is returned. Error bodies and status
                // codes are dropped, so the caller sees "" for every kind of failure.
                return r.Success ? r.Body : "";
            }
            catch (Exception ex)
            {
                _logger.Error("QueryInvoicesMetadata: " + ex.Message);
                return "";
            }
        }

        /// <summary>
        /// Pobiera wszystkie faktury z listy z paginacja (pageSize=250).
        /// subjectType: "Subject1" = sprzedazowe, "Subject2" = zakupowe
        /// invoiceTypes: opcjonalne elementy JSON array np. "\"FA\",\"FAKORV2\""
        /// </summary>
        public List<Dictionary<string, object>> QueryAllInvoicesMetadata(string dateFrom, string dateTo, string subjectType = "Subject1", string invoiceTypes = null, string dateType = "Invoicing")
        {
            // This list is returned in every case, including early exits and failures, holding the
            // entries gathered before any stop.
            List<Dictionary<string, object>> all = new List<Dictionary<string, object>>();
            LastQueryError = ""; // reset przed kazdym zapytaniem
            try
            {
                KSeFConfig config = AppState.Instance.Config;

                // Sprawdz cooldown rate limit
                if (AppState.Instance.QueryRateLimitedUntil > DateTime.Now)
                {
                    // The remaining cooldown is rounded up to whole minutes: 61 seconds gives (61
                    // + 59) / 60 = 2 min, and 60 seconds gives 1 min. A call made during a
                    // cooldown returns here without any HTTP request.
                    int secsLeft = (int)(AppState.Instance.QueryRateLimitedUntil - DateTime.Now).TotalSeconds;
                    LastQueryError = "Przekroczono limit zapytan do KSeF. Sprobuj ponownie za " + ((secsLeft + 59) / 60) + " min.";
                    _logger.Log("QueryAllInvoices: pominieto - cooldown limitu (jeszcze " + secsLeft + "s)");
                    return all;
                }

                // Pre-check tokenu
                if (_authService != null && !_authService.IsTokenValid())
                {
                    // No refresh is attempted at this point; an invalid token ends the call before
                    // any request.
                    LastQueryError = "Sesja KSeF wygasła. Uwierzytelnij się ponownie.";
                    _logger.Log("QueryAllInvoices: pominieto - brak waznej sesji (pre-check)");
                    return all;
                }

                string fullUrl = config.BaseUrl + ApiEndpoints.InvoicesQueryMetadata;

                // invoiceTypes is inserted verbatim as the inside of a JSON array, so the caller
                // passes items that are already quoted and comma-separated. Null or empty omits
                // the invoiceTypes key entirely.
                string invoiceTypesJson = "";
                if (!string.IsNullOrEmpty(invoiceTypes))
                {
                    invoiceTypesJson = "\"invoiceTypes\":[" + invoiceTypes + "],";
                }

                // The same body is sent for every page; only pageOffset in the URL changes between
                // requests.
                string requestBody = "{\"subjectType\":\"" + subjectType + "\",\"dateRange\":{\"dateType\":\"" + dateType + "\",\"from\":\"" + dateFrom + "\",\"to\":\"" + dateTo + "\"}," + invoiceTypesJson + "\"sort\":{\"field\":\"AcquisitionTimestamp\",\"order\":\"Ascending\"}}";

                // Walidacja zakresu dat (max 3 miesiace: DateFrom > DateTo - 3M)
                DateTime fromDt, toDt;
                // Only the first 10 characters (yyyy-MM-dd) of each date are parsed for the range
                // check. If either fails to parse, the range is sent unchanged. A date shorter
                // than 10 characters throws, and the catch records it in LastQueryError.
                if (DateTime.TryParse(dateFrom.Substring(0, 10), out fromDt) &&
                    DateTime.TryParse(dateTo.Substring(0, 10), out toDt))
                {
                    // rangeDays is used only in the log message.
                    int rangeDays = (int)(toDt - fromDt).TotalDays;
                    // The range is clipped, not rejected: for dateTo 2024-06-30 the earliest
                    // allowed from is 2024-03-31 (30 June minus three months plus one day), so a
                    // from of 2024-01-01 becomes "2024-03-31T00:00:00Z". The body is rebuilt
                    // because requestBody was built earlier from the old dateFrom.
                    if (fromDt < toDt.AddMonths(-3).AddDays(1))
                    {
                        // Ogranicz DateFrom do DateTo - 3M + 1 dzien
                        _logger.Log("QueryAllInvoices: Zakres " + rangeDays + " dni > 3 miesiace - ograniczam DateFrom automatycznie");
                        DateTime limitedFrom = toDt.AddMonths(-3).AddDays(1);
                        // The clipped start is set to midnight UTC, while dateTo keeps the
                        // caller's original text.
                        dateFrom = limitedFrom.ToString("yyyy-MM-dd") + "T00:00:00Z";
                        // This must match the requestBody built above, except for dateFrom; if
                        // the two are edited separately, clipped and unclipped queries send
                        // different filters.
                        requestBody = "{\"subjectType\":\"" + subjectType + "\",\"dateRange\":{\"dateType\":\"" + dateType + "\",\"from\":\"" + dateFrom + "\",\"to\":\"" + dateTo + "\"}," + invoiceTypesJson + "\"sort\":{\"field\":\"AcquisitionTimestamp\",\"order\":\"Ascending\"}}";
                    }
                }

                // pageOffset counts pages, not items: the fourth page is requested as pageOffset=3
                // with pageSize=250. The loop stops after index 99, so at most 100 pages, or
                // 25,000 entries, are read.
                int pageOffset = 0;
                bool hasMore = true;

                while (hasMore && pageOffset <= 99)
                {
                    string url = fullUrl + "?pageSize=250&pageOffset=" + pageOffset;

                    // Each response is checked in order for 401, then 429, then any other failure.
                    // A 401 whose retry returns 429 therefore still gets the rate-limit wait
                    // below.
                    HttpResult r = _http.PostJson(url, requestBody, config.AccessToken);

                    // Token wygasl podczas petli - odswiez i ponow raz
                    if (r.StatusCode == 401)
                    {
                        config.TokenExpiry = DateTime.MinValue;
                        _logger.Error("QueryAllInvoices: 401 na stronie " + pageOffset + " - proba refresh...");
                        if (_authService != null)
                        {
                            KSeFOperationResult refreshResult = _authService.RefreshToken();
                            if (refreshResult.Success)
                            {
                                r = _http.PostJson(url, requestBody, config.AccessToken);
                                _logger.Log("QueryAllInvoices: Retry po refresh - status " + r.StatusCode);
                            }
                        }
                        // Breaking keeps the pages already gathered. Without an auth service, this
                        // is reached on the first 401.
                        if (r.StatusCode == 401)
                        {
                            // Refresh nie pomogl - przerywamy
                            LastQueryError = "Sesja KSeF wygasła. Uwierzytelnij się ponownie.";
                            break;
                        }
                    }

                    // 429 Too Many Requests - czekaj wg Retry-After i powtorz raz
                    if (r.StatusCode == 429)
                    {
                        // Waits for the server's Retry-After value, or 65 seconds when none is
                        // given, blocking the calling thread. It then repeats the same page
                        // request once.
                        int waitSec = r.RetryAfterSeconds > 0 ? r.RetryAfterSeconds : 65;
                        _logger.Log("QueryAllInvoices: 429 Rate Limit - czekam " + waitSec + "s przed ponowieniem...");
                        System.Threading.Thread.Sleep(waitSec * 1000);
                        r = _http.PostJson(url, requestBody, config.AccessToken);
                        if (r.StatusCode == 429)
                        {
                            // Drugi raz rate limit - cooldown i przerwij całą sesję
                            int cooldownSec = r.RetryAfterSeconds > 0 ? r.RetryAfterSeconds : 3600;
                            // A second 429 stores a cooldown in the shared AppState, so later
                            // calls on any instance return early at the start of this method.
                            // Without Retry-After the cooldown is 3600 seconds, shown as (3600 +
                            // 59) / 60 = 60 min.
                            AppState.Instance.QueryRateLimitedUntil = DateTime.Now.AddSeconds(cooldownSec);
                            LastQueryError = "Przekroczono limit zapytan do KSeF. Sprobuj ponownie za " + ((cooldownSec + 59) / 60) + " min.";
                            _logger.Error("QueryAllInvoices: 429 po retry - przerywam, cooldown do " + AppState.Instance.QueryRateLimitedUntil.ToString("HH:mm:ss"));
                            break;
                        }
                    }

                    // Reached by any failed response that the 401 and 429 branches did not end,
                    // including a retry that failed with another status. Each such failure ends
                    // the paging.
                    if (!r.Success)
                    {
                        // Loguj wszystkie bledy - ulatwia diagnoze
                        string errBody = r.Body ?? "";
                        // Only the first 200 characters of the body are logged.
                        if (errBody.Length > 200) errBody = errBody.Substring(0, 200);
                        _logger.Error("QueryAllInvoices: HTTP " + r.StatusCode + " na stronie " + pageOffset + " subjectType=" + subjectType + " body=" + errBody);

                        // HTTP 403 - brak uprawnien w biezacym kontekscie
                        if (r.StatusCode == 403 && !string.IsNullOrEmpty(r.Body))
                        {
                            // For a 403, the body is searched for the reason code and for the
                            // required and present permissions, and each is logged only when
                            // present. The message the user sees stays generic.
                            Dictionary<string, object> errJson = JsonHelper.Parse(r.Body);
                            string reasonCode = JsonHelper.GetString(errJson, "reasonCode");
                            string requiredPerms = JsonHelper.GetArrayAsString(errJson, "requiredAnyOfPermissions");
                            string presentPerms = JsonHelper.GetArrayAsString(errJson, "presentPermissions");
                            if (!string.IsNullOrEmpty(reasonCode))
                                _logger.Error("QueryAllInvoices: [403] reasonCode: " + reasonCode);
                            if (!string.IsNullOrEmpty(requiredPerms))
                                _logger.Error("QueryAllInvoices: [403] requiredAnyOfPermissions: " + requiredPerms);
                            if (!string.IsNullOrEmpty(presentPerms))
                                _logger.Error("QueryAllInvoices: [403] presentPermissions: " + presentPerms);
                            _logger.Error("QueryAllInvoices: [403] Mozliwe przyczyny: brak wymaganych uprawnien w biezacym kontekscie KSeF");
                            LastQueryError = "Brak uprawnien do pobrania listy faktur w biezacym kontekscie KSeF.";
                        }
                        else
                        {
                            // Other statuses, and a 403 with an empty body, get this message with
                            // the numeric status.
                            LastQueryError = "Blad pobierania listy faktur z KSeF (HTTP " + r.StatusCode + ").";
                        }
                        break;
                    }

                    // A body that does not parse into an object ends the loop without setting
                    // LastQueryError.
                    Dictionary<string, object> parsed = JsonHelper.Parse(r.Body);
                    if (parsed == null) break;

                    // Dodaj entries z biezacej strony
                    ArrayList invoices = JsonHelper.GetArray(parsed, "invoiceHeaderList");
                    // The list is read from "invoiceHeaderList", with "invoices" as second choice.
                    // A page with neither key adds nothing but still has its hasMore read.
                    if (invoices == null)
                    {
                        invoices = JsonHelper.GetArray(parsed, "invoices"); // fallback
                    }

                    if (invoices != null)
                    {
                        foreach (object item in invoices)
                        {
                            Dictionary<string, object> entry = item as Dictionary<string, object>;
                            // Items that are not JSON objects are skipped.
                            if (entry != null) all.Add(entry);
                        }
                    }

                    // Sprawdz czy sa dalsze strony
                    string hasMoreStr = JsonHelper.GetString(parsed, "hasMore");
                    // hasMore is compared as text, and both "true" and "True" are accepted.
                    // Anything else, including a missing key, ends the loop.
                    hasMore = (hasMoreStr == "true" || hasMoreStr == "True");
                    if (hasMore) pageOffset++;
                }

                _logger.Log("QueryAllInvoices: Pobrano " + all.Count + " faktur (" + (pageOffset + 1) + " stron)");
            }
            catch (Exception ex)
            {
                // An exception keeps the entries already gathered and records its message.
                LastQueryError = "Blad pobierania listy faktur z KSeF: " + ex.Message;
                _logger.Error("QueryAllInvoicesMetadata: " + ex.Message);
            }

            return all;
        }

        /// <summary>
        /// Wrapper that returns the saved path, or "" on failure. It drops the status code and
        /// Retry-After that the WithStatus variant reports.
        /// </summary>
        public string DownloadInvoiceXml(string ksefNumber, string savePath)
        {
            InvoiceDownloadResult result = DownloadInvoiceXmlWithStatus(ksefNumber, savePath);
            if (!result.Success) return "";
            return result.SavedPath;
        }

        /// <summary>
        /// Downloads the invoice as raw bytes with the current token and writes them to savePath,
        /// overwriting any existing file. The status code and Retry-After seconds are copied into
        /// the result even on failure, so a caller can wait after a 429.
        /// </summary>
        public InvoiceDownloadResult DownloadInvoiceXmlWithStatus(string ksefNumber, string savePath)
        {
            InvoiceDownloadResult result = new InvoiceDownloadResult();
            try
            {
                KSeFConfig config = AppState.Instance.Config;
                string url = config.BaseUrl + ApiEndpoints.InvoicesGet + ksefNumber;
                HttpBytesResult r = _http.GetBytes(url, config.AccessToken);

                result.StatusCode = r.StatusCode;
                result.RetryAfterSeconds = r.RetryAfterSeconds;

                // A successful status with no data still counts as a failure. ErrorMessage falls
                // back to "" when the HTTP layer supplies none.
                if (!r.Success || r.Data == null)
                {
                    result.Success = false;
                    result.ErrorMessage = r.ErrorMessage ?? "";
                    return result;
                }

                // The bytes are written exactly as received, with no XML parsing or re-encoding. A
                // bad path or denied access throws into the catch, which reports Success false.
                File.WriteAllBytes(savePath, r.Data);
                _logger.Log("Pobrano fakture: " + ksefNumber);
                result.Success = true;
                result.SavedPath = savePath;
                return result;
            }
            catch (Exception ex)
            {
                _logger.Error("DownloadInvoiceXml: " + ex.Message);
                result.Success = false;
                result.ErrorMessage = ex.Message;
                return result;
            }
        }

        /// <summary>
        /// Buduje URL podglądu wizualnego faktury w portalu QR KSeF.
        /// Pobiera XML faktury z KSeF API, oblicza SHA256(xml_bytes) w postaci Base64url
        /// i składa adres /invoice/{NIP}/{DD-MM-YYYY}/{hash}.
        /// </summary>
        public string BuildPreviewUrl(string ksefNumber, out string errMsg)
        {
            // errMsg is set on every path: "" on success, a reason otherwise.
            errMsg = "";
            try
            {
                // Format numeru KSeF: NIP(10)-YYYYMMDD(8)-...
                if (string.IsNullOrEmpty(ksefNumber) || ksefNumber.Length < 20)
                {
                    errMsg = "Nieprawidłowy numer KSeF (za krótki).";
                    return "";
                }
                // The KSeF number must be at least 20 characters long, with dashes at index 10 and
                // 19. For example, "1234567890-20240315-..." gives the NIP "1234567890" and the
                // date part "20240315".
                if (ksefNumber[10] != '-' || ksefNumber[19] != '-')
                {
                    errMsg = "Nieprawidłowy format numeru KSeF.";
                    return "";
                }

                string nip = ksefNumber.Substring(0, 10);
                string datePart = ksefNumber.Substring(11, 8); // YYYYMMDD
                // The yyyyMMdd part is reordered to DD-MM-YYYY, so "20240315" becomes
                // "15-03-2024". This date is only a fallback for when P_1 in the XML cannot be
                // used.
                string dateForKsef = datePart.Substring(6, 2) + "-" + datePart.Substring(4, 2) + "-" + datePart.Substring(0, 4); // DD-MM-YYYY

                // Pobierz XML faktury z API
                KSeFConfig config = AppState.Instance.Config;
                string downloadUrl = config.BaseUrl + ApiEndpoints.InvoicesGet + ksefNumber;
                // The hash below is taken over exactly these bytes, so the XML is fetched fresh on
                // each call and never re-serialised.
                HttpBytesResult xmlResult = _http.GetBytes(downloadUrl, config.AccessToken);

                if (!xmlResult.Success || xmlResult.Data == null || xmlResult.Data.Length == 0)
                {
                    errMsg = "Nie udało się pobrać XML faktury z KSeF (sprawdź sesję lub limit 64/h).";
                    return "";
                }

                // Wyciągnij P_1 (data wystawienia) z XML.
                // Jeśli P_1 nie jest dostępne lub format niepoprawny, zostaje data z numeru KSeF.
                Match p1Match = Regex.Match(Encoding.UTF8.GetString(xmlResult.Data), @"<(?:fa:)?P_1>(.*?)</(?:fa:)?P_1>", RegexOptions.IgnoreCase);
                // Takes the first P_1 element, with or without a "fa:" prefix and in any letter
                // case, matching lazily up to the first closing tag. The bytes are decoded as
                // UTF-8 only for this search.
                if (p1Match.Success)
                {
                    string p1val = p1Match.Groups[1].Value.Trim(); // YYYY-MM-DD
                    // Only a value shaped like yyyy-MM-dd replaces the date, so "2024-03-14"
                    // becomes "14-03-2024". A value of any other length is ignored, and the digits
                    // themselves are not checked.
                    if (p1val.Length == 10 && p1val[4] == '-' && p1val[7] == '-')
                    {
                        dateForKsef = p1val.Substring(8, 2) + "-" + p1val.Substring(5, 2) + "-" + p1val.Substring(0, 4);
                    }
                }

                // Hash = SHA256(XML bytes) → Base64url (RFC 4648 §5), bez paddingu '='
                string hashToken;
                using (SHA256 sha = SHA256.Create())
                {
                    byte[] hash = sha.ComputeHash(xmlResult.Data);
                    // A 32-byte SHA-256 digest gives 44 Base64 characters ending in one '=', so
                    // after the replacements and trimming the token is 43 characters long.
                    hashToken = Convert.ToBase64String(hash)
                        .Replace('+', '-')
                        .Replace('/', '_')
                        .TrimEnd('=');
                }

                // Środowisko → domena QR
                string qrHost;
                // "demo" is checked before "test", so a base URL containing both maps to the demo
                // host. The match is case-sensitive, and any other URL maps to the production
                // host.
                if (config.BaseUrl.Contains("demo"))
                    qrHost = "qr-demo.ksef.mf.gov.pl";
                else if (config.BaseUrl.Contains("test"))
                    qrHost = "qr-test.ksef.mf.gov.pl";
                else
                    qrHost = "qr.ksef.mf.gov.pl";

                // Podgląd wizualny faktury: /invoice/{NIP}/{DD-MM-YYYY}/{Base64urlSHA256}
                string previewUrl = "https://" + qrHost + "/invoice/" + nip + "/" + dateForKsef + "/" + hashToken;

                _logger.Log("BuildPreviewUrl: " + previewUrl);
                return previewUrl;
            }
            catch (Exception ex)
            {
                _logger.Error("BuildPreviewUrl: " + ex.Message);
                errMsg = "Wyjątek: " + ex.Message;
                return "";
            }
        }

        /// <summary>
        /// Fills the sessionRef and invoiceRef placeholders of the UPO endpoint template, downloads
        /// the bytes with the current token and writes them unchanged to savePath. It returns that
        /// path, or "" when the download fails, is empty or throws.
        /// </summary>
        public string DownloadUpo(string sessionRef, string invoiceRef, string savePath)
        {
            try
            {
                KSeFConfig config = AppState.Instance.Config;
                string url = config.BaseUrl + ApiEndpoints.Upo
                    .Replace("{sessionRef}", sessionRef)
                    .Replace("{invoiceRef}", invoiceRef);

                HttpBytesResult r = _http.GetBytes(url, config.AccessToken);

                if (!r.Success || r.Data == null || r.Data.Length == 0)
                {
                    _logger.Error("DownloadUpo: Pusty wynik dla " + invoiceRef);
                    return "";
                }

                // Zapisz binarnie
                File.WriteAllBytes(savePath, r.Data);
                // Only the file name, not the full path, is logged.
                _logger.Log("Pobrano UPO: " + Path.GetFileName(savePath));

                return savePath;
            }
            catch (Exception ex)
            {
                _logger.Error("DownloadUpo: " + ex.Message);
                return "";
            }
        }

        /// <summary>
        /// Pobiera UPO z pre-signed URL – brak wymagania o auth header (dane zakodowane w URL)
        /// </summary>
        public string DownloadUpoByUrl(string presignedUrl)
        {
            try
            {
                // No token is sent. The response is returned as text rather than saved, and any
                // non-success status gives "".
                HttpResult r = _http.GetWithoutAuth(presignedUrl);
                if (r.Success)
                {
                    _logger.Log("UPO pobrane z presigned URL");
                    return r.Body;
                }
                else
                {
                    _logger.Error("DownloadUpoByUrl: HTTP " + r.StatusCode);
                    return "";
                }
            }
            catch (Exception ex)
            {
                _logger.Error("DownloadUpoByUrl: " + ex.Message);
                return "";
            }
        }

        // ===================================================================
        // EKSPORT FAKTUR
        // ===================================================================

        /// <summary>
        /// Inicjuje eksport faktur wg kryteriów (dateType = PermanentStorage).
        /// SubjectType: Subject2 (Nabywca), Subject1 (Sprzedawca); inne wartości zamieniane na Subject2.
        /// </summary>
        public InvoiceExportInitResult InitiateInvoiceExport(string dateFrom, string dateTo, string subjectType)
        {
            // On success, the result carries the reference number together with the raw AES key
            // and IV generated here. They are kept only in this result, and each exported part
            // must be decrypted with them.
            InvoiceExportInitResult result = new InvoiceExportInitResult();
            try
            {
                // Normalizacja subjectType do 'Subject1' lub 'Subject2'.
                if (subjectType != "Subject1" && subjectType != "Subject2") subjectType = "Subject2";

                KSeFConfig config = AppState.Instance.Config;

                // 1. Generuj losowy klucz AES-256 (32 bajty)
                byte[] aesKey = KSeFCryptoService.GenerateRandomBytes(32);

                // 2. Generuj losowy InitializationVector (16 bajtów)
                byte[] iv = KSeFCryptoService.GenerateRandomBytes(16);

                // 3. Szyfruj klucz AES za pomocą publicznego klucza RSA-OAEP
                string encryptedKey = _crypto.EncryptAESKeyWithRSA(aesKey);
                // A null or empty encrypted key stops before any request, leaving ReferenceNumber
                // empty.
                if (string.IsNullOrEmpty(encryptedKey))
                {
                    result.Success = false;
                    result.ErrorMessage = "InitiateInvoiceExport: Szyfrowanie AES key RSA-OAEP nie powiodlo sie";
                    _logger.Error(result.ErrorMessage);
                    return result;
                }

                // 4. Buduj żądanie eksportu
                string ivBase64 = Convert.ToBase64String(iv);
                // dateRange.dateType = "PermanentStorage"
                string exportBody = "{" +
                    "\"encryption\":{" +
                    "\"encryptedSymmetricKey\":\"" + encryptedKey + "\"," +
                    "\"initializationVector\":\"" + ivBase64 + "\"" +
                    "}," +
                    "\"filters\":{" +
                    "\"subjectType\":\"" + subjectType + "\"," +
                    "\"dateRange\":{" +
                    "\"dateType\":\"PermanentStorage\"," +
                    "\"from\":\"" + dateFrom + "\"," +
                    "\"to\":\"" + dateTo + "\"," +
                    "\"restrictToPermanentStorageHwmDate\":false" +
                    "}" +
                    "}" +
                    "}";

                // 5. Wyślij żądanie eksportu
                string url = config.BaseUrl + ApiEndpoints.InvoicesExports;
                // The filter always uses PermanentStorage dates with
                // restrictToPermanentStorageHwmDate set to false. The key, IV and dates are
                // concatenated into the JSON text as given.
                HttpResult r = _http.PostJson(url, exportBody, config.AccessToken);

                // HTTP 401 - odnow token i ponow zapytanie raz
                if (r.StatusCode == 401 && _authService != null)
                {
                    _logger.Log("InvoiceExport: HTTP 401 - odzyskiwanie sesji...");
                    // Recovery here goes through EnsureTokenValid instead of RefreshToken, and it
                    // runs only when an auth service exists.
                    config.TokenExpiry = DateTime.MinValue;
                    if (_authService.EnsureTokenValid("InvoiceExport"))
                    {
                        _logger.Log("InvoiceExport: Token odnowiony - ponawiam zapytanie...");
                        r = _http.PostJson(url, exportBody, config.AccessToken);
                        _logger.Log("InvoiceExport: Retry - HTTP " + r.StatusCode);
                    }
                    else
                    {
                        _logger.Log("InvoiceExport: 401 - nie udalo sie odnowic tokena, przerywam krok");
                    }
                }

                // 200, 201 and 202 all count as accepted. Anything else, including a 401 that
                // survived the retry, fails with the status and up to 300 characters of the body.
                if (r.StatusCode != 200 && r.StatusCode != 201 && r.StatusCode != 202)
                {
                    result.Success = false;
                    result.ErrorMessage = "InitiateInvoiceExport: HTTP " + r.StatusCode + " - " + Truncate(r.Body, 300);
                    _logger.Error(result.ErrorMessage);
                    return result;
                }

                // 6. Parsuj odpowiedź - musi zawierać referenceNumber
                JavaScriptSerializer ser = new JavaScriptSerializer();
                // Parsed with a local JavaScriptSerializer instead of JsonHelper. A
                // referenceNumber that is not a string becomes null through the 'as' cast and is
                // reported as missing.
                Dictionary<string, object> json = ser.Deserialize<Dictionary<string, object>>(r.Body);
                string referenceNumber = json != null && json.ContainsKey("referenceNumber")
                    ? json["referenceNumber"] as string
                    : "";

                if (string.IsNullOrEmpty(referenceNumber))
                {
                    result.Success = false;
                    result.ErrorMessage = "InitiateInvoiceExport: brak referenceNumber w odpowiedzi";
                    _logger.Error(result.ErrorMessage);
                    return result;
                }

                result.Success = true;
                result.ReferenceNumber = referenceNumber;
                // The key and IV stored here are the same array instances used to build the
                // request.
                result.AesKey = aesKey;
                result.InitializationVector = iv;
                _logger.Log("InvoiceExport: Inicjacja OK, ref=" + referenceNumber + " (subjectType=" + subjectType + ", " + dateFrom + " do " + dateTo + ")");
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.ErrorMessage = "InitiateInvoiceExport: " + ex.Message;
                _logger.Error(result.ErrorMessage);
            }
            return result;
        }

        /// <summary>
        /// Polling statusu eksportu faktur. Zwraca status + pakiet (jeśli gotowy).
        /// </summary>
        public InvoiceExportStatus WaitForExportCompletion(string referenceNumber, int maxRetries = 60, int delayMs = 2000)
        {
            // Polls the export status up to maxRetries times at a fixed delay with no back-off;
            // the defaults give 60 polls 2 seconds apart. The first non-200 HTTP response ends
            // polling at once, unlike WaitForProcessing, which retries failed calls.
            InvoiceExportStatus result = new InvoiceExportStatus();
            try
            {
                KSeFConfig config = AppState.Instance.Config;
                // The {referenceNumber} placeholder is replaced once, before the loop.
                string url = config.BaseUrl + ApiEndpoints.InvoicesExportsStatus
                    .Replace("{referenceNumber}", referenceNumber);

                JavaScriptSerializer ser = new JavaScriptSerializer();

                for (int i = 0; i < maxRetries; i++)
                {
                    HttpResult r = _http.Get(url, config.AccessToken);
                    // StatusCode then holds the HTTP status rather than an export code, and the
                    // description includes up to 200 characters of the body.
                    if (r.StatusCode != 200)
                    {
                        result.StatusCode = r.StatusCode;
                        result.StatusDescription = "HTTP " + r.StatusCode + " - " + Truncate(r.Body, 200);
                        _logger.Error("WaitForExportCompletion: " + result.StatusDescription);
                        return result;
                    }

                    Dictionary<string, object> json = ser.Deserialize<Dictionary<string, object>>(r.Body);
                    // A response without a status object, or with a code below 400 other than 200
                    // (such as 100, or 0 when the code is missing or not numeric), counts as still
                    // running and leads to another sleep.
                    if (json != null && json.ContainsKey("status"))
                    {
                        Dictionary<string, object> statusObj = json["status"] as Dictionary<string, object>;
                        if (statusObj != null)
                        {
                            int code = 0;
                            if (statusObj.ContainsKey("code"))
                                int.TryParse(statusObj["code"].ToString(), out code);

                            string description = statusObj.ContainsKey("description")
                                ? statusObj["description"] as string
                                : "";

                            result.StatusCode = code;
                            result.StatusDescription = description;

                            if (code == 200)
                            {
                                // SUCCESS - parsuj pakiet
                                if (json.ContainsKey("package"))
                                {
                                    // Package stays null when the response has no "package" key,
                                    // and ParsePackage also returns null for a value that is not
                                    // an object.
                                    result.Package = ParsePackage(json["package"] as Dictionary<string, object>);
                                }
                                _logger.Log("WaitForExportCompletion: SUCCESS po " + (i + 1) + " probach (faktur: " + (result.Package != null ? result.Package.InvoiceCount : 0) + ")");
                                return result;
                            }
                            else if (code >= 400)
                            {
                                // Codes of 400 and above end polling with the API's code and
                                // description and no package.
                                _logger.Error("WaitForExportCompletion: BLAD code=" + code + " desc=" + description);
                                return result;
                            }
                        }
                    }

                    // Czekaj przed następnym zapytaniem
                    System.Threading.Thread.Sleep(delayMs);
                }

                // Timeout
                result.StatusDescription = "Timeout po " + maxRetries + " probach (" + (maxRetries * delayMs / 1000) + "s)";
                // On timeout, StatusCode keeps the last code seen, or 0. The description gives the
                // attempts and total sleep: 60 × 2000 / 1000 = 120 s with the defaults.
                _logger.Error("WaitForExportCompletion: " + result.StatusDescription);
            }
            catch (Exception ex)
            {
                // Exceptions, including a format error from ParsePackage, are reported only
                // through StatusDescription.
                result.StatusDescription = ex.Message;
                _logger.Error("WaitForExportCompletion: " + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Parsuj dane pakietu eksportu (struktura z odpowiedzi API).
        /// </summary>
        private InvoiceExportPackage ParsePackage(Dictionary<string, object> pkg)
        {
            // Copies the known fields into the typed package. Absent keys leave defaults, while
            // values that are present but not convertible make Convert throw to the caller.
            if (pkg == null) return null;
            InvoiceExportPackage result = new InvoiceExportPackage();
            result.Parts = new List<InvoiceExportPackagePart>();

            if (pkg.ContainsKey("invoiceCount"))
                result.InvoiceCount = Convert.ToInt32(pkg["invoiceCount"]);

            if (pkg.ContainsKey("size"))
                result.Size = Convert.ToInt64(pkg["size"]);

            if (pkg.ContainsKey("isTruncated"))
                result.IsTruncated = Convert.ToBoolean(pkg["isTruncated"]);

            DateTimeOffset tmpPermStorage;
            // Both storage dates use TryParse, so a null or unparseable value keeps the default
            // instead of throwing.
            if (pkg.ContainsKey("permanentStorageHwmDate") && pkg["permanentStorageHwmDate"] != null
                && DateTimeOffset.TryParse(pkg["permanentStorageHwmDate"].ToString(), out tmpPermStorage))
                result.PermanentStorageHwmDate = tmpPermStorage;

            DateTimeOffset tmpLastPermStorage;
            if (pkg.ContainsKey("lastPermanentStorageDate") && pkg["lastPermanentStorageDate"] != null
                && DateTimeOffset.TryParse(pkg["lastPermanentStorageDate"].ToString(), out tmpLastPermStorage))
                result.LastPermanentStorageDate = tmpLastPermStorage;

            if (pkg.ContainsKey("parts"))
            {
                // Only a JSON array yields parts, and items that are not objects are skipped.
                // Parts is an empty list rather than null when there are none.
                ArrayList parts = pkg["parts"] as ArrayList;
                if (parts != null)
                {
                    foreach (object p in parts)
                    {
                        Dictionary<string, object> part = p as Dictionary<string, object>;
                        if (part != null)
                        {
                            InvoiceExportPackagePart pkgPart = new InvoiceExportPackagePart();
                            // Each part field is optional, and sizes are read as 64-bit values.
                            // Url is the address DownloadAndDecryptExportPackage downloads with a
                            // null token.
                            if (part.ContainsKey("ordinalNumber")) pkgPart.OrdinalNumber = Convert.ToInt32(part["ordinalNumber"]);
                            if (part.ContainsKey("partName")) pkgPart.PartName = part["partName"] as string;
                            if (part.ContainsKey("method")) pkgPart.Method = part["method"] as string;
                            if (part.ContainsKey("url")) pkgPart.Url = part["url"] as string;
                            if (part.ContainsKey("partSize")) pkgPart.PartSize = Convert.ToInt64(part["partSize"]);
                            if (part.ContainsKey("encryptedPartSize")) pkgPart.EncryptedPartSize = Convert.ToInt64(part["encryptedPartSize"]);
                            if (part.ContainsKey("partHash")) pkgPart.PartHash = part["partHash"] as string;
                            if (part.ContainsKey("encryptedPartHash")) pkgPart.EncryptedPartHash = part["encryptedPartHash"] as string;
                            result.Parts.Add(pkgPart);
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Pobiera część paczki eksportu, odszyfrowuje AES-256-CBC i rozpakowuje ZIP.
        /// Zwraca listę faktur; unpackOk = true po poprawnym rozpakowaniu.
        /// </summary>
        public List<InvoiceFromExport> DownloadAndDecryptExportPackage(
            InvoiceExportPackagePart part,
            byte[] aesKey,
            byte[] iv,
            out bool unpackOk)
        {
            // unpackOk becomes true only after the archive has been read and matched. An empty
            // list with unpackOk true means a valid part with no XML files; unpackOk false means
            // the download, decryption or unpacking failed.
            unpackOk = false;
            List<InvoiceFromExport> result = new List<InvoiceFromExport>();
            try
            {
                // 1. Pobierz część (presigned URL, bez authoryzacji)
                HttpBytesResult dl = _http.GetBytes(part.Url, null);
                // Only a 200 with a non-empty body continues. A null result is logged as status 0.
                if (dl == null || dl.StatusCode != 200 || dl.Data == null || dl.Data.Length == 0)
                {
                    _logger.Error("DownloadExportPart: HTTP " + (dl != null ? dl.StatusCode : 0) + " - puste body");
                    return result;
                }

                // 2. Odszyfruj AES-256-CBC
                byte[] plainZip = _crypto.AES_CBC_Decrypt(dl.Data, aesKey, iv);
                // The key and IV must be the ones InitiateInvoiceExport returned for this export.
                // A null or empty plaintext ends the call with unpackOk false.
                if (plainZip == null || plainZip.Length == 0)
                {
                    _logger.Error("DownloadExportPart: deszyfracja AES nie powiodla sie");
                    return result;
                }

                // 3. Rozpakuj ZIP
                Dictionary<string, string> meta = null;
                // Keys are case-insensitive, like the metadata map, so "A.XML" and "a.xml" count
                // as one file and the later entry wins.
                Dictionary<string, string> xmls = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                using (MemoryStream ms = new MemoryStream(plainZip))
                using (ZipArchive archive = new ZipArchive(ms, ZipArchiveMode.Read))
                {
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        // Every entry is read fully as UTF-8 text, including entries that are
                        // neither metadata nor XML; those are then discarded.
                        using (StreamReader sr = new StreamReader(entry.Open(), Encoding.UTF8))
                        {
                            string content = sr.ReadToEnd();
                            // Matching uses entry.Name, the file name without folders, so files
                            // with the same name in different folders collide and the last one
                            // read is kept.
                            if (entry.Name.Equals("_metadata.json", StringComparison.OrdinalIgnoreCase))
                            {
                                meta = ParseMetadataJson(content);
                            }
                            else if (entry.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                            {
                                xmls[entry.Name] = content;
                            }
                        }
                    }
                }

                // Without a metadata file, every KSeF number comes from the file name.
                if (meta == null) meta = new Dictionary<string, string>();

                // 4. Dopasuj XML do metadanych (używaj nazwy pliku jako klucza)
                foreach (KeyValuePair<string, string> kv in xmls)
                {
                    string fileName = kv.Key;
                    // Brak wpisu w metadanych - numer KSeF z nazwy pliku
                    string ksefNum = meta.ContainsKey(fileName) ? meta[fileName] : "";
                    if (string.IsNullOrEmpty(ksefNum) && fileName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                    {
                        // For example, "ABC-123.xml" without a metadata entry gives the KSeF
                        // number "ABC-123". The EndsWith check always holds here, because only
                        // .xml names were stored.
                        ksefNum = fileName.Substring(0, fileName.Length - 4); // usuń .xml
                    }
                    result.Add(new InvoiceFromExport
                    {
                        FileName = fileName,
                        XmlContent = kv.Value,
                        KsefNumber = ksefNum
                    });
                }

                _logger.Log("DownloadExportPart: rozpakowano " + result.Count + " faktur z " + part.PartName);
                unpackOk = true;
            }
            catch (Exception ex)
            {
                _logger.Error("DownloadExportPart: " + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Parsuj `_metadata.json` (struktura: {"invoices":[{"ksefNumber":"...","fileName":"..."}]})
        /// </summary>
        private Dictionary<string, string> ParseMetadataJson(string json)
        {
            // Builds a case-insensitive map from file name to KSeF number out of the "invoices"
            // array. Entries missing either value are skipped, a repeated file name keeps the last
            // number, and a parse error is logged and leaves whatever was collected.
            Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                JavaScriptSerializer ser = new JavaScriptSerializer();
                // Raises the serializer's maximum accepted JSON length above its default, so large
                // metadata files deserialize instead of throwing.
                ser.MaxJsonLength = 52428800;
                Dictionary<string, object> doc = ser.Deserialize<Dictionary<string, object>>(json);
                if (doc == null) return result;

                if (doc.ContainsKey("invoices"))
                {
                    ArrayList invoices = doc["invoices"] as ArrayList;
                    if (invoices != null)
                    {
                        foreach (object o in invoices)
                        {
                            Dictionary<string, object> inv = o as Dictionary<string, object>;
                            if (inv != null)
                            {
                                string fileName = inv.ContainsKey("fileName") ? inv["fileName"] as string : "";
                                string ksefNum = inv.ContainsKey("ksefNumber") ? inv["ksefNumber"] as string : "";
                                if (!string.IsNullOrEmpty(fileName) && !string.IsNullOrEmpty(ksefNum))
                                {
                                    result[fileName] = ksefNum;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("ParseMetadataJson: " + ex.Message);
            }
            return result;
        }

        private static string Truncate(string s, int len)
        {
            // Null and empty both give "". Otherwise the text is cut to len characters, so an
            // error body of 1,000 characters keeps its first 300 when len is 300.
            if (string.IsNullOrEmpty(s)) return "";
            return s.Length > len ? s.Substring(0, len) : s;
        }

        /// <summary>
        /// Outcome of DownloadInvoiceXmlWithStatus. The string properties start as "" and are only
        /// assigned non-null values, so callers need not test them for null.
        /// </summary>
        public class InvoiceDownloadResult
        {
            public bool Success { get; set; }
            public int StatusCode { get; set; }
            /// <summary>
            /// Copied from the HTTP layer whether or not the download succeeded.
            /// </summary>
            public int RetryAfterSeconds { get; set; }
            public string SavedPath { get; set; } = "";
            public string ErrorMessage { get; set; } = "";
        }
    }
}
