using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace KSeFApiStub;

/// <summary>What the stand-in keeps: challenges, logins and tokens, sessions, invoices, exports, certificates.</summary>
public class Store
{
    /// <summary>One lock for all state; the stand-in serves one client at a time in practice.</summary>
    public readonly object Lock = new();

    public string DataDir { get; }
    public Keys Keys { get; }
    public TokenRegistry Tokens { get; }

    public Dictionary<string, Challenge> Challenges { get; } = new();
    public Dictionary<string, AuthOperation> AuthOperations { get; } = new();
    public Dictionary<string, Grant> AccessTokens { get; } = new();
    public Dictionary<string, Grant> RefreshTokens { get; } = new();

    public Dictionary<string, Session> Sessions { get; } = new();
    public List<Invoice> Invoices { get; } = new();
    /// <summary>Unauthenticated downloads and uploads by id (batch parts, export parts, UPOs).</summary>
    public Dictionary<string, byte[]> Blobs { get; } = new();
    /// <summary>KSeF certificates the stand-in issued, by upper-case hex serial, and enrollments by reference (CertApi).</summary>
    public Dictionary<string, KsefCertificate> Certificates { get; } = new();
    public Dictionary<string, Enrollment> Enrollments { get; } = new();

    public Store(string dataDir, Keys keys)
    {
        DataDir = dataDir;
        Keys = keys;
        Tokens = new TokenRegistry(dataDir);
    }

    /// <summary>Reference number like KSeF's: yyyyMMdd-XX-hhhhhhhhhh-hhhhhhhhhh-hh (URL-safe).</summary>
    public static string NewReference(string kind) =>
        DateTime.UtcNow.ToString("yyyyMMdd") + "-" + kind + "-" + Hex(5) + "-" + Hex(5) + "-" + Hex(1);

    public static string Hex(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes));

    /// <summary>The grant behind "Authorization: Bearer &lt;access token&gt;", or null (expired, unknown, none).</summary>
    public Grant Access(HttpRequest request)
    {
        string token = Bearer(request);
        lock (Lock)
        {
            return token != null && AccessTokens.TryGetValue(token, out var g) && g.Expires > DateTimeOffset.UtcNow ? g : null;
        }
    }

    public static string Bearer(HttpRequest request)
    {
        string h = request.Headers.Authorization.ToString();
        return h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? h.Substring(7).Trim() : null;
    }
}

public class Challenge
{
    public string Value;
    public DateTimeOffset Timestamp;
    public bool Used;
}

/// <summary>A login in progress: its authentication token, outcome and context.</summary>
public class AuthOperation
{
    public string ReferenceNumber;
    public string AuthenticationToken;
    public DateTimeOffset Started;
    public string ContextType;
    public string ContextValue;
    /// <summary>"Token" or "QualifiedSignature" (XAdES).</summary>
    public string Method;
    /// <summary>Signer's certificate for a signature login (enrollment data comes from its subject).</summary>
    public System.Security.Cryptography.X509Certificates.X509Certificate2 Signer;
    public int StatusCode;
    public string StatusDescription;
    public bool Redeemed;
}

/// <summary>What an access or refresh token stands for.</summary>
public class Grant
{
    public string Nip;
    public string Method;
    public System.Security.Cryptography.X509Certificates.X509Certificate2 Signer;
    public DateTimeOffset Expires;
    /// <summary>The pair: refresh token of an access grant, or the current access token of a refresh grant.</summary>
    public string Partner;
}

/// <summary>A batch or online session and its invoices.</summary>
public class Session
{
    public string ReferenceNumber;
    public string Type;
    public string Nip;
    public DateTimeOffset Created = DateTimeOffset.UtcNow;
    public DateTimeOffset Updated = DateTimeOffset.UtcNow;
    public int StatusCode = 100;
    public string StatusDescription = "Sesja otwarta";
    public byte[] AesKey;
    public byte[] Iv;
    public long ZipSize;
    public string ZipHash;
    public long PartSize;
    public string PartHash;
    public string UploadId;
    public List<Invoice> Invoices = new();
}

/// <summary>An invoice the stand-in received, accepted (KsefNumber set) or rejected (ErrorCode set).</summary>
public class Invoice
{
    public string ReferenceNumber;
    public string SessionReference;
    public int OrdinalNumber;
    public string FileName;
    public string InvoiceNumber;
    public string KsefNumber;
    public string SellerNip;
    public string SellerName;
    public string BuyerNip;
    public string BuyerName;
    public string IssueDate;
    public string InvoiceType;
    public string Currency;
    public decimal NetAmount;
    public decimal GrossAmount;
    public byte[] Xml;
    public string Hash;
    public DateTimeOffset AcquisitionDate;
    public DateTimeOffset PermanentStorageDate;
    public string UpoId;
    public int ErrorCode;
    public string ErrorDescription;
    public string ErrorDetails;
    public string OriginalKsefNumber;
}

/// <summary>KSeF tokens issued by the stand-in (standing in for the taxpayer portal), one NIP each, kept in tokens.txt.</summary>
public class TokenRegistry
{
    private readonly string _path;

    public TokenRegistry(string dataDir)
    {
        _path = Path.Combine(dataDir, "tokens.txt");
    }

    public string Issue(string nip)
    {
        string token = Store.NewReference("EC") + "|nip-" + nip + "|" + Store.Hex(32).ToLowerInvariant();
        lock (this) File.AppendAllText(_path, token + "\t" + nip + "\n");
        return token;
    }

    /// <summary>The NIP the token was issued for, or null when the stand-in never issued it.</summary>
    public string NipOf(string token)
    {
        lock (this)
        {
            if (!File.Exists(_path)) return null;
            foreach (string line in File.ReadAllLines(_path))
            {
                int tab = line.IndexOf('\t');
                if (tab > 0 && line.Substring(0, tab) == token) return line.Substring(tab + 1).Trim();
            }
        }
        return null;
    }
}

/// <summary>Answers in the forms the client reads.</summary>
public static class Api
{
    /// <summary>KSeF error body: top-level exceptionCode and exceptionDescription.</summary>
    public static IResult Error(int httpStatus, long code, string description, string details = null) =>
        Json(new JsonObject
        {
            ["exceptionCode"] = code,
            ["exceptionDescription"] = description,
            ["exceptionDetailList"] = details == null ? null : new JsonArray(details),
            ["timestamp"] = Iso(DateTimeOffset.UtcNow)
        }, httpStatus);

    public static IResult Unauthorized() => Error(401, 21301, "Brak autoryzacji: token dostępu nieważny lub brak tokenu");

    /// <summary>JSON without \u escapes of '+', '&amp;' or '&lt;': the client scans some bodies as raw text.</summary>
    public static IResult Json(JsonNode node, int status = 200) =>
        Results.Text(node.ToJsonString(JsonOptions), "application/json", null, status);

    private static readonly JsonSerializerOptions JsonOptions =
        new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>The request body as JSON, or null (empty or malformed).</summary>
    public static async Task<JsonNode> Body(HttpRequest request)
    {
        using var reader = new StreamReader(request.Body);
        string text = await reader.ReadToEndAsync();
        if (string.IsNullOrWhiteSpace(text)) return null;
        try { return JsonNode.Parse(text); } catch (JsonException) { return null; }
    }

    public static string Str(JsonNode node, params string[] path)
    {
        foreach (string p in path)
        {
            if (node is not JsonObject o || !o.TryGetPropertyValue(p, out node)) return "";
        }
        return node is JsonValue v ? v.ToString() : "";
    }

    /// <summary>ISO 8601 with offset and millisecond precision, e.g. 2025-07-11T12:23:56.015+00:00.</summary>
    public static string Iso(DateTimeOffset t) => t.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fff'+00:00'");

    /// <summary>Base of absolute URLs handed out: the scheme, host and port of the request.</summary>
    public static string BaseOf(HttpRequest request) => request.Scheme + "://" + request.Host;
}
