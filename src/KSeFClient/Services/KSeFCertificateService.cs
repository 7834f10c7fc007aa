/*
 * Wraps the KSeF certificate endpoints. Each public method builds its own result object, makes one
 * HTTP call through _http using the shared configuration's base URL and access token, and copies
 * selected JSON fields into the result. Problems come back on the returned object rather than as
 * exceptions: non-success responses go through Ok, which sets ErrorCode to the HTTP status, and
 * caught exceptions go through Fail, which sets "INTERNAL_ERROR". In the enrollment path, Enroll
 * yields a reference number. WaitForEnrollment then polls it with GetEnrollmentStatus until the
 * request is issued, ends in failure, or runs out of attempts. Retrieve, Query and Revoke work on
 * serial numbers that the status call or the query list provide.
 */
using System;
using System.Globalization;
using System.Collections;
using System.Collections.Generic;
using KSeFClient.Infrastructure;
using KSeFClient.Models;
using KSeFClient.Services;
using KSeFClient.Constants;

namespace KSeFClient.Services
{
    /// <summary>
    /// Certyfikaty KSeF 2.0 (endpointy /certificates/*).
    ///
    /// Kolejnosc normalnego flow:
    ///   1. GetLimits()       - czy mozna zamowic certyfikat
    ///   2. GetEnrollmentData() - dane DN z certyfikatu logowania
    ///   3. Enroll(...)       - wysylka wniosku z CSR
    ///   4. GetEnrollmentStatus() / WaitForEnrollment() - polling gotowosci
    ///
    /// Dalsze operacje: Retrieve (pobranie), Query (lista), Revoke (uniewaznienie).
    /// </summary>
    public class KSeFCertificateService
    {
        /// <summary>
        /// Transport for every request in this class, and the logger that receives both progress
        /// messages and the error lines written by Ok and Fail.
        /// </summary>
        private readonly KSeFHttpClient _http;
        private readonly Logger _logger;

        public KSeFCertificateService(KSeFHttpClient http, Logger logger)
        {
            _http = http;
            _logger = logger;
        }

        /// <summary>
        /// Both properties read the AppState singleton on every access, so a new token or URL set
        /// after logging in again is picked up by the next call without rebuilding the service.
        /// </summary>
        private string BaseUrl { get { return AppState.Instance.Config.BaseUrl; } }
        private string AccessToken { get { return AppState.Instance.Config.AccessToken; } }

        /// <summary>Limity wniosków o certyfikat (czy można zamówić + ile zostało).</summary>
        public CertLimitsResult GetLimits()
        {
            // Every early exit returns this object as it is, and Success is set to true only after
            // the response has been parsed.
            CertLimitsResult result = new CertLimitsResult();
            try
            {
                HttpResult response = _http.Get(BaseUrl + ApiEndpoints.CertificatesLimits, AccessToken);
                if (!Ok(response, result)) return result;

                Dictionary<string, object> json = JsonHelper.Parse(response.Body);
                // Any value other than the text "true" in any letter case, including a missing
                // key, leaves CanRequest false.
                result.CanRequest = string.Equals(
                    JsonHelper.GetString(json, "canRequest"), "true", StringComparison.OrdinalIgnoreCase);

                Dictionary<string, object> enrollment = JsonHelper.GetDict(json, "enrollment");
                // The enrollment and certificate sections are optional, and when either is absent
                // its remaining and limit fields keep their defaults.
                if (enrollment != null)
                {
                    result.EnrollmentRemaining = JsonHelper.GetInt(enrollment, "remaining");
                    result.EnrollmentLimit = JsonHelper.GetInt(enrollment, "limit");
                }

                Dictionary<string, object> certificate = JsonHelper.GetDict(json, "certificate");
                if (certificate != null)
                {
                    result.CertificateRemaining = JsonHelper.GetInt(certificate, "remaining");
                    result.CertificateLimit = JsonHelper.GetInt(certificate, "limit");
                }

                result.Success = true;
            }
            catch (Exception ex)
            {
                Fail(result, ex, "GetLimits");
            }
            return result;
        }

        /// <summary>
        /// Dane do wypelnienia CSR - wyluskane z biezacego certyfikatu logowania.
        /// Warunkiem wywolania jest logowanie podpisem (certyfikat kwalifikowany lub pieczec).
        /// </summary>
        public CertEnrollmentData GetEnrollmentData()
        {
            CertEnrollmentData result = new CertEnrollmentData();
            try
            {
                HttpResult response = _http.Get(BaseUrl + ApiEndpoints.CertificatesEnrollmentsData, AccessToken);

                // The failure is inspected here before Ok is used, so that the token-login
                // rejection can get its own ErrorCode and a message pointing to signature login.
                if (!response.Success)
                {
                    // KSeF odrzuca ta operacje, gdy logowanie odbylo sie
                    // tokenem, a nie podpisem.
                    if (response.Body != null && response.Body.Contains("25001"))
                    {
                        result.ErrorCode = "25001";
                        result.ErrorMessage = "Certyfikat KSeF można zamówić tylko po zalogowaniu podpisem (certyfikatem kwalifikowanym lub pieczęcią). Zaloguj się metodą certyfikatową i spróbuj ponownie.";
                        _logger.Log("Wniosek o certyfikat KSeF wymaga logowania podpisem - logowanie tokenem nie wystarcza.");
                        return result;
                    }

                    // Ok is called only to fill ErrorCode and ErrorMessage and to log, because its
                    // false return is already known here.
                    Ok(response, result);
                    return result;
                }

                Dictionary<string, object> json = JsonHelper.Parse(response.Body);
                result.CommonName = JsonHelper.GetString(json, "commonName");
                result.CountryName = JsonHelper.GetString(json, "countryName");
                result.GivenName = JsonHelper.GetString(json, "givenName");
                result.Surname = JsonHelper.GetString(json, "surname");
                result.SerialNumber = JsonHelper.GetString(json, "serialNumber");
                result.UniqueIdentifier = JsonHelper.GetString(json, "uniqueIdentifier");
                result.OrganizationName = JsonHelper.GetString(json, "organizationName");
                result.OrganizationIdentifier = JsonHelper.GetString(json, "organizationIdentifier");
                // Success depends only on CommonName being present, so the other DN fields may
                // come back empty on a successful result.
                result.Success = !string.IsNullOrEmpty(result.CommonName);
            }
            catch (Exception ex)
            {
                Fail(result, ex, "GetEnrollmentData");
            }
            return result;
        }

        /// <summary>
        /// Wysyla wniosek o certyfikat. csrBase64 - CSR w Base64.
        /// certificateType: "Authentication" albo "Offline".
        /// </summary>
        public CertEnrollResult Enroll(string certificateName, string csrBase64, string certificateType = "Authentication")
        {
            CertEnrollResult result = new CertEnrollResult();
            try
            {
                // Local checks run before any network call, and each one sets a distinct ErrorCode
                // (INVALID_NAME, NO_CSR, INVALID_TYPE) that callers can tell apart.
                string nameError = ValidateCertificateName(certificateName);
                if (nameError != null)
                {
                    result.ErrorCode = "INVALID_NAME";
                    result.ErrorMessage = nameError;
                    return result;
                }
                if (string.IsNullOrEmpty(csrBase64))
                {
                    result.ErrorCode = "NO_CSR";
                    result.ErrorMessage = "Brak wygenerowanego CSR";
                    return result;
                }
                // The comparison is exact and case-sensitive, so "offline" is rejected with
                // INVALID_TYPE.
                if (certificateType != "Authentication" && certificateType != "Offline")
                {
                    result.ErrorCode = "INVALID_TYPE";
                    result.ErrorMessage = "Nieznany typ certyfikatu: " + certificateType;
                    return result;
                }

                // The body is built by concatenation and only the name is escaped. The type is one
                // of the two literals checked above, and the CSR is inserted as given.
                string requestBody = "{"
                    + "\"certificateName\":\"" + EscapeJson(certificateName) + "\","
                    + "\"certificateType\":\"" + certificateType + "\","
                    + "\"csr\":\"" + csrBase64 + "\""
                    + "}";
                HttpResult response = _http.PostJson(BaseUrl + ApiEndpoints.CertificatesEnrollments, requestBody, AccessToken);
                if (!Ok(response, result)) return result;

                Dictionary<string, object> json = JsonHelper.Parse(response.Body);
                result.ReferenceNumber = JsonHelper.GetString(json, "referenceNumber");
                result.Timestamp = JsonHelper.GetString(json, "timestamp");
                // A successful HTTP response that lacks referenceNumber still counts as a failure,
                // with no ErrorCode set.
                result.Success = !string.IsNullOrEmpty(result.ReferenceNumber);
                if (result.Success)
                    _logger.Log("Wniosek o certyfikat KSeF złożony (numer: " + result.ReferenceNumber + ")");
            }
            catch (Exception ex)
            {
                Fail(result, ex, "Enroll");
            }
            return result;
        }

        /// <summary>Pojedyncze przepytanie o status wniosku.</summary>
        public CertEnrollStatus GetEnrollmentStatus(string referenceNumber)
        {
            CertEnrollStatus result = new CertEnrollStatus();
            try
            {
                if (string.IsNullOrEmpty(referenceNumber))
                {
                    result.ErrorCode = "NO_REF";
                    result.ErrorMessage = "Brak numeru referencyjnego wniosku";
                    return result;
                }

                // The reference number is appended directly to the status endpoint path.
                HttpResult response = _http.Get(BaseUrl + ApiEndpoints.CertificatesEnrollmentStatus + referenceNumber, AccessToken);
                if (!Ok(response, result)) return result;

                Dictionary<string, object> json = JsonHelper.Parse(response.Body);
                Dictionary<string, object> status = JsonHelper.GetDict(json, "status");
                // When the status object is missing, StatusCode and StatusDescription keep their
                // defaults, and the IsReady and IsPending flags decide what WaitForEnrollment does
                // next.
                if (status != null)
                {
                    result.StatusCode = JsonHelper.GetInt(status, "code");
                    result.StatusDescription = JsonHelper.GetString(status, "description");
                }
                result.CertificateSerialNumber = JsonHelper.GetString(json, "certificateSerialNumber");
                // Success here means only that the query worked, not that the certificate has been
                // issued; readiness is read from IsReady and IsPending.
                result.Success = true;
            }
            catch (Exception ex)
            {
                Fail(result, ex, "GetEnrollmentStatus");
            }
            return result;
        }

        /// <summary>
        /// Polling gotowosci wniosku (co 2 s, domyslnie do ~1 min).
        /// Brak rozstrzygniecia po ostatniej probie = timeout.
        /// </summary>
        public CertEnrollStatus WaitForEnrollment(string referenceNumber, int maxAttempts = 30)
        {
            // last stays null only when maxAttempts is zero or negative, because then the loop
            // body never runs.
            CertEnrollStatus last = null;
            for (int i = 0; i < maxAttempts; i++)
            {
                // The sleep comes before each poll, so even an immediately ready request waits 2
                // s. With the default 30 attempts, the calling thread is blocked for about 60 s
                // plus request time.
                System.Threading.Thread.Sleep(2000);
                last = GetEnrollmentStatus(referenceNumber);
                // An HTTP or parsing failure ends polling at once and returns that error without
                // retrying.
                if (!last.Success) return last;

                if (last.IsReady)
                {
                    _logger.Log("Certyfikat wydany (numer seryjny: " + last.CertificateSerialNumber + ")");
                    return last;
                }
                // A status that is neither ready nor pending is treated as final. Its numeric code
                // becomes ErrorCode, so a status code of 400 gives "400", and the message falls
                // back to a generic text when there is no description.
                if (!last.IsPending)
                {
                    last.Success = false;
                    last.ErrorCode = last.StatusCode.ToString(CultureInfo.InvariantCulture);
                    last.ErrorMessage = string.IsNullOrEmpty(last.StatusDescription)
                        ? "Wniosek zakończony statusem " + last.StatusCode
                        : last.StatusDescription;
                    return last;
                }
                _logger.Log("Wniosek w toku... (próba " + (i + 1) + "/" + maxAttempts + ")");
            }

            // With maxAttempts 0 the loop is skipped and a fresh object is returned carrying
            // TIMEOUT.
            if (last == null)
            {
                last = new CertEnrollStatus();
            }
            // After the last pending poll, that poll's object is reused, so its StatusCode and
            // description survive alongside the TIMEOUT error.
            last.Success = false;
            last.ErrorCode = "TIMEOUT";
            last.ErrorMessage = "Certyfikat nie został wydany w oczekiwanym czasie. Sprawdź listę certyfikatów za kilka minut - wniosek może się jeszcze przetwarzać.";
            return last;
        }

        /// <summary>
        /// Pobranie certyfikatu po numerze seryjnym.
        /// Zwraca certificate jako Base64.
        /// </summary>
        public CertRetrieveResult Retrieve(string serialNumber)
        {
            CertRetrieveResult result = new CertRetrieveResult();
            try
            {
                if (string.IsNullOrEmpty(serialNumber))
                {
                    result.ErrorCode = "NO_SERIAL";
                    result.ErrorMessage = "Brak numeru seryjnego certyfikatu";
                    return result;
                }

                // The endpoint accepts a list of serial numbers, and this call sends a one-element
                // array.
                string requestBody = "{\"certificateSerialNumbers\":[\"" + EscapeJson(serialNumber) + "\"]}";
                HttpResult response = _http.PostJson(BaseUrl + ApiEndpoints.CertificatesRetrieve, requestBody, AccessToken);
                if (!Ok(response, result)) return result;

                Dictionary<string, object> json = JsonHelper.Parse(response.Body);
                ArrayList certs = JsonHelper.GetArray(json, "certificates");
                // A missing or empty certificates array is reported as EMPTY instead of as success
                // with no data.
                if (certs == null || certs.Count == 0)
                {
                    result.ErrorCode = "EMPTY";
                    result.ErrorMessage = "KSeF nie zwrócił certyfikatu o numerze " + serialNumber;
                    return result;
                }

                // Pytamy o jeden numer - bierzemy pierwszy zwrocony certyfikat.
                Dictionary<string, object> cert = certs[0] as Dictionary<string, object>;
                // When the first element is not a JSON object, the fields stay empty and the check
                // below leaves Success false.
                if (cert != null)
                {
                    result.CertificateBase64 = JsonHelper.GetString(cert, "certificate");
                    result.CertificateName = JsonHelper.GetString(cert, "certificateName");
                    result.CertificateType = JsonHelper.GetString(cert, "certificateType");
                    result.SerialNumber = JsonHelper.GetString(cert, "certificateSerialNumber");
                }
                // Success requires the certificate content itself; name, type and serial number
                // may be empty.
                result.Success = !string.IsNullOrEmpty(result.CertificateBase64);
            }
            catch (Exception ex)
            {
                Fail(result, ex, "Retrieve");
            }
            return result;
        }

        /// <summary>
        /// Odpytanie o posiadane certyfikaty.
        /// status: null = wszystkie, inaczej filtr statusu przekazywany do KSeF.
        /// </summary>
        public CertQueryResult Query(string status = null)
        {
            CertQueryResult result = new CertQueryResult();
            try
            {
                // An empty string is treated like null, and the empty object {} sends no filter.
                string requestBody = string.IsNullOrEmpty(status)
                    ? "{}"
                    : "{\"status\":\"" + EscapeJson(status) + "\"}";
                HttpResult response = _http.PostJson(BaseUrl + ApiEndpoints.CertificatesQuery, requestBody, AccessToken);
                if (!Ok(response, result)) return result;

                Dictionary<string, object> json = JsonHelper.Parse(response.Body);
                // HasMore is only copied to the result, since no paging parameters are sent, so
                // the list holds just what this one response contains.
                result.HasMore = string.Equals(JsonHelper.GetString(json, "hasMore"), "true", StringComparison.OrdinalIgnoreCase);

                ArrayList certs = JsonHelper.GetArray(json, "certificates");
                if (certs != null)
                {
                    foreach (object o in certs)
                    {
                        Dictionary<string, object> item = o as Dictionary<string, object>;
                        // Entries that are not JSON objects are skipped without any error.
                        if (item == null) continue;
                        // Dates that are missing or cannot be parsed become DateTime.MinValue
                        // through ParseDate, so callers should treat that value as unknown.
                        result.Certificates.Add(new CertListItem
                        {
                            SerialNumber = JsonHelper.GetString(item, "certificateSerialNumber"),
                            Name = JsonHelper.GetString(item, "name"),
                            Type = JsonHelper.GetString(item, "type"),
                            CommonName = JsonHelper.GetString(item, "commonName"),
                            Status = JsonHelper.GetString(item, "status"),
                            ValidFrom = ParseDate(JsonHelper.GetString(item, "validFrom")),
                            ValidTo = ParseDate(JsonHelper.GetString(item, "validTo"))
                        });
                    }
                }
                // Success is true even when the list is empty or absent.
                result.Success = true;
            }
            catch (Exception ex)
            {
                Fail(result, ex, "Query");
            }
            return result;
        }

        /// <summary>
        /// Uniewaznienie certyfikatu o podanym numerze seryjnym.
        /// reason - powod uniewaznienia przekazywany do KSeF (domyslnie "Unspecified").
        /// </summary>
        public CertResultBase Revoke(string serialNumber, string reason = "Unspecified")
        {
            CertResultBase result = new CertResultBase();
            try
            {
                if (string.IsNullOrEmpty(serialNumber))
                {
                    result.ErrorCode = "NO_SERIAL";
                    result.ErrorMessage = "Brak numeru seryjnego certyfikatu";
                    return result;
                }

                // The serial number goes into the URL path between the endpoint prefix and
                // "/revoke".
                string url = BaseUrl + ApiEndpoints.CertificatesRevoke + serialNumber + "/revoke";
                // A null or empty reason is sent as an empty string, because EscapeJson returns ""
                // for it.
                string requestBody = "{\"revocationReason\":\"" + EscapeJson(reason) + "\"}";
                HttpResult response = _http.PostJson(url, requestBody, AccessToken);
                if (!Ok(response, result)) return result;

                result.Success = true;
                // The response body is not read, and any success status counts as a completed
                // revocation.
                _logger.Log("Certyfikat " + serialNumber + " został unieważniony.");
            }
            catch (Exception ex)
            {
                Fail(result, ex, "Revoke");
            }
            return result;
        }

        /// <summary>
        /// Walidacja nazwy certyfikatu po stronie klienta - min 5 znakow,
        /// maks 100, dopuszczone litery, cyfry, spacja, myslnik i podkreslnik.
        /// Zwraca null gdy nazwa jest poprawna, inaczej opis bledu.
        /// </summary>
        public static string ValidateCertificateName(string name)
        {
            // The minimum is checked on the trimmed text and the maximum on the untrimmed text.
            // For example, " abcd " trims to 4 characters and is rejected, while "abcde" passes.
            if (string.IsNullOrEmpty(name) || name.Trim().Length < 5)
                return "Nazwa certyfikatu musi mieć co najmniej 5 znaków.";
            if (name.Length > 100)
                return "Nazwa certyfikatu może mieć najwyżej 100 znaków.";
            foreach (char ch in name)
            {
                // The ch < 128 check limits letters and digits to ASCII, and the Polish list adds
                // those diacritics back. As a result, "Cert_ż-1" passes, while "Cert.1" fails at
                // '.' and "Café1" fails at 'é'.
                bool letterOrDigit = char.IsLetterOrDigit(ch) && ch < 128;
                bool separator = "_- ".IndexOf(ch) >= 0;
                bool polish = "ąćęłńóśźżĄĆĘŁŃÓŚŹŻ".IndexOf(ch) >= 0;
                if (!letterOrDigit && !separator && !polish)
                    return "Nazwa certyfikatu zawiera niedozwolony znak: '" + ch + "'. Dozwolone są litery, cyfry, spacja, myślnik i podkreślnik.";
            }
            return null;
        }

        /// <summary>
        /// Returns true on an HTTP success. Otherwise it fills the result and returns false. The
        /// KSeF exception description is used when present, but 401 and 429 override it with fixed
        /// messages.
        /// </summary>
        private bool Ok(HttpResult response, CertResultBase result)
        {
            if (response.Success) return true;

            KSeFExceptionInfo info = JsonHelper.ParseException(response.Body, response.StatusCode);
            result.ErrorCode = response.StatusCode.ToString(CultureInfo.InvariantCulture);
            result.ErrorMessage = info.HasException ? info.ExceptionDescription : "Błąd KSeF (HTTP " + response.StatusCode + ")";
            if (response.StatusCode == 401)
                result.ErrorMessage = "Brak autoryzacji - zaloguj się ponownie.";
            else if (response.StatusCode == 429)
                result.ErrorMessage = "Przekroczono limit zapytań do KSeF. Spróbuj ponownie za "
                    + (response.RetryAfterSeconds > 0 ? response.RetryAfterSeconds + " s." : "kilka minut.");
            _logger.Error("Certyfikaty KSeF: HTTP " + response.StatusCode + " - " + result.ErrorMessage);
            return false;
        }

        /// <summary>
        /// The raw exception message becomes the user-facing ErrorMessage and is written both to
        /// the log and to the error file under the calling method's name.
        /// </summary>
        private void Fail(CertResultBase result, Exception ex, string source)
        {
            result.ErrorCode = "INTERNAL_ERROR";
            result.ErrorMessage = ex.Message;
            _logger.Error(source + ": " + ex.Message);
            _logger.LogErrorToFile(source, 0, ex.Message);
        }

        /// <summary>
        /// Parsing uses the invariant culture with DateTimeStyles.None, so a timestamp carrying an
        /// offset or Z is converted to local time. Missing or invalid input yields
        /// DateTime.MinValue.
        /// </summary>
        private static DateTime ParseDate(string value)
        {
            DateTime parsed;
            if (!string.IsNullOrEmpty(value) && DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed))
                return parsed;
            return DateTime.MinValue;
        }

        /// <summary>
        /// Backslashes are doubled before quotes are escaped, so the backslashes added for quotes
        /// are not doubled again. For example, a"b\c becomes a\"b\\c, and null or empty input
        /// becomes "".
        /// </summary>
        private static string EscapeJson(string value)
        {
            if (string.IsNullOrEmpty(value)) return "";
            return value.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }
    }
}
