/*
 * Drives the KSeF login lifecycle around one shared config object held in
 * AppState.Instance.Config, which Initialize stores and the network and token methods then read
 * and update. A login first gets a challenge, then sends either an encrypted token or a signed
 * XAdES document. It then polls the authentication status with the returned authenticationToken
 * and redeems that token for an access/refresh pair. The pair, its expiry and the NIP/base URL it
 * was issued for are written back into the config. IsTokenValid and RefreshToken check that
 * recorded context, and EnsureTokenValid chains refresh with optional re-auth hooks. Each
 * successful login or refresh raises AuthSucceeded.
 */
using System;
using System.Collections.Generic;
using System.Text;
using KSeFClient.Infrastructure;
using KSeFClient.Models;
using KSeFClient.Constants;

namespace KSeFClient.Services
{
    /// <summary>
    /// Serwis uwierzytelniania KSeF.
    /// Obsługuje: Token KSeF, podpis XAdES, odswiezanie tokena.
    /// </summary>
    public class KSeFAuthService
    {
        /// <summary>
        /// Transport for every request; the Success, StatusCode and Body of its results drive all
        /// error branches below.
        /// </summary>
        private readonly KSeFHttpClient _http;
        /// <summary>
        /// Holds the KSeF public certificates; its KeysLoaded flag gates token encryption, and
        /// LoadPublicKeys is what fills it.
        /// </summary>
        private readonly KSeFCryptoService _crypto;
        private readonly Logger _logger;

        /// <summary>
        /// Dependencies are stored as given, with no null checks, and are shared by all instance
        /// methods.
        /// </summary>
        public KSeFAuthService(KSeFHttpClient http, KSeFCryptoService crypto, Logger logger)
        {
            _http = http;
            _crypto = crypto;
            _logger = logger;
        }

        // ================================================================
        //  INICJALIZACJA
        // ================================================================

        /// <summary>Inicjalizuje klienta KSeF z konfiguracją.</summary>
        public bool Initialize(KSeFConfig config)
        {
            try
            {
                // Stored before the environment alias is resolved; every later method reads the
                // config back from AppState rather than taking it as a parameter.
                AppState.Instance.Config = config;

                // The match trims and upper-cases, so " test " or "Test" both select EnvTest. A
                // null BaseUrl becomes "" here, matches no case and stays null. Any other text is
                // treated as a complete URL.
                switch ((config.BaseUrl ?? "").Trim().ToUpperInvariant())
                {
                    case "TEST": config.BaseUrl = AppConstants.EnvTest; break;
                    case "DEMO": config.BaseUrl = AppConstants.EnvDemo; break;
                    case "PROD": config.BaseUrl = AppConstants.EnvProd; break;
                    // Pozostala wartosc to gotowy URL - zostawiamy bez zmian.
                }

                _logger.Log("Inicjalizacja KSeF, srodowisko: " + config.BaseUrl);
                // Returns true whenever no exception occurs; the resulting BaseUrl is not checked
                // for being a usable address.
                return true;
            }
            catch (Exception ex)
            {
                _logger.Error("Initialize: " + ex.Message);
                return false;
            }
        }

        // ================================================================
        //  CHALLENGE
        // ================================================================

        /// <summary>Pobiera challenge do uwierzytelniania.</summary>
        public KSeFAuthChallenge GetAuthChallenge(string identifierType = "nip")
        {
            // Starts as an unsuccessful result; each exit path fills either Challenge/Timestamp or
            // ErrorCode/ErrorMessage.
            var result = new KSeFAuthChallenge();

            try
            {
                var config = AppState.Instance.Config;
                // Endpoints are built by plain concatenation, so BaseUrl must already hold a full
                // URL, as Initialize ensures for the TEST/DEMO/PROD aliases.
                var url = config.BaseUrl + ApiEndpoints.AuthChallenge;

                // An empty IdentifierType falls back to "Nip". AuthenticateWithToken applies the
                // same default, so the challenge and the token request name the same context.
                var idType = string.IsNullOrEmpty(config.IdentifierType) ? "Nip" : config.IdentifierType;
                var body = "{\"contextIdentifier\":{\"type\":\"" + idType + "\",\"value\":\"" + config.NIP + "\"}}";

                // The null third argument means no bearer token is sent. RefreshToken and
                // RedeemToken pass a token in this position.
                var httpResult = _http.PostJson(url, body, null);

                if (!httpResult.Success)
                {
                    // Message priority is the server's structured exception description first,
                    // then the generic status-code text from FormatAuthError.
                    var exInfo = JsonHelper.ParseException(httpResult.Body, httpResult.StatusCode);
                    result.ErrorCode = httpResult.StatusCode.ToString();
                    result.ErrorMessage = exInfo.HasException
                        ? exInfo.ExceptionDescription
                        : FormatAuthError(httpResult.StatusCode, httpResult.Body);
                    return result;
                }

                var json = JsonHelper.Parse(httpResult.Body);
                // KSeF v2 zwraca camelCase (challenge, timestamp).
                result.Challenge = JsonHelper.GetString(json, "challenge");
                result.Timestamp = JsonHelper.GetString(json, "timestamp");
                // Success depends only on a non-empty challenge. An empty timestamp still counts
                // as success and is passed on as-is to EncryptToken later.
                result.Success = !string.IsNullOrEmpty(result.Challenge);

                // Only the first 20 characters are logged, followed by "..."; a 36-character
                // challenge shows 20 characters, a 10-character one shows all 10.
                _logger.Log("Challenge otrzymany: " + result.Challenge.Substring(0, Math.Min(20, result.Challenge.Length)) + "...");
            }
            catch (Exception ex)
            {
                // Any exception becomes INTERNAL_ERROR and is written both to the normal log and
                // to the error file.
                result.ErrorCode = "INTERNAL_ERROR";
                result.ErrorMessage = ex.Message;
                _logger.Error("GetAuthChallenge: " + ex.Message);
                _logger.LogErrorToFile("GetAuthChallenge", 0, ex.Message);
            }

            return result;
        }

        // ================================================================
        //  KSeF TOKEN
        // ================================================================

        /// <summary>Uwierzytelnia używając KSeF tokena.</summary>
        public KSeFAuthResult AuthenticateWithToken(string token, KSeFAuthChallenge challenge)
        {
            var result = new KSeFAuthResult();

            try
            {
                var config = AppState.Instance.Config;

                // Public keys are loaded lazily on the first token login. A failed load stops the
                // login before any token is encrypted or sent.
                if (!_crypto.KeysLoaded)
                {
                    if (!LoadPublicKeys())
                    {
                        result.ErrorCode = "KEY_LOAD_ERROR";
                        result.ErrorMessage = "Nie udało się załadować kluczy publicznych KSeF";
                        return result;
                    }
                }

                // Zaszyfruj token z timestampem z challenge.
                var encryptedToken = _crypto.EncryptToken(token, challenge.Timestamp);

                // An empty encryption result is treated as a failure before anything is posted to
                // the server.
                if (string.IsNullOrEmpty(encryptedToken))
                {
                    result.ErrorCode = "ENCRYPT_ERROR";
                    result.ErrorMessage = "Nie udało się zaszyfrować tokena";
                    return result;
                }

                // ===== DIAGNOSTIC =====
                _logger.LogStartup("[DIAG] encryptedToken.Length = " + encryptedToken.Length);
                _logger.LogStartup("[DIAG] NIP = " + config.NIP);
                // ===== END DIAGNOSTIC =====

                var url = config.BaseUrl + ApiEndpoints.AuthKsefToken;

                // ===== DIAGNOSTIC =====
                _logger.LogStartup("[DIAG] URL = " + url);
                // ===== END DIAGNOSTIC =====

                // Wybierz typ identyfikatora z configa
                var idType = string.IsNullOrEmpty(config.IdentifierType) ? "Nip" : config.IdentifierType;
                // The body echoes the challenge string next to the encrypted token. The challenge
                // object passed in should come from GetAuthChallenge for this same NIP and
                // identifier type.
                var body = "{"
                    + "\"contextIdentifier\":{\"type\":\"" + idType + "\",\"value\":\"" + config.NIP + "\"}"
                    + ",\"challenge\":\"" + challenge.Challenge + "\","
                    + "\"encryptedToken\":\"" + encryptedToken + "\"}";

                _logger.LogStartup("[DIAG] Request body length = " + body.Length);

                // The timing uses the local clock and is only written to the startup log; it has
                // no effect on the result.
                var startTime = DateTime.Now;
                var httpResult = _http.PostJson(url, body, null);
                var elapsedMs = (DateTime.Now - startTime).TotalMilliseconds;
                _logger.LogStartup("[DIAG] Response time = " + elapsedMs.ToString("F0") + " ms");
                _logger.LogStartup("[DIAG] Response status = " + httpResult.StatusCode);
                _logger.LogStartup("[DIAG] Response body length = " + (httpResult.Body != null ? httpResult.Body.Length : 0));

                if (!httpResult.Success)
                {
                    var exInfo = JsonHelper.ParseException(httpResult.Body, httpResult.StatusCode);
                    result.ErrorCode = httpResult.StatusCode.ToString();
                    result.ErrorMessage = exInfo.HasException
                        ? exInfo.ExceptionDescription
                        : FormatAuthError(httpResult.StatusCode, httpResult.Body);

                    // A 401 replaces whatever message was chosen above, including a
                    // server-provided description, with a fixed hint about the token settings.
                    if (httpResult.StatusCode == 401)
                    {
                        result.ErrorMessage = "Token wygasł lub jest nieprawidłowy. Sprawdź token w ustawieniach.";
                    }

                    return result;
                }

                // Odpowiedz zawiera referenceNumber oraz authenticationToken,
                // ktorego status sprawdzamy przed pobraniem tokenow.
                var json = JsonHelper.Parse(httpResult.Body);
                result.ReferenceNumber = JsonHelper.GetString(json, "referenceNumber");

                // authenticationToken is read first as an object with a "token" field. If that
                // gives nothing, the same key is read as a plain string, so both response shapes
                // work.
                var authTokenObj = JsonHelper.GetDict(json, "authenticationToken");
                var authToken = authTokenObj != null
                    ? JsonHelper.GetString(authTokenObj, "token")
                    : "";
                if (string.IsNullOrEmpty(authToken))
                {
                    authToken = JsonHelper.GetString(json, "authenticationToken");
                }

                _logger.Log("referenceNumber: " + result.ReferenceNumber);
                _logger.Log("authToken: dlugosc " + (authToken != null ? authToken.Length : 0));

                // Without an authenticationToken neither status polling nor redeem can run, so the
                // login ends here with NO_TOKEN.
                if (string.IsNullOrEmpty(authToken))
                {
                    result.ErrorCode = "NO_TOKEN";
                    result.ErrorMessage = "Brak authenticationToken w odpowiedzi";
                    return result;
                }

                // Sprawdź status uwierzytelniania
                _logger.Log("Czekam na zakończenie przetwarzania (polling statusu)...");
                // Blocks while CheckAuthStatus polls. Its error code is kept, and its message gets
                // a fixed prefix whatever the actual cause was.
                var statusResult = CheckAuthStatus(result.ReferenceNumber, authToken);
                if (!statusResult.Success)
                {
                    result.ErrorCode = statusResult.ErrorCode;
                    result.ErrorMessage = "Timeout oczekiwania na status: " + statusResult.ErrorMessage;
                    return result;
                }

                // Pobierz tokeny
                _logger.Log("Status OK - pobieram accessToken z /auth/token/redeem...");
                // Redeem is authorised with the same authenticationToken that was used for
                // polling, not with the KSeF token supplied by the caller.
                var redeemResult = RedeemToken(authToken);
                if (!redeemResult.Success)
                {
                    result.ErrorCode = redeemResult.ErrorCode;
                    result.ErrorMessage = redeemResult.ErrorMessage;
                    return result;
                }

                result.AccessToken = redeemResult.AccessToken;
                result.RefreshToken = redeemResult.RefreshToken;
                result.ExpiresIn = redeemResult.ExpiresIn;
                result.Success = true;

                // Zapisz w konfiguracji
                config.AccessToken = result.AccessToken;
                config.RefreshToken = result.RefreshToken;
                // Expiry is measured from the moment this response is processed: an ExpiresIn of
                // 900 processed at 12:00:00 gives 12:15:00.
                config.TokenExpiry = DateTime.Now.AddSeconds(result.ExpiresIn);
                // Records the NIP and base URL the token belongs to. TokenMatchesContext later
                // compares them, so IsTokenValid fails and RefreshToken refuses once either value
                // changes.
                config.TokenNIP = config.NIP;
                config.TokenBaseUrl = config.BaseUrl;
                // The login reference number is kept as SessionId; TerminateSession builds its URL
                // from it.
                config.SessionId = result.ReferenceNumber;

                // Resetuj stany blokad - nowy token = nowa sesja
                AppState.Instance.LastExportTime = DateTime.MinValue;
                AppState.Instance.QueryRateLimitedUntil = DateTime.MinValue;

                _logger.Log("Uwierzytelnianie pomyślne. Token ważny do " + config.TokenExpiry.ToString("HH:mm:ss"));
                
                // Powiadom subskrybentow
                RaiseAuthSucceeded();
            }
            catch (Exception ex)
            {
                // Reached also when a step above throws after partial updates. ErrorCode is set to
                // INTERNAL_ERROR and the exception is logged to both outputs.
                result.ErrorCode = "INTERNAL_ERROR";
                result.ErrorMessage = ex.Message;
                _logger.Error("AuthenticateWithToken: " + ex.Message);
                _logger.LogErrorToFile("AuthenticateWithToken", 0, ex.Message);
            }

            return result;
        }

        // ================================================================
        //  XADES SIGNATURE
        // ================================================================

        /// <summary>Uwierzytelnia używając podpisanego XAdES.</summary>
        public KSeFAuthResult AuthenticateWithXades(string signedXml, bool allowSelfSigned)
        {
            var result = new KSeFAuthResult();

            try
            {
                var config = AppState.Instance.Config;

                // An empty document means signing failed upstream. It is rejected locally without
                // contacting the server.
                if (string.IsNullOrEmpty(signedXml))
                {
                    result.ErrorCode = "NO_SIGNATURE";
                    result.ErrorMessage = "Brak podpisanego dokumentu - podpisywanie nie powiodlo sie";
                    return result;
                }

                var url = config.BaseUrl + ApiEndpoints.AuthXades;
                // With allowSelfSigned the request asks the server to skip certificate chain
                // verification via a query parameter; otherwise the URL is unchanged.
                if (allowSelfSigned)
                {
                    url += "?verifyCertificateChain=false";
                }

                _logger.Log("Uwierzytelnianie podpisem - wysylam dokument do KSeF...");
                // The signed XML is posted without a bearer token. The document itself carries the
                // authentication.
                var httpResult = _http.PostXml(url, signedXml, null);

                if (!httpResult.Success)
                {
                    var exInfo = JsonHelper.ParseException(httpResult.Body, httpResult.StatusCode);
                    result.ErrorCode = httpResult.StatusCode.ToString();
                    result.ErrorMessage = exInfo.HasException
                        ? exInfo.ExceptionDescription
                        : FormatAuthError(httpResult.StatusCode, httpResult.Body);

                    // As in the token path, a 401 replaces any earlier message, here with a hint
                    // about certificate validity and NIP permissions.
                    if (httpResult.StatusCode == 401)
                    {
                        result.ErrorMessage = "KSeF odrzucil podpis. Sprawdz, czy certyfikat jest wazny i czy podmiot ma uprawnienia do tego NIP.";
                    }

                    // Unlike the token path, HTTP failures here are also written to the error log
                    // with the status code.
                    _logger.Error("AuthenticateWithXades: HTTP " + httpResult.StatusCode + " - " + result.ErrorMessage);
                    return result;
                }

                var json = JsonHelper.Parse(httpResult.Body);
                result.ReferenceNumber = JsonHelper.GetString(json, "referenceNumber");

                // Same dual lookup as the token path: an object with "token" is tried first, then
                // a plain string under the same key.
                var authTokenObj = JsonHelper.GetDict(json, "authenticationToken");
                var authToken = authTokenObj != null
                    ? JsonHelper.GetString(authTokenObj, "token")
                    : "";
                if (string.IsNullOrEmpty(authToken))
                {
                    authToken = JsonHelper.GetString(json, "authenticationToken");
                }

                // Brak authenticationToken = nie mozemy przejsc do pollingu statusu.
                if (string.IsNullOrEmpty(authToken))
                {
                    // Without an authenticationToken there is nothing to poll or redeem, so the
                    // flow stops with NO_TOKEN.
                    result.ErrorCode = "NO_TOKEN";
                    result.ErrorMessage = "Brak authenticationToken w odpowiedzi";
                    return result;
                }

                _logger.Log("Dokument przyjety (referenceNumber: " + result.ReferenceNumber + ")");

                // Sprawdź status uwierzytelniania
                var statusResult = CheckAuthStatus(result.ReferenceNumber, authToken);
                // Status failures keep the code from CheckAuthStatus and get a signature-specific
                // message prefix.
                if (!statusResult.Success)
                {
                    result.ErrorCode = statusResult.ErrorCode;
                    result.ErrorMessage = "Uwierzytelnianie nie powiodlo sie: " + statusResult.ErrorMessage;
                    return result;
                }

                // Pobierz tokeny
                var redeemResult = RedeemToken(authToken);
                if (!redeemResult.Success)
                {
                    result.ErrorCode = redeemResult.ErrorCode;
                    result.ErrorMessage = redeemResult.ErrorMessage;
                    return result;
                }

                // Copies the redeemed pair into the result before the config is updated. A redeem
                // failure above leaves the config untouched.
                result.AccessToken = redeemResult.AccessToken;
                result.RefreshToken = redeemResult.RefreshToken;
                result.ExpiresIn = redeemResult.ExpiresIn;
                result.Success = true;

                // Zapisz w konfiguracji
                config.AccessToken = result.AccessToken;
                config.RefreshToken = result.RefreshToken;
                // Same expiry rule as the token path: local now plus the derived lifetime in
                // seconds.
                config.TokenExpiry = DateTime.Now.AddSeconds(result.ExpiresIn);
                // Records the issuing context, which later refresh and validity checks compare
                // against.
                config.TokenNIP = config.NIP;
                config.TokenBaseUrl = config.BaseUrl;
                config.SessionId = result.ReferenceNumber;

                // Resetuj stany blokad - nowy token = nowa sesja
                AppState.Instance.LastExportTime = DateTime.MinValue;
                // Throttling markers are cleared exactly as after a token login, since both flows
                // start a new session.
                AppState.Instance.QueryRateLimitedUntil = DateTime.MinValue;

                _logger.Log("Uwierzytelnianie podpisem zakonczone sukcesem. Token wazny do " + config.TokenExpiry.ToString("HH:mm:ss"));
                
                // Powiadom subskrybentow
                RaiseAuthSucceeded();
            }
            catch (Exception ex)
            {
                // Any exception becomes INTERNAL_ERROR and goes to both the normal log and the
                // error file.
                result.ErrorCode = "INTERNAL_ERROR";
                result.ErrorMessage = ex.Message;
                _logger.Error("AuthenticateWithXades: " + ex.Message);
                _logger.LogErrorToFile("AuthenticateWithXades", 0, ex.Message);
            }

            return result;
        }

        // ================================================================
        //  REFRESH TOKEN
        // ================================================================

        /// <summary>Odświeża access token używając refresh tokena.</summary>
        public KSeFAuthResult RefreshToken()
        {
            var result = new KSeFAuthResult();

            try
            {
                var config = AppState.Instance.Config;

                // Without a stored refresh token no request is made; EnsureTokenValid then moves
                // on to the re-auth hooks.
                if (string.IsNullOrEmpty(config.RefreshToken))
                {
                    result.ErrorCode = "NO_REFRESH_TOKEN";
                    result.ErrorMessage = "Brak refresh tokena";
                    return result;
                }

                // Token jest wiazany z kontekstem (NIP, URL), w ktorym go wydano.
                // Odswiezamy tylko jesli biezacy kontekst odpowiada temu tokenowi.
                if (!TokenMatchesContext(config))
                {
                    // Reached when the token's recorded NIP or base URL differs from the current
                    // config. For example, switching NIP after login forces a full login instead
                    // of refreshing a token issued for the old one.
                    result.ErrorCode = "CONTEXT_CHANGED";
                    result.ErrorMessage = "Token wydany dla NIP " + config.TokenNIP + " (" + config.TokenBaseUrl + "), " +
                        "biezacy NIP " + config.NIP + " (" + config.BaseUrl + ") - wymagane pelne logowanie";
                    _logger.Log("RefreshToken: " + result.ErrorMessage);
                    return result;
                }

                var url = config.BaseUrl + ApiEndpoints.AuthTokenRefresh;

                // The body is empty, and the refresh token is passed in the bearer position, the
                // same way redeem passes the authenticationToken.
                var httpResult = _http.PostJson(url, "", config.RefreshToken);

                if (!httpResult.Success)
                {
                    var exInfo = JsonHelper.ParseException(httpResult.Body, httpResult.StatusCode);
                    result.ErrorCode = httpResult.StatusCode.ToString();
                    // Unlike the login paths, FormatAuthError is not used here; without a
                    // structured exception the raw response body becomes the message.
                    result.ErrorMessage = exInfo.HasException ? exInfo.ExceptionDescription : httpResult.Body;
                    _logger.Log("RefreshToken: HTTP " + httpResult.StatusCode + " - " + result.ErrorMessage);
                    return result;
                }

                // KSeF v2 /auth/token/refresh zwraca:
                // { accessToken: { token, ... }, refreshToken: { token, ... } }
                var json = JsonHelper.Parse(httpResult.Body);
                // The access token may come as an object with "token" or as a plain string under
                // the same key.
                var accessTokenObj = JsonHelper.GetDict(json, "accessToken");
                result.AccessToken = accessTokenObj != null
                    ? JsonHelper.GetString(accessTokenObj, "token")
                    : JsonHelper.GetString(json, "accessToken");
                var refreshTokenObj = JsonHelper.GetDict(json, "refreshToken");
                // A refresh token is taken only from the object form; if absent, the empty string
                // triggers the fallback below.
                result.RefreshToken = refreshTokenObj != null
                    ? JsonHelper.GetString(refreshTokenObj, "token")
                    : "";

                // Jesli zwrocono tylko nowy accessToken, zostawiamy dotychczasowy refresh token
                if (string.IsNullOrEmpty(result.RefreshToken))
                {
                    // Keeps the existing refresh token when the response carries no new one, so a
                    // later refresh can still run.
                    result.RefreshToken = config.RefreshToken;
                }

                // Lifetime comes from the JWT claims, else from validUntil in the object, else 900
                // seconds. The same helper is used for redeem.
                result.ExpiresIn = GetAccessTokenLifetimeSeconds(result.AccessToken, accessTokenObj);
                result.Success = !string.IsNullOrEmpty(result.AccessToken);

                if (result.Success)
                {
                    config.AccessToken = result.AccessToken;
                    config.RefreshToken = result.RefreshToken;
                    // TokenNIP and TokenBaseUrl are not rewritten because the context check above
                    // has already confirmed they match.
                    config.TokenExpiry = DateTime.Now.AddSeconds(result.ExpiresIn);
                    _logger.Log("Token odswiezony. Wazny do " + config.TokenExpiry.ToString("HH:mm:ss") + " (" + result.ExpiresIn + " s)");
                    // Subscribers are notified on refresh as well as on full logins.
                    RaiseAuthSucceeded();
                }
                else
                {
                    // On this path the config keeps its old tokens and no ErrorCode is assigned.
                    // Callers such as EnsureTokenValid look only at Success.
                    _logger.Log("RefreshToken: brak accessToken w odpowiedzi /auth/token/refresh");
                }
            }
            catch (Exception ex)
            {
                // Unlike the login methods, refresh exceptions are not written to the error file.
                result.ErrorCode = "INTERNAL_ERROR";
                result.ErrorMessage = ex.Message;
                _logger.Error("RefreshToken: " + ex.Message);
            }

            return result;
        }

        /// <summary>Sprawdza czy token jest ważny (z 5-minutowym marginesem).</summary>
        public bool IsTokenValid()
        {
            var config = AppState.Instance.Config;

            if (!string.IsNullOrEmpty(config.AccessToken))
            {
                // A token is valid only with more than five minutes left: at 12:00 an expiry of
                // 12:04 fails here, while 12:06 goes on to the context check.
                if (config.TokenExpiry > DateTime.Now.AddMinutes(5))
                {
                    // A token that is still valid in time is rejected when it was issued for
                    // another NIP or base URL.
                    return TokenMatchesContext(config);
                }
            }

            return false;
        }

        /// <summary>Sprawdza, czy token zostal wydany dla biezacego NIP i adresu serwera.</summary>
        private static bool TokenMatchesContext(KSeFConfig config)
        {
            // No recorded NIP counts as a match. After ClearSession this lets a later token pass,
            // and IsTokenValid still fails then because AccessToken is empty.
            if (string.IsNullOrEmpty(config.TokenNIP))
            {
                return true;
            }

            // NIP comparison is exact and case-sensitive; a null current NIP is compared as "".
            if (string.Equals(config.TokenNIP, config.NIP ?? "", StringComparison.Ordinal))
            {
                return string.Equals(config.TokenBaseUrl ?? "", config.BaseUrl ?? "", StringComparison.OrdinalIgnoreCase);
            }

            return false;
        }

        /// <summary>Hook pelnego re-auth, wywolywany gdy odswiezenie tokena
        /// sie nie powiodlo, a token nadal nie jest wazny.</summary>
        public Func<bool> FullReAuthCallback { get; set; }

        /// <summary>Opcjonalny hook - re-auth certyfikatem.
        /// Wykonywany PRZED FullReAuthCallback.</summary>
        public Func<bool> CertReAuthCallback { get; set; }

        /// <summary>Powiadamia o pomyslnym nowym tokenie (po AuthenticateWithToken,
        /// AuthenticateWithXades i RefreshToken).</summary>
        public event Action AuthSucceeded;

        /// <summary>
        /// The handler is copied into a local before the null check and the call. Subscriber
        /// exceptions are logged and swallowed because this runs inside the callers' try blocks
        /// after Success is set; an escaping exception would reach their catch and overwrite the
        /// successful result with INTERNAL_ERROR.
        /// </summary>
        private void RaiseAuthSucceeded()
        {
            var handler = AuthSucceeded;
            if (handler == null)
            {
                return;
            }
            try
            {
                handler();
            }
            catch (Exception ex)
            {
                _logger.Error("AuthSucceeded: " + ex.Message);
            }
        }

        /// <summary>Próbuje odnowić token automatycznie: najpierw refresh,
        /// potem hooki re-auth.</summary>
        public bool EnsureTokenValid(string context)
        {
            // Refresh is attempted first on every call, even when the current token is still
            // valid.
            try
            {
                _logger.Log(context + ": proba odswiezenia tokena...");
                var refreshResult = RefreshToken();
                // The hooks run only when the refresh fails; a successful refresh skips straight
                // to the final validity check.
                if (refreshResult == null || !refreshResult.Success)
                {
                    _logger.Log(context + ": Refresh nieudany - proba pelnego re-auth...");

                    // The certificate hook runs first when set. Its boolean return is ignored and
                    // only the token state it leaves behind matters. Exceptions are logged so the
                    // full re-auth can still be tried.
                    if (CertReAuthCallback != null)
                    {
                        try
                        {
                            CertReAuthCallback();
                        }
                        catch (Exception ex)
                        {
                            _logger.Error(context + ": Re-auth certyfikatem: " + ex.Message);
                        }
                    }

                    // Validity is checked again after the certificate hook, so a successful
                    // certificate re-auth skips the full re-auth.
                    if (!IsTokenValid() && FullReAuthCallback != null)
                    {
                        try
                        {
                            FullReAuthCallback();
                        }
                        catch (Exception ex)
                        {
                            _logger.Error(context + ": Pelny re-auth: " + ex.Message);
                        }
                    }
                    else if (!IsTokenValid())
                    {
                        // Reached when no full re-auth hook is set and the token is still invalid.
                        // When the token is already valid, nothing is logged here.
                        _logger.Log(context + ": Brak hooka pelnego re-auth - pomijam");
                    }
                }

                // The outcome rests only on IsTokenValid, including its five-minute margin and
                // context check. A refresh that yields a token with under five minutes of life
                // still returns false.
                if (IsTokenValid())
                {
                    _logger.Log(context + ": Token odnowiony");
                    return true;
                }

                _logger.Log(context + ": Nie udalo sie odnowic tokena");
                return false;
            }
            catch (Exception ex)
            {
                // Exceptions become false instead of propagating, so callers only see whether a
                // usable token exists.
                _logger.Error("EnsureTokenValid: " + ex.Message);
                return false;
            }
        }

        /// <summary>Czyści sesję.</summary>
        public void ClearSession()
        {
            // Clears local state only and makes no server call; use TerminateSession to also end
            // the session remotely.
            var config = AppState.Instance.Config;
            config.AccessToken = "";
            config.RefreshToken = "";
            config.SessionId = "";
            // MinValue expiry makes IsTokenValid fail even if an access token were restored
            // without a new expiry.
            config.TokenExpiry = DateTime.MinValue;
            config.TokenNIP = "";
            config.TokenBaseUrl = "";
        }

        // ================================================================
        //  HELPERY
        // ================================================================

        /// <summary>Ladowanie kluczy publicznych KSeF wymaganych do szyfrowania
        /// tokena i faktur.</summary>
        public bool LoadPublicKeys()
        {
            try
            {
                var config = AppState.Instance.Config;
                // The certificate endpoint is read from the current BaseUrl, so keys follow the
                // environment selected at the time of the call.
                var url = config.BaseUrl + ApiEndpoints.SecurityCerts;

                // Fetched without a bearer token; it runs before any access token exists, from
                // AuthenticateWithToken.
                var httpResult = _http.Get(url, null);

                if (!httpResult.Success)
                {
                    _logger.Error("LoadPublicKeys: HTTP " + httpResult.StatusCode);
                    return false;
                }

                // KSeF zwraca klucze dla tokena (Authentication) i faktur (Online).
                // Nie zakładamy kolejności - rozpoznajemy je po polu "type".
                string tokenCert = "";
                string onlineCert = "";
                // The body is tried first as a top-level array. If that yields null or no items,
                // it is read as an object holding publicKeyCertificateList.
                var keys = JsonHelper.ParseArray(httpResult.Body);
                if (keys == null || keys.Count == 0)
                {
                    var root = JsonHelper.Parse(httpResult.Body);
                    if (root != null)
                    {
                        keys = JsonHelper.GetArray(root, "publicKeyCertificateList");
                    }
                }
                // Only a missing list is treated as invalid. An empty list continues, passes empty
                // certificates to the crypto service and returns its KeysLoaded state.
                if (keys == null)
                {
                    _logger.Error("LoadPublicKeys: Nieprawidlowy JSON");
                    return false;
                }

                // idx counts dictionary entries, including those without a certificate. It drives
                // the positional fallback for untyped entries and the count in the log line.
                int idx = 0;
                foreach (var item in keys)
                {
                    var d = item as Dictionary<string, object>;
                    if (d != null)
                    {
                        idx++;
                        var cert = JsonHelper.GetString(d, "certificate");
                        var type = JsonHelper.GetString(d, "type");

                        // An entry without a certificate is skipped after being counted, so it can
                        // still shift the positional fallback for the entries that follow.
                        if (string.IsNullOrEmpty(cert)) continue;

                        // Each role accepts two type names, and a later entry of the same role
                        // overwrites an earlier one. Untyped entries are assigned by position: the
                        // first is used for tokens and the second for invoices, and any further
                        // untyped entries are ignored.
                        if (type == "Authentication" || type == "tokenEncryption")
                        {
                            tokenCert = cert;
                        }
                        else if (type == "Online" || type == "invoiceEncryption")
                        {
                            onlineCert = cert;
                        }
                        else if (string.IsNullOrEmpty(type))
                        {
                            // Fallback gdyby API nie zwrocilo type
                            if (idx == 1 && string.IsNullOrEmpty(tokenCert)) tokenCert = cert;
                            else if (idx == 2 && string.IsNullOrEmpty(onlineCert)) onlineCert = cert;
                        }
                    }
                }

                // Either certificate may still be empty here; whether loading succeeded is decided
                // by the crypto service's KeysLoaded, not by the count logged next.
                _crypto.SetCertificates(tokenCert, onlineCert);
                _logger.Log("Klucze publiczne KSeF zaladowane (" + idx + " certyfikatow)");
                return _crypto.KeysLoaded;
            }
            catch (Exception ex)
            {
                _logger.Error("LoadPublicKeys: " + ex.Message);
                return false;
            }
        }

        /// <summary>Kończy sesję na serwerze i czyści lokalne tokeny.</summary>
        public bool TerminateSession()
        {
            try
            {
                var config = AppState.Instance.Config;
                // Without an access token there is nothing to end on the server. It returns true
                // without clearing the remaining session fields.
                if (string.IsNullOrEmpty(config.AccessToken)) return true;

                // SessionId is the reference number of the login; empty before the first one
                // ("/sessions//terminate").
                var url = config.BaseUrl + ApiEndpoints.SessionsTerminate + config.SessionId + "/terminate";
                // The session reference number from the last login is inserted into the path, and
                // the access token is sent as bearer.
                var httpResult = _http.Get(url, config.AccessToken);

                // Local tokens are cleared whatever the server answered; the return value reports
                // only the HTTP outcome.
                ClearSession();
                return httpResult.Success;
            }
            catch (Exception ex)
            {
                _logger.Error("TerminateSession: " + ex.Message);
                // Local tokens are also cleared when the request throws, so a failed terminate
                // still logs the client out locally.
                ClearSession();
                return false;
            }
        }

        /// <summary>Sprawdza status uwierzytelniania.</summary>
        private KSeFAuthResult CheckAuthStatus(string referenceNumber, string authToken)
        {
            var result = new KSeFAuthResult();

            try
            {
                var config = AppState.Instance.Config;
                // The reference number is appended directly to the status endpoint path.
                var url = config.BaseUrl + ApiEndpoints.AuthStatus + referenceNumber;

                _logger.LogStartup("[DIAG] CheckAuthStatus URL = " + url);
                // Up to 60 requests. The one-second sleep happens only after processing codes and
                // request time adds to it, so the total wait can exceed 60 seconds.
                int maxRetries = 60; // 60 prob co 1 sekunde
                _logger.LogStartup("[DIAG] CheckAuthStatus maxRetries = " + maxRetries);

                for (int i = 0; i < maxRetries; i++)
                {
                    var pollStart = DateTime.Now;
                    // Polling is authorised with the authenticationToken from the login response,
                    // not with an access token.
                    var httpResult = _http.Get(url, authToken);
                    var pollMs = (DateTime.Now - pollStart).TotalMilliseconds;
                    _logger.LogStartup("[DIAG] Poll #" + i + " time=" + pollMs.ToString("F0") + "ms status=" + httpResult.StatusCode);

                    if (httpResult.Success)
                    {
                        var json = JsonHelper.Parse(httpResult.Body);

                        // Status jako obiekt { status: { code, description } },
                        // z fallbackiem na pola processingCode i code.
                        var statusCode = "";
                        // The status code is looked up in order: status.code, then top-level
                        // processingCode, then top-level code.
                        var statusDict = JsonHelper.GetDict(json, "status");
                        if (statusDict != null)
                        {
                            statusCode = JsonHelper.GetString(statusDict, "code");
                        }
                        if (string.IsNullOrEmpty(statusCode))
                        {
                            statusCode = JsonHelper.GetString(json, "processingCode");
                        }
                        if (string.IsNullOrEmpty(statusCode))
                        {
                            statusCode = JsonHelper.GetString(json, "code");
                        }

                        _logger.Log("Proba #" + i + " - status: " + statusCode);

                        // A "200" code, or a successful response with no status code at all, ends
                        // polling as success.
                        if (statusCode == "200" || string.IsNullOrEmpty(statusCode))
                        {
                            // 200 = sukces lub pusty kod
                            _logger.LogStartup("[DIAG] CheckAuthStatus: SUCCESS (kod " + statusCode + ")");
                            result.Success = true;
                            return result;
                        }

                        // Codes 100 and 150 are treated as still in progress; the loop sleeps one
                        // second and polls again.
                        if (statusCode == "150" || statusCode == "100")
                        {
                            // Processing - czekaj i powtórz
                            _logger.LogStartup("[DIAG] CheckAuthStatus: processing... (kod " + statusCode + ")");
                            System.Threading.Thread.Sleep(1000);
                            continue;
                        }

                        // Inny kod = błąd uwierzytelniania
                        _logger.LogStartup("[DIAG] CheckAuthStatus: ERROR (kod " + statusCode + ")");
                        // Any other code ends polling at once. The description comes from
                        // status.description, then statusDescription, otherwise a generic message
                        // containing the code.
                        result.ErrorCode = statusCode;
                        var descr = "";
                        if (statusDict != null)
                        {
                            descr = JsonHelper.GetString(statusDict, "description");
                        }
                        if (string.IsNullOrEmpty(descr))
                        {
                            descr = JsonHelper.GetString(json, "statusDescription");
                        }
                        result.ErrorMessage = !string.IsNullOrEmpty(descr)
                            ? descr
                            : "Błąd statusu uwierzytelniania (kod " + statusCode + ")";
                        return result;
                    }
                    else
                    {
                        // An HTTP failure stops polling immediately without retrying, using the
                        // same message priority as the other requests.
                        var exInfo = JsonHelper.ParseException(httpResult.Body, httpResult.StatusCode);
                        result.ErrorCode = httpResult.StatusCode.ToString();
                        result.ErrorMessage = exInfo.HasException
                            ? exInfo.ExceptionDescription
                            : FormatAuthError(httpResult.StatusCode, httpResult.Body);
                        return result;
                    }
                }

                // Reached only when all 60 responses carried an in-progress code.
                result.ErrorCode = "TIMEOUT";
                result.ErrorMessage = "Przekroczono limit prób sprawdzania statusu uwierzytelniania (60 sekund)";
            }
            catch (Exception ex)
            {
                // Exceptions, including those from parsing a status body, end polling with
                // INTERNAL_ERROR.
                result.ErrorCode = "INTERNAL_ERROR";
                result.ErrorMessage = ex.Message;
                _logger.Error("CheckAuthStatus: " + ex.Message);
            }

            return result;
        }

        /// <summary>Pobiera tokeny redeem (access + refresh).</summary>
        private KSeFAuthResult RedeemToken(string authToken)
        {
            var result = new KSeFAuthResult();

            try
            {
                var config = AppState.Instance.Config;
                // Redeem happens only after CheckAuthStatus has reported success; both login flows
                // call it in that order.
                var url = config.BaseUrl + ApiEndpoints.AuthTokenRedeem;

                // POST /auth/token/redeem z pustym body i authenticationToken jako Bearer.
                var httpResult = _http.PostJson(url, "", authToken);

                if (!httpResult.Success)
                {
                    var exInfo = JsonHelper.ParseException(httpResult.Body, httpResult.StatusCode);
                    result.ErrorCode = httpResult.StatusCode.ToString();
                    result.ErrorMessage = exInfo.HasException
                        ? exInfo.ExceptionDescription
                        : FormatAuthError(httpResult.StatusCode, httpResult.Body);
                    return result;
                }

                // { accessToken: { token, ... }, refreshToken: { token, ... } }
                // Czas zycia accessTokena wyznaczany z claimow JWT (exp - iat) lub validUntil.
                var json = JsonHelper.Parse(httpResult.Body);
                // The access token may be an object with "token" or a plain string. The object,
                // when present, is also passed on for its validUntil field.
                var accessTokenObj = JsonHelper.GetDict(json, "accessToken");
                result.AccessToken = accessTokenObj != null
                    ? JsonHelper.GetString(accessTokenObj, "token")
                    : JsonHelper.GetString(json, "accessToken");
                var refreshTokenObj = JsonHelper.GetDict(json, "refreshToken");
                // Unlike RefreshToken, a plain-string refreshToken is accepted here as well as the
                // object form.
                result.RefreshToken = refreshTokenObj != null
                    ? JsonHelper.GetString(refreshTokenObj, "token")
                    : JsonHelper.GetString(json, "refreshToken");
                // Derived lifetime; for example, a JWT with iat 1000 and exp 1900 gives 900
                // seconds.
                result.ExpiresIn = GetAccessTokenLifetimeSeconds(result.AccessToken, accessTokenObj);
                // Success needs only an access token. An empty refresh token still counts as
                // success and is stored as empty.
                result.Success = !string.IsNullOrEmpty(result.AccessToken);

                // ===== DIAGNOSTIC =====
                _logger.Log("RedeemToken: AccessToken: dlugosc " + (result.AccessToken != null ? result.AccessToken.Length : 0));
                _logger.Log("RedeemToken: czas zycia accessTokena " + result.ExpiresIn + " s");
                // ===== END DIAGNOSTIC =====

                if (!result.Success)
                {
                    // Error fields are filled only when no access token came back; the parsed
                    // refresh token and lifetime stay in the result.
                    result.ErrorCode = "NO_ACCESS_TOKEN";
                    result.ErrorMessage = "Brak accessToken w odpowiedzi /auth/token/redeem";
                }
            }
            catch (Exception ex)
            {
                // Exceptions become INTERNAL_ERROR and are written to the normal log only.
                result.ErrorCode = "INTERNAL_ERROR";
                result.ErrorMessage = ex.Message;
                _logger.Error("RedeemToken: " + ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Wyznacza czas zycia accessTokena.
        /// Kolejnosc zrodel:
        /// 1) claimy JWT (exp - iat),
        /// 2) pole validUntil z obiektu accessToken w odpowiedzi,
        /// 3) 900 s (15 min).
        /// </summary>
        public static long GetAccessTokenLifetimeSeconds(string accessToken, Dictionary<string, object> accessTokenObj)
        {
            // 1) JWT exp/iat (payload segment, base64url)
            try
            {
                // The claims are read only from a three-part dot-separated token; a null or opaque
                // token skips straight to validUntil.
                var parts = (accessToken ?? "").Split('.');
                if (parts.Length == 3)
                {
                    // Converts base64url to standard base64 by swapping characters and restoring
                    // padding. A remainder of 1 gets no padding, decoding then throws, and the
                    // catch moves on to the next source.
                    var b64 = parts[1].Replace('-', '+').Replace('_', '/');
                    switch (b64.Length % 4)
                    {
                        case 2: b64 += "=="; break;
                        case 3: b64 += "="; break;
                    }
                    var payloadJson = Encoding.UTF8.GetString(Convert.FromBase64String(b64));
                    var claims = JsonHelper.Parse(payloadJson);
                    // Missing claims default to 0. The lifetime is exp minus iat, counted from
                    // issue time rather than from now.
                    long exp = JsonHelper.GetLong(claims, "exp", 0);
                    long iat = JsonHelper.GetLong(claims, "iat", 0);
                    // The result is used only when iat is positive and exp is later; otherwise the
                    // validUntil source is tried.
                    if (iat > 0 && exp > iat)
                    {
                        return exp - iat;
                    }
                }
            }
            catch
            {
                // Nieczytelny JWT - przejdz do kolejnego zrodla
            }

            // 2) validUntil z odpowiedzi
            try
            {
                // accessTokenObj is null when the token came as a plain string. Any exception from
                // this lookup is caught and leads to the 900-second default.
                var validUntil = JsonHelper.GetString(accessTokenObj, "validUntil");
                if (!string.IsNullOrEmpty(validUntil))
                {
                    DateTimeOffset until;
                    if (DateTimeOffset.TryParse(validUntil, System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out until))
                    {
                        // Remaining time from now, truncated to whole seconds: 630.7 seconds ahead
                        // gives 630. A value at or below zero falls through to the default.
                        var seconds = (long)(until - DateTimeOffset.Now).TotalSeconds;
                        if (seconds > 0)
                        {
                            return seconds;
                        }
                    }
                }
            }
            catch
            {
                // Brak/niepoprawny validUntil - spadek do wartosci domyslnej
            }

            // 3) Fallback - 15 min
            return 900;
        }

        /// <summary>Formatuje komunikat o błędzie autoryzacji KSeF.</summary>
        private string FormatAuthError(int statusCode, string body)
        {
            // Maps common HTTP statuses to fixed messages. It is used only when the response body
            // carries no structured exception description.
            switch (statusCode)
            {
                case 400: return "Nieprawidłowe dane uwierzytelniania (400)";
                case 401: return "Brak autoryzacji - token wygasł lub jest nieprawidłowy (401)";
                case 403: return "Brak uprawnien do tego NIP (403)";
                case 404: return "Nie znaleziono zasobu (404)";
                case 500: return "Błąd wewnętrzny serwera KSeF (500)";
                case 503: return "Serwis KSeF niedostępny (503)";
                default:
                    // Status 0 is reported as a connection failure rather than an HTTP error.
                    if (statusCode == 0) return "Błąd połączenia z serwerem KSeF";
                    // Other statuses include the body, cut to its first 200 characters; a
                    // 350-character body shows characters 0 to 199.
                    return "Błąd HTTP " + statusCode + ": " + (body.Length > 200 ? body.Substring(0, 200) : body);
            }
        }
    }


}
