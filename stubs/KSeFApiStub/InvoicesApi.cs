using System.Globalization;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace KSeFApiStub;

/// <summary>
/// Stands in for KSeF's invoice download and invoice search (ksef-api.md C2, C3):
/// GET /invoices/ksef/{ksefNumber} returns the stored invoice XML exactly as received, to the
/// seller or buyer only; POST /invoices/query/metadata lists the accepted invoices of the context
/// as seller (Subject1) or buyer (Subject2) over a date range, page by page.
/// Date types: "Invoicing" is the moment KSeF took the invoice in (its acquisition date — the
/// date the client's "last 7 days" searches mean, since a freshly sent invoice may carry an older
/// issue date P_1), "PermanentStorage" the moment it was stored for good, "Issue" the P_1 date.
/// </summary>
public static class InvoicesApi
{
    public const int MaxPageSize = 250;

    public static void Map(RouteGroupBuilder v2, Store store)
    {
        v2.MapGet("/invoices/ksef/{ksefNumber}", (HttpRequest req, string ksefNumber) =>
        {
            var grant = store.Access(req);
            if (grant == null) return Api.Unauthorized();
            lock (store.Lock)
            {
                var inv = store.Invoices.FirstOrDefault(i => i.KsefNumber == ksefNumber && (i.SellerNip == grant.Nip || i.BuyerNip == grant.Nip));
                if (inv == null)
                    return Api.Error(404, 21164, "Faktura o podanym identyfikatorze nie istnieje",
                        "Brak faktury o numerze KSeF " + ksefNumber + " dostępnej w kontekście " + grant.Nip);
                return Results.Bytes(inv.Xml, "application/xml");
            }
        });

        v2.MapPost("/invoices/query/metadata", async (HttpRequest req) =>
        {
            var grant = store.Access(req);
            if (grant == null) return Api.Unauthorized();
            var body = await Api.Body(req);

            int pageSize = 10, pageOffset = 0;
            if ((req.Query.ContainsKey("pageSize") && !int.TryParse(req.Query["pageSize"], out pageSize))
                || (req.Query.ContainsKey("pageOffset") && !int.TryParse(req.Query["pageOffset"], out pageOffset))
                || pageSize < 10 || pageSize > MaxPageSize || pageOffset < 0)
                return Invalid("pageSize musi być liczbą 10-" + MaxPageSize + ", pageOffset liczbą nieujemną");

            string subjectType = Api.Str(body, "subjectType");
            string dateType = Api.Str(body, "dateRange", "dateType");
            string fromText = Api.Str(body, "dateRange", "from");
            string toText = Api.Str(body, "dateRange", "to");
            if (subjectType != "Subject1" && subjectType != "Subject2")
                return Invalid("Nieobsługiwany subjectType: '" + subjectType + "' (Subject1 lub Subject2)");
            if (dateType != "Invoicing" && dateType != "PermanentStorage" && dateType != "Issue")
                return Invalid("Nieobsługiwany dateRange.dateType: '" + dateType + "' (Issue, Invoicing lub PermanentStorage)");
            if (!DateTimeOffset.TryParse(fromText, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var from))
                return Invalid("Brak lub błędna data dateRange.from");
            var to = DateTimeOffset.MaxValue;
            if (toText != "" && !DateTimeOffset.TryParse(toText, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out to))
                return Invalid("Błędna data dateRange.to");
            // At most 3 months, counted in calendar days (to's date no later than from's date + 3
            // months): the client's 3-month chunks and its clipping to "to - 3 months + 1 day" fit,
            // also at month ends.
            if (to < from || (toText != "" && to.UtcDateTime.Date > from.UtcDateTime.Date.AddMonths(3)))
                return Invalid("Zakres dat musi być niepusty i nie dłuższy niż 3 miesiące");
            var types = (body?["invoiceTypes"] as JsonArray)?.Select(t => t?.ToString()).ToHashSet();

            lock (store.Lock)
            {
                var matching = store.Invoices
                    .Where(i => subjectType == "Subject1" ? i.SellerNip == grant.Nip : i.BuyerNip == grant.Nip)
                    .Where(i => types == null || types.Contains(i.InvoiceType))
                    .Select(i => (Invoice: i, Date: DateOf(i, dateType)))
                    .Where(x => x.Date >= from && x.Date <= to)
                    .OrderBy(x => x.Invoice.AcquisitionDate)
                    .ToList();
                var items = new JsonArray();
                foreach (var (inv, _) in matching.Skip(pageOffset * pageSize).Take(pageSize))
                    items.Add(Item(req, inv));
                return Api.Json(new JsonObject
                {
                    ["hasMore"] = (long)(pageOffset + 1) * pageSize < matching.Count,
                    ["isTruncated"] = false,
                    ["invoices"] = items
                });
            }
        });
    }

    private static IResult Invalid(string details) => Api.Error(400, 21405, "Błąd walidacji danych wejściowych", details);

    private static DateTimeOffset DateOf(Invoice inv, string dateType) =>
        dateType == "PermanentStorage" ? inv.PermanentStorageDate :
        dateType == "Invoicing" ? inv.AcquisitionDate :
        new DateTimeOffset(DateTime.ParseExact(inv.IssueDate, "yyyy-MM-dd", CultureInfo.InvariantCulture), TimeSpan.Zero);

    private static JsonObject Item(HttpRequest req, Invoice inv) => new()
    {
        ["ksefNumber"] = inv.KsefNumber,
        ["invoiceNumber"] = inv.InvoiceNumber,
        ["issueDate"] = inv.IssueDate,
        ["invoicingDate"] = Api.Iso(inv.AcquisitionDate),
        ["acquisitionDate"] = Api.Iso(inv.AcquisitionDate),
        ["permanentStorageDate"] = Api.Iso(inv.PermanentStorageDate),
        ["seller"] = new JsonObject
        {
            ["identifier"] = new JsonObject { ["type"] = "Nip", ["value"] = inv.SellerNip },
            ["name"] = inv.SellerName
        },
        ["buyer"] = new JsonObject { ["identifier"] = BuyerIdentifier(inv), ["name"] = inv.BuyerName },
        ["netAmount"] = inv.NetAmount,
        ["grossAmount"] = inv.GrossAmount,
        ["vatAmount"] = inv.GrossAmount - inv.NetAmount,
        ["currency"] = inv.Currency,
        ["invoicingMode"] = "Online",
        ["invoiceType"] = inv.InvoiceType,
        ["referenceNumber"] = inv.ReferenceNumber,
        ["upoDownloadUrl"] = OnlineApi.UpoUrl(req, inv)
    };

    /// <summary>Buyer's NIP, else its EU VAT number (KodUE + NrVatUE) or other id (NrID), else none.</summary>
    private static JsonObject BuyerIdentifier(Invoice inv)
    {
        if (inv.BuyerNip != "") return new JsonObject { ["type"] = "Nip", ["value"] = inv.BuyerNip };
        XNamespace ns = InvoiceIntake.Fa3Namespace;
        var id = XDocument.Load(new MemoryStream(inv.Xml)).Root?.Element(ns + "Podmiot2")?.Element(ns + "DaneIdentyfikacyjne");
        string vatUe = (string)id?.Element(ns + "NrVatUE");
        string other = (string)id?.Element(ns + "NrID");
        return vatUe != null ? new JsonObject { ["type"] = "VatUe", ["value"] = (string)id.Element(ns + "KodUE") + vatUe }
            : other != null ? new JsonObject { ["type"] = "Other", ["value"] = other }
            : new JsonObject { ["type"] = "None" };
    }
}
