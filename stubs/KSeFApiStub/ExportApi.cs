using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace KSeFApiStub;

/// <summary>
/// Stands in for KSeF's invoice exports (ksef-api.md §6, D1-D3), which the client uses to download
/// purchase (Subject2) and sales (Subject1) invoices:
///   D1 POST /invoices/exports: unwraps the client's AES key, checks the filters, records the export.
///   D2 GET /invoices/exports/{ref}: status 100 while the export is processed (at least one second
///      after D1), then 200 with the package. The package is a snapshot taken at that moment: the
///      context's accepted invoices (Subject1: seller = context NIP, Subject2: buyer = context NIP)
///      whose date of the chosen type lies in [from, to], oldest first, at most MaxInvoices of them.
///   D3 GET {part url}, no authorization: one part, a complete ZIP of &lt;ksefNumber&gt;.xml entries and
///      _metadata.json, AES-256-CBC/PKCS7-encrypted with the client's key and IV.
/// High water mark: permanentStorageHwmDate = min(to, snapshot time). Every invoice stored before
/// the snapshot is in it, so the client's next export from that date misses nothing; as the client
/// keeps the cursor to whole seconds, invoices stored in that last second come again (the client
/// skips files it already has). When more than MaxInvoices match, isTruncated is true and
/// lastPermanentStorageDate (date of the last invoice in the package) is where the next export
/// resumes. restrictToPermanentStorageHwmDate changes nothing here: the stand-in's data is always
/// complete up to the snapshot.
/// </summary>
public static class ExportApi
{
    /// <summary>Largest package, as KSeF limits one export to 10,000 invoices.</summary>
    public const int MaxInvoices = 10000;

    private class Export
    {
        public string ReferenceNumber;
        public string Nip;
        public string SubjectType;
        public string DateType;
        public DateTimeOffset From;
        public DateTimeOffset? To;
        public byte[] Key;
        public byte[] Iv;
        public DateTimeOffset Created = DateTimeOffset.UtcNow;
        public JsonObject Package;
        public DateTimeOffset Completed;
    }

    public static void Map(RouteGroupBuilder v2, Store store)
    {
        // Exports by reference number, under store.Lock.
        var exports = new Dictionary<string, Export>();

        v2.MapPost("/invoices/exports", async (HttpRequest req) =>
        {
            var grant = store.Access(req);
            if (grant == null) return Api.Unauthorized();
            var body = await Api.Body(req);
            if (body == null) return Invalid("Brak treści żądania JSON");

            var export = new Export { ReferenceNumber = Store.NewReference("EX"), Nip = grant.Nip };
            try
            {
                export.Key = store.Keys.UnwrapKey(Convert.FromBase64String(Api.Str(body, "encryption", "encryptedSymmetricKey")));
                export.Iv = Convert.FromBase64String(Api.Str(body, "encryption", "initializationVector"));
            }
            catch (Exception e) when (e is FormatException || e is CryptographicException)
            {
                return Invalid("Nie można odszyfrować klucza symetrycznego: " + e.Message);
            }
            if (export.Key.Length != 32 || export.Iv.Length != 16)
                return Invalid("Klucz AES musi mieć 32 bajty, a wektor inicjujący 16 bajtów");

            export.SubjectType = Api.Str(body, "filters", "subjectType");
            if (export.SubjectType != "Subject1" && export.SubjectType != "Subject2")
                return Invalid("Nieobsługiwany filters.subjectType: " + export.SubjectType + " (Subject1 albo Subject2)");
            export.DateType = Api.Str(body, "filters", "dateRange", "dateType");
            if (export.DateType != "PermanentStorage" && export.DateType != "Invoicing" && export.DateType != "Issue")
                return Invalid("Nieobsługiwany filters.dateRange.dateType: " + export.DateType);
            if (!DateTimeOffset.TryParse(Api.Str(body, "filters", "dateRange", "from"), System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal, out export.From))
                return Invalid("Brak lub błędna data filters.dateRange.from");
            string to = Api.Str(body, "filters", "dateRange", "to");
            if (to != "")
            {
                if (!DateTimeOffset.TryParse(to, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var t))
                    return Invalid("Błędna data filters.dateRange.to");
                export.To = t;
            }
            var end = export.To ?? DateTimeOffset.UtcNow;
            if (export.From > end)
                return Invalid("Data from jest późniejsza niż to");
            if (export.From < end.AddMonths(-3))
                return Invalid("Zakres dat nie może przekraczać 3 miesięcy");

            lock (store.Lock) exports[export.ReferenceNumber] = export;
            return Api.Json(new JsonObject { ["referenceNumber"] = export.ReferenceNumber }, 201);
        });

        v2.MapGet("/invoices/exports/{referenceNumber}", (HttpRequest req, string referenceNumber) =>
        {
            var grant = store.Access(req);
            if (grant == null) return Api.Unauthorized();
            lock (store.Lock)
            {
                if (!exports.TryGetValue(referenceNumber, out var export) || export.Nip != grant.Nip)
                    return Api.Error(404, 21405, "Nie znaleziono eksportu o numerze referencyjnym " + referenceNumber);
                var now = DateTimeOffset.UtcNow;
                if (export.Package == null && now - export.Created < TimeSpan.FromSeconds(1))
                    return Api.Json(new JsonObject
                    {
                        ["status"] = new JsonObject { ["code"] = 100, ["description"] = "Eksport faktur w toku" }
                    });
                if (export.Package == null)
                {
                    export.Completed = now;
                    export.Package = BuildPackage(store, export, req);
                }
                return Api.Json(new JsonObject
                {
                    ["status"] = new JsonObject { ["code"] = 200, ["description"] = "Eksport faktur zakończony sukcesem" },
                    ["completedDate"] = Api.Iso(export.Completed),
                    ["package"] = export.Package.DeepClone()
                });
            }
        });

        // Export parts: presigned-style download, no authorization.
        v2.MapGet("/export-parts/{id}", (string id) =>
        {
            lock (store.Lock)
                return store.Blobs.TryGetValue(id, out var part) ? Results.Bytes(part, "application/octet-stream") : Results.NotFound();
        });
    }

    private static IResult Invalid(string details) =>
        Api.Error(400, 21405, "Błąd walidacji danych wejściowych.", details);

    /// <summary>Selects the invoices, zips and encrypts them into one part. Call under store.Lock.</summary>
    private static JsonObject BuildPackage(Store store, Export export, HttpRequest req)
    {
        DateTimeOffset hwm = export.To.HasValue && export.To.Value < export.Completed ? export.To.Value : export.Completed;
        var matching = store.Invoices
            .Where(i => i.KsefNumber != null
                && (export.SubjectType == "Subject1" ? i.SellerNip == export.Nip : i.BuyerNip == export.Nip))
            .Select(i => (Invoice: i, Date: DateOf(i, export.DateType)))
            .Where(x => x.Date.HasValue && x.Date.Value >= export.From && x.Date.Value <= hwm)
            .OrderBy(x => x.Date.Value)
            .ToList();
        bool truncated = matching.Count > MaxInvoices;
        var selected = matching.Take(MaxInvoices).ToList();

        var package = new JsonObject
        {
            ["invoiceCount"] = selected.Count,
            ["size"] = 0,
            ["parts"] = new JsonArray(),
            ["isTruncated"] = truncated,
            ["permanentStorageHwmDate"] = Api.Iso(hwm)
        };
        if (selected.Count > 0)
            package["lastPermanentStorageDate"] = Api.Iso(selected[^1].Invoice.PermanentStorageDate);
        if (selected.Count == 0) return package;

        byte[] zip = Zip(selected.Select(x => x.Invoice).ToList());
        using var aes = Aes.Create();
        aes.Key = export.Key;
        byte[] encrypted = aes.EncryptCbc(zip, export.Iv, PaddingMode.PKCS7);
        string id = Store.Hex(16);
        store.Blobs[id] = encrypted;

        package["size"] = zip.Length;
        ((JsonArray)package["parts"]).Add(new JsonObject
        {
            ["ordinalNumber"] = 1,
            ["partName"] = export.ReferenceNumber + "-001.zip.aes",
            ["method"] = "GET",
            ["url"] = Api.BaseOf(req) + "/v2/export-parts/" + id,
            ["partSize"] = zip.Length,
            ["partHash"] = Convert.ToBase64String(SHA256.HashData(zip)),
            ["encryptedPartSize"] = encrypted.Length,
            ["encryptedPartHash"] = Convert.ToBase64String(SHA256.HashData(encrypted)),
            ["expirationDate"] = Api.Iso(export.Completed.AddHours(1))
        });
        return package;
    }

    private static DateTimeOffset? DateOf(Invoice inv, string dateType) =>
        dateType == "PermanentStorage" ? inv.PermanentStorageDate :
        dateType == "Invoicing" ? inv.AcquisitionDate :
        DateTimeOffset.TryParse(inv.IssueDate, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var d) ? d : null;

    /// <summary>A standalone ZIP: one &lt;ksefNumber&gt;.xml per invoice and _metadata.json naming them.</summary>
    private static byte[] Zip(List<Invoice> invoices)
    {
        var meta = new JsonArray();
        using var ms = new MemoryStream();
        using (var archive = new ZipArchive(ms, ZipArchiveMode.Create, true))
        {
            foreach (var inv in invoices)
            {
                string fileName = inv.KsefNumber + ".xml";
                using (var s = archive.CreateEntry(fileName, CompressionLevel.Optimal).Open())
                    s.Write(inv.Xml);
                meta.Add(new JsonObject
                {
                    ["ksefNumber"] = inv.KsefNumber,
                    ["fileName"] = fileName,
                    ["invoiceNumber"] = inv.InvoiceNumber,
                    ["issueDate"] = inv.IssueDate,
                    ["permanentStorageDate"] = Api.Iso(inv.PermanentStorageDate),
                    ["sellerNip"] = inv.SellerNip,
                    ["buyerNip"] = inv.BuyerNip
                });
            }
            using (var s = archive.CreateEntry("_metadata.json", CompressionLevel.Optimal).Open())
                s.Write(Encoding.UTF8.GetBytes(new JsonObject { ["invoices"] = meta }.ToJsonString()));
        }
        return ms.ToArray();
    }
}
