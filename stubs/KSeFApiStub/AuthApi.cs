/*
 * Imitates KSeF's public-key listing and token login, keeping all state in the shared Store and
 * touching its collections under store.Lock. A login first takes a challenge, whose time is cut to
 * whole milliseconds so that it matches the timestampMs it returns. It then posts a token that
 * decrypts to "token|timestampMs"; UseChallenge accepts each challenge once and only within 10
 * minutes. Start records an operation as 200, and Fail sets it to 450 when the token's NIP is
 * unknown or differs from a Nip context. The operation's bearer token is redeemed once for an
 * HMAC-signed access token valid 900 seconds and a refresh token valid 7 days, and each grant
 * names the other as its Partner. Refresh replaces the access token, while terminate removes both
 * tokens.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace KSeFApiStub;

/// <summary>
/// Public keys and authentication (ksef-api.md §3): challenge, KSeF-token login, status, redeem,
/// refresh, terminate. Access tokens are JWT-shaped with iat/exp.
/// </summary>
public static class AuthApi
{
    public const int AccessTokenSeconds = 900;
    public const int RefreshTokenDays = 7;
    private static readonly byte[] JwtKey = RandomNumberGenerator.GetBytes(32);

    public static void Map(RouteGroupBuilder v2, Store store)
    {
        v2.MapGet("/security/public-key-certificates", () => Api.Json(new JsonArray
        {
            PublicKey(store.Keys.TokenEncryption, "KsefTokenEncryption", "tokenEncryption"),
            PublicKey(store.Keys.SymmetricKeyEncryption, "SymmetricKeyEncryption", "invoiceEncryption")
        }));

        v2.MapPost("/auth/challenge", async (HttpRequest req) =>
        {
            var body = await Api.Body(req);
            if (Api.Str(body, "contextIdentifier", "value") == "")
                return Api.Error(400, 21405, "Błąd walidacji danych wejściowych: brak contextIdentifier");
            var now = DateTimeOffset.FromUnixTimeMilliseconds(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            var challenge = new Challenge { Value = Store.NewReference("CR"), Timestamp = now };
            lock (store.Lock) store.Challenges[challenge.Value] = challenge;
            return Api.Json(new JsonObject
            {
                ["challenge"] = challenge.Value,
                ["timestamp"] = Api.Iso(now),
                ["timestampMs"] = now.ToUnixTimeMilliseconds()
            });
        });

        v2.MapPost("/auth/ksef-token", async (HttpRequest req) =>
        {
            var body = await Api.Body(req);
            string ctxType = Api.Str(body, "contextIdentifier", "type");
            string ctxValue = Api.Str(body, "contextIdentifier", "value");
            string challengeValue = Api.Str(body, "challenge");
            string encrypted = Api.Str(body, "encryptedToken");
            if (ctxValue == "" || challengeValue == "" || encrypted == "")
                return Api.Error(400, 21405, "Błąd walidacji danych wejściowych: wymagane contextIdentifier, challenge i encryptedToken");

            var refused = UseChallenge(store, challengeValue, out var challenge);
            if (refused != null) return refused;

            string plain;
            try { plain = Encoding.UTF8.GetString(store.Keys.DecryptToken(Convert.FromBase64String(encrypted))); }
            catch (Exception e) when (e is FormatException || e is CryptographicException)
            {
                return Api.Error(400, 21403, "Nie udało się odszyfrować tokena (RSA-OAEP SHA-256 kluczem KsefTokenEncryption)");
            }

            int bar = plain.LastIndexOf('|');
            string token = bar > 0 ? plain.Substring(0, bar) : "";
            if (bar < 0 || plain.Substring(bar + 1) != challenge.Timestamp.ToUnixTimeMilliseconds().ToString())
                return Api.Error(400, 21404, "Znacznik czasu w zaszyfrowanym tokenie nie odpowiada challenge");

            string issuedFor = store.Tokens.NipOf(token);
            var op = Start(store, ctxType, ctxValue, "Token", null);
            if (issuedFor == null)
                Fail(op, 450, "Uwierzytelnianie zakończone niepowodzeniem z powodu błędnego tokenu: token nie został wydany");
            else if (ctxType != "Nip" || issuedFor != ctxValue)
                Fail(op, 450, "Uwierzytelnianie zakończone niepowodzeniem: token nie jest wydany dla kontekstu " + ctxType + " " + ctxValue);
            return Accepted(op);
        });

        v2.MapGet("/auth/{referenceNumber}", (string referenceNumber, HttpRequest req) =>
        {
            AuthOperation op;
            lock (store.Lock) store.AuthOperations.TryGetValue(referenceNumber, out op);
            if (op == null || op.AuthenticationToken != Store.Bearer(req))
                return Api.Unauthorized();
            return Api.Json(new JsonObject
            {
                ["startDate"] = Api.Iso(op.Started),
                ["authenticationMethod"] = op.Method,
                ["status"] = new JsonObject { ["code"] = op.StatusCode, ["description"] = op.StatusDescription }
            });
        });

        v2.MapPost("/auth/token/redeem", (HttpRequest req) =>
        {
            string authToken = Store.Bearer(req);
            lock (store.Lock)
            {
                var op = store.AuthOperations.Values.FirstOrDefault(o => o.AuthenticationToken == authToken);
                if (op == null) return Api.Unauthorized();
                if (op.StatusCode != 200)
                    return Api.Error(400, 21304, "Uwierzytelnianie nie zakończyło się sukcesem: " + op.StatusDescription);
                if (op.Redeemed)
                    return Api.Error(400, 21305, "Tokeny dla tego uwierzytelnienia zostały już pobrane");
                op.Redeemed = true;

                var access = IssueAccess(store, op.ContextValue, op.Method, op.Signer);
                string refresh = "rt-" + Store.Hex(32);
                var refreshGrant = new Grant
                {
                    Nip = op.ContextValue, Method = op.Method, Signer = op.Signer,
                    Expires = DateTimeOffset.UtcNow.AddDays(RefreshTokenDays), Partner = access.token
                };
                store.RefreshTokens[refresh] = refreshGrant;
                store.AccessTokens[access.token].Partner = refresh;
                return Api.Json(new JsonObject
                {
                    ["accessToken"] = new JsonObject { ["token"] = access.token, ["validUntil"] = Api.Iso(access.grant.Expires) },
                    ["refreshToken"] = new JsonObject { ["token"] = refresh, ["validUntil"] = Api.Iso(refreshGrant.Expires) }
                });
            }
        });

        v2.MapPost("/auth/token/refresh", (HttpRequest req) =>
        {
            string refresh = Store.Bearer(req) ?? "";
            lock (store.Lock)
            {
                if (!store.RefreshTokens.TryGetValue(refresh, out var rg) || rg.Expires <= DateTimeOffset.UtcNow)
                    return Api.Unauthorized();
                if (rg.Partner != null) store.AccessTokens.Remove(rg.Partner);
                var access = IssueAccess(store, rg.Nip, rg.Method, rg.Signer);
                access.grant.Partner = refresh;
                rg.Partner = access.token;
                return Api.Json(new JsonObject
                {
                    ["accessToken"] = new JsonObject { ["token"] = access.token, ["validUntil"] = Api.Iso(access.grant.Expires) }
                });
            }
        });

        // The client sends its (always empty) session id: GET /sessions//terminate.
        v2.MapGet("/sessions/{**rest}", (string rest, HttpRequest req) =>
        {
            if (rest != "terminate" && !rest.EndsWith("/terminate")) return Results.NotFound();
            string token = Store.Bearer(req);
            lock (store.Lock)
            {
                if (token == null || !store.AccessTokens.TryGetValue(token, out var g)) return Api.Unauthorized();
                store.AccessTokens.Remove(token);
                if (g.Partner != null) store.RefreshTokens.Remove(g.Partner);
            }
            return Results.NoContent();
        });
    }

    /// <summary>Marks an issued challenge used; an error answer when it is unknown, used or older than 10 minutes.</summary>
    public static IResult UseChallenge(Store store, string value, out Challenge challenge)
    {
        lock (store.Lock)
        {
            if (!store.Challenges.TryGetValue(value, out challenge) || challenge.Used)
                return Api.Error(400, 21401, "Nieznany lub wykorzystany challenge");
            challenge.Used = true;
        }
        return DateTimeOffset.UtcNow - challenge.Timestamp > TimeSpan.FromMinutes(10)
            ? Api.Error(400, 21402, "Challenge wygasł") : null;
    }

    /// <summary>Starts a login (token or signature) that polls as 200 unless failed later.</summary>
    public static AuthOperation Start(Store store, string ctxType, string ctxValue, string method,
        System.Security.Cryptography.X509Certificates.X509Certificate2 signer)
    {
        var op = new AuthOperation
        {
            ReferenceNumber = Store.NewReference("AU"),
            AuthenticationToken = "at-" + Store.Hex(32),
            Started = DateTimeOffset.UtcNow,
            ContextType = ctxType,
            ContextValue = ctxValue,
            Method = method,
            Signer = signer,
            StatusCode = 200,
            StatusDescription = "Uwierzytelnianie zakończone sukcesem"
        };
        lock (store.Lock) store.AuthOperations[op.ReferenceNumber] = op;
        return op;
    }

    public static void Fail(AuthOperation op, int code, string description)
    {
        op.StatusCode = code;
        op.StatusDescription = description;
    }

    /// <summary>The 202 answer of a login request.</summary>
    public static IResult Accepted(AuthOperation op) => Api.Json(new JsonObject
    {
        ["referenceNumber"] = op.ReferenceNumber,
        ["authenticationToken"] = new JsonObject
        {
            ["token"] = op.AuthenticationToken,
            ["validUntil"] = Api.Iso(op.Started.AddMinutes(15))
        }
    }, 202);

    private static (string token, Grant grant) IssueAccess(Store store, string nip, string method,
        System.Security.Cryptography.X509Certificates.X509Certificate2 signer)
    {
        long iat = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var grant = new Grant { Nip = nip, Method = method, Signer = signer, Expires = DateTimeOffset.FromUnixTimeSeconds(iat + AccessTokenSeconds) };
        string header = B64Url(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}"));
        string payload = B64Url(Encoding.UTF8.GetBytes(new JsonObject
        {
            ["sub"] = nip, ["ctx"] = "Nip:" + nip, ["amr"] = method, ["jti"] = Store.Hex(8),
            ["iat"] = iat, ["exp"] = iat + AccessTokenSeconds
        }.ToJsonString()));
        string signature = B64Url(HMACSHA256.HashData(JwtKey, Encoding.ASCII.GetBytes(header + "." + payload)));
        string token = header + "." + payload + "." + signature;
        store.AccessTokens[token] = grant;
        return (token, grant);
    }

    private static string B64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static JsonObject PublicKey(System.Security.Cryptography.X509Certificates.X509Certificate2 cert, string usage, string type) => new()
    {
        ["certificate"] = Convert.ToBase64String(cert.RawData),
        ["validFrom"] = Api.Iso(cert.NotBefore),
        ["validTo"] = Api.Iso(cert.NotAfter),
        ["usage"] = new JsonArray(usage),
        ["type"] = type
    };
}
