using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace KSeFApiStub;

/// <summary>
/// Stands in for KSeF's batch sessions and session queries (ksef-api.md §4): B1 POST
/// /sessions/batch opens a session and hands out an upload URL on the stand-in itself, B2 PUT
/// takes the encrypted part (no authorization: the URL authorises), B3 close checks and processes
/// the package at once: part size and hash, RSA-OAEP unwrap of the AES key, AES-256-CBC decrypt,
/// ZIP size and hash, unzip, then each fakturaNNNN.xml through InvoiceIntake (ordinal = NNNN).
/// B4 session status (100 open, 200 when at least one invoice was accepted, 445 none valid,
/// 460 part missing or not matching or not decryptable, 430 archive not matching or not a ZIP),
/// B5 the session's invoices as a bare array, B6 the failed ones as an object, B7 one invoice,
/// B9 an invoice's UPO, B10 the context's sessions (batch, and the online ones OnlineApi opens).
/// Only sessions of the access token's context are seen.
/// Setting KSEF_STUB_NUMBERING_DELAY=&lt;seconds&gt; makes accepted batch invoices show their KSeF
/// number (and UPO) only that long after acceptance; until then they are listed as processing
/// (status 150), which is how the client's PROCESSING path and its status-check timer are shown.
/// </summary>
public static class BatchApi
{
    private static readonly TimeSpan NumberingDelay = TimeSpan.FromSeconds(
        double.TryParse(Environment.GetEnvironmentVariable("KSEF_STUB_NUMBERING_DELAY"),
            System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double d) ? d : 0);

    public static void Map(RouteGroupBuilder v2, Store store)
    {
        // B1: open a batch session for one encrypted part.
        v2.MapPost("/sessions/batch", async (HttpRequest req) =>
        {
            var grant = store.Access(req);
            if (grant == null) return Api.Unauthorized();
            var body = await Api.Body(req);
            var parts = (body as JsonObject)?["batchFile"]?["fileParts"] as JsonArray;
            if (Api.Str(body, "formCode", "systemCode") != "FA (3)")
                return Api.Error(400, 21405, "Błąd walidacji danych wejściowych", "formCode.systemCode musi być \"FA (3)\"");
            if (parts == null || parts.Count != 1 || Api.Str(parts[0], "ordinalNumber") != "1")
                return Api.Error(400, 21405, "Błąd walidacji danych wejściowych", "Stand-in przyjmuje paczkę z dokładnie jedną częścią (ordinalNumber 1)");

            var session = new Session
            {
                ReferenceNumber = Store.NewReference("SB"),
                Type = "Batch",
                Nip = grant.Nip,
                StatusDescription = "Sesja wsadowa rozpoczęta",
                PartHash = Api.Str(parts[0], "fileHash"),
                ZipHash = Api.Str(body, "batchFile", "fileHash"),
                UploadId = Store.Hex(16)
            };
            try
            {
                session.ZipSize = long.Parse(Api.Str(body, "batchFile", "fileSize"));
                session.PartSize = long.Parse(Api.Str(parts[0], "fileSize"));
                // The wrapped key is kept as sent; close unwraps it.
                session.AesKey = Convert.FromBase64String(Api.Str(body, "encryption", "encryptedSymmetricKey"));
                session.Iv = Convert.FromBase64String(Api.Str(body, "encryption", "initializationVector"));
            }
            catch (Exception e) when (e is FormatException || e is OverflowException)
            {
                return Api.Error(400, 21405, "Błąd walidacji danych wejściowych", "Niepoprawne batchFile lub encryption");
            }
            if (session.Iv.Length != 16 || session.AesKey.Length == 0)
                return Api.Error(400, 21405, "Błąd walidacji danych wejściowych", "encryption: wymagany klucz i 16-bajtowy wektor IV");

            lock (store.Lock) store.Sessions[session.ReferenceNumber] = session;
            // http URLs: nothing after "url" may contain https:// (the client scans the raw text).
            return Api.Json(new JsonObject
            {
                ["referenceNumber"] = session.ReferenceNumber,
                ["partUploadRequests"] = new JsonArray(new JsonObject
                {
                    ["ordinalNumber"] = 1,
                    ["method"] = "PUT",
                    ["url"] = Api.BaseOf(req) + "/v2/batch-parts/" + session.UploadId,
                    ["headers"] = new JsonObject { ["x-ms-blob-type"] = "BlockBlob" }
                })
            }, 201);
        });

        // B2: upload of the encrypted part; the id in the URL authorises.
        v2.MapPut("/batch-parts/{id}", async (string id, HttpRequest req) =>
        {
            using var ms = new MemoryStream();
            await req.Body.CopyToAsync(ms);
            lock (store.Lock)
            {
                var session = store.Sessions.Values.FirstOrDefault(s => s.UploadId == id);
                if (session == null) return Results.NotFound();
                if (session.StatusCode != 100)
                    return Api.Error(400, 21405, "Sesja nie jest otwarta", session.ReferenceNumber);
                store.Blobs[id] = ms.ToArray();
            }
            return Results.StatusCode(201);
        });

        // B3: close, then check and process the package.
        v2.MapPost("/sessions/batch/{reference}/close", (string reference, HttpRequest req) =>
        {
            var grant = store.Access(req);
            if (grant == null) return Api.Unauthorized();
            lock (store.Lock)
            {
                var session = Own(store, grant, reference);
                if (session == null || session.Type != "Batch") return NoSession(reference);
                if (session.StatusCode != 100)
                    return Api.Error(400, 21405, "Sesja nie jest otwarta", reference);
                Process(store, session);
            }
            return Results.NoContent();
        });

        // B4: session status.
        v2.MapGet("/sessions/{reference}", (string reference, HttpRequest req) =>
        {
            var grant = store.Access(req);
            if (grant == null) return Api.Unauthorized();
            lock (store.Lock)
            {
                var session = Own(store, grant, reference);
                return session == null ? NoSession(reference) : Api.Json(Summary(session));
            }
        });

        // B5: all invoices of the session, as a bare array (the form every client reader takes).
        v2.MapGet("/sessions/{reference}/invoices", (string reference, HttpRequest req) =>
        {
            var grant = store.Access(req);
            if (grant == null) return Api.Unauthorized();
            lock (store.Lock)
            {
                var session = Own(store, grant, reference);
                return session == null ? NoSession(reference) : Api.Json(Items(req, session, i => true));
            }
        });

        // B6: rejected invoices of the session, as an object.
        v2.MapGet("/sessions/{reference}/invoices/failed", (string reference, HttpRequest req) =>
        {
            var grant = store.Access(req);
            if (grant == null) return Api.Unauthorized();
            lock (store.Lock)
            {
                var session = Own(store, grant, reference);
                return session == null ? NoSession(reference) : Api.Json(new JsonObject
                {
                    ["continuationToken"] = null,
                    ["invoices"] = Items(req, session, i => i.ErrorCode != 0)
                });
            }
        });

        // B7: one invoice of the session by its reference number.
        v2.MapGet("/sessions/{reference}/invoices/{invoiceReference}", (string reference, string invoiceReference, HttpRequest req) =>
        {
            var grant = store.Access(req);
            if (grant == null) return Api.Unauthorized();
            lock (store.Lock)
            {
                var session = Own(store, grant, reference);
                var inv = session?.Invoices.FirstOrDefault(i => i.ReferenceNumber == invoiceReference);
                if (inv == null)
                    return Api.Error(404, 21405, "Nie znaleziono faktury", "Faktura " + invoiceReference + " nie należy do sesji " + reference);
                return Api.Json(Item(req, session, inv));
            }
        });

        // B9: UPO of an accepted invoice of the session by its KSeF number.
        v2.MapGet("/sessions/{reference}/invoices/ksef/{ksefNumber}/upo", (string reference, string ksefNumber, HttpRequest req) =>
        {
            var grant = store.Access(req);
            if (grant == null) return Api.Unauthorized();
            lock (store.Lock)
            {
                var session = Own(store, grant, reference);
                var inv = session?.Invoices.FirstOrDefault(i => i.KsefNumber == ksefNumber && Numbered(session, i));
                if (inv == null || !store.Blobs.TryGetValue(inv.UpoId, out var upo))
                    return Api.Error(404, 21405, "Nie znaleziono UPO", "Brak faktury " + ksefNumber + " w sesji " + reference);
                return Results.Bytes(upo, "application/xml");
            }
        });

        // B10: the context's sessions of a type, oldest first, optionally by creation date.
        v2.MapGet("/sessions", (HttpRequest req) =>
        {
            var grant = store.Access(req);
            if (grant == null) return Api.Unauthorized();
            string type = req.Query["sessionType"].ToString();
            var from = Date(req.Query["dateCreatedFrom"].ToString(), DateTimeOffset.MinValue);
            var to = Date(req.Query["dateCreatedTo"].ToString(), DateTimeOffset.MaxValue);
            lock (store.Lock)
            {
                var list = new JsonArray();
                foreach (var s in store.Sessions.Values
                    .Where(s => s.Nip == grant.Nip && (type == "" || string.Equals(s.Type, type, StringComparison.OrdinalIgnoreCase))
                        && s.Created >= from && s.Created <= to)
                    .OrderBy(s => s.Created).Take(PageSize(req)))
                {
                    var summary = Summary(s);
                    summary["referenceNumber"] = s.ReferenceNumber;
                    summary["sessionType"] = s.Type;
                    list.Add(summary);
                }
                return Api.Json(new JsonObject { ["continuationToken"] = null, ["sessions"] = list });
            }
        });
    }

    /// <summary>Checks and unpacks the uploaded part and receives each invoice. Call under store.Lock.</summary>
    private static void Process(Store store, Session session)
    {
        session.Updated = DateTimeOffset.UtcNow;
        if (!store.Blobs.Remove(session.UploadId, out var part))
        {
            Fail(session, 460, "Brak przesłanej części 1 paczki");
            return;
        }
        if (part.Length != session.PartSize || Hash(part) != session.PartHash)
        {
            Fail(session, 460, "Rozmiar lub skrót części 1 nie zgadza się z fileParts");
            return;
        }

        byte[] zip;
        try
        {
            byte[] key = store.Keys.UnwrapKey(session.AesKey);
            if (key.Length != 32) throw new CryptographicException("Klucz symetryczny nie ma 32 bajtów");
            using var aes = Aes.Create();
            aes.Key = key;
            zip = aes.DecryptCbc(part, session.Iv, PaddingMode.PKCS7);
        }
        catch (CryptographicException e)
        {
            Fail(session, 460, "Błąd odszyfrowania paczki: " + e.Message);
            return;
        }
        if (zip.Length != session.ZipSize || Hash(zip) != session.ZipHash)
        {
            Fail(session, 430, "Rozmiar lub skrót archiwum nie zgadza się z batchFile");
            return;
        }

        var files = new List<(int ordinal, string name, byte[] xml)>();
        try
        {
            using var archive = new ZipArchive(new MemoryStream(zip), ZipArchiveMode.Read);
            foreach (var entry in archive.Entries.Where(e => e.Name != ""))
            {
                var m = Regex.Match(entry.Name, @"(\d+)\.xml$", RegexOptions.IgnoreCase);
                using var content = new MemoryStream();
                using (var s = entry.Open()) s.CopyTo(content);
                files.Add((m.Success ? int.Parse(m.Groups[1].Value) : files.Count + 1, entry.Name, content.ToArray()));
            }
        }
        catch (InvalidDataException e)
        {
            Fail(session, 430, "Błąd dekompresji pierwotnego archiwum: " + e.Message);
            return;
        }

        foreach (var f in files.OrderBy(f => f.ordinal))
            InvoiceIntake.Receive(store, session, f.ordinal, f.name, f.xml);
        if (session.Invoices.Any(i => i.KsefNumber != null))
        {
            session.StatusCode = 200;
            session.StatusDescription = "Sesja wsadowa przetworzona pomyślnie";
        }
        else
            Fail(session, 445, "Błąd weryfikacji, brak poprawnych faktur");
    }

    private static void Fail(Session session, int code, string description)
    {
        session.StatusCode = code;
        session.StatusDescription = description;
    }

    /// <summary>The session of the grant's context, or null.</summary>
    private static Session Own(Store store, Grant grant, string reference) =>
        store.Sessions.TryGetValue(reference, out var s) && s.Nip == grant.Nip ? s : null;

    private static IResult NoSession(string reference) =>
        Api.Error(404, 21405, "Nie znaleziono sesji", "Sesja " + reference + " nie istnieje w tym kontekście");

    /// <summary>Whether an accepted invoice shows its KSeF number yet (see KSEF_STUB_NUMBERING_DELAY).</summary>
    private static bool Numbered(Session session, Invoice inv) =>
        inv.KsefNumber != null && (session.Type != "Batch" || DateTimeOffset.UtcNow >= inv.AcquisitionDate + NumberingDelay);

    private static JsonObject Summary(Session s) => new()
    {
        ["status"] = new JsonObject { ["code"] = s.StatusCode, ["description"] = s.StatusDescription },
        ["dateCreated"] = Api.Iso(s.Created),
        ["dateUpdated"] = Api.Iso(s.Updated),
        ["invoiceCount"] = s.Invoices.Count,
        ["totalInvoiceCount"] = s.Invoices.Count,
        ["successfulInvoiceCount"] = s.Invoices.Count(i => Numbered(s, i)),
        ["failedInvoiceCount"] = s.Invoices.Count(i => i.ErrorCode != 0)
    };

    /// <summary>
    /// One invoice of a session as B5/B6/B7 give it: ksefNumber and upoDownloadUrl when accepted;
    /// when rejected its status plus top-level exceptionCode/Description/Details (the client reads
    /// those), and for a duplicate status.extensions.originalKsefNumber; otherwise processing.
    /// </summary>
    private static JsonObject Item(HttpRequest req, Session session, Invoice inv)
    {
        var item = new JsonObject
        {
            ["ordinalNumber"] = inv.OrdinalNumber,
            ["invoiceNumber"] = inv.InvoiceNumber ?? "",
            ["referenceNumber"] = inv.ReferenceNumber,
            ["invoiceHash"] = inv.Hash,
            ["invoiceFileName"] = inv.FileName,
            ["acquisitionDate"] = Api.Iso(inv.AcquisitionDate)
        };
        var status = new JsonObject();
        if (Numbered(session, inv))
        {
            item["ksefNumber"] = inv.KsefNumber;
            item["invoicingDate"] = Api.Iso(inv.AcquisitionDate);
            item["permanentStorageDate"] = Api.Iso(inv.PermanentStorageDate);
            item["upoDownloadUrl"] = OnlineApi.UpoUrl(req, inv);
            status["code"] = 200;
            status["description"] = "Sukces";
        }
        else if (inv.ErrorCode != 0)
        {
            item["exceptionCode"] = inv.ErrorCode.ToString();
            item["exceptionDescription"] = inv.ErrorDescription;
            item["exceptionDetails"] = inv.ErrorDetails;
            status["code"] = inv.ErrorCode;
            status["description"] = inv.ErrorDescription;
            status["details"] = new JsonArray(inv.ErrorDetails);
            if (inv.OriginalKsefNumber != null)
                status["extensions"] = new JsonObject { ["originalKsefNumber"] = inv.OriginalKsefNumber };
        }
        else
        {
            status["code"] = 150;
            status["description"] = "Trwa przetwarzanie";
        }
        item["status"] = status;
        return item;
    }

    /// <summary>The session's invoices that match, by ordinal, up to the requested page size.</summary>
    private static JsonArray Items(HttpRequest req, Session session, Func<Invoice, bool> which) =>
        new(session.Invoices.Where(which).OrderBy(i => i.OrdinalNumber).Take(PageSize(req))
            .Select(i => (JsonNode)Item(req, session, i)).ToArray());

    private static string Hash(byte[] data) => Convert.ToBase64String(SHA256.HashData(data));

    private static int PageSize(HttpRequest req) =>
        int.TryParse(req.Query["pageSize"], out int n) && n > 0 ? n : 10;

    private static DateTimeOffset Date(string text, DateTimeOffset fallback) =>
        DateTimeOffset.TryParse(text, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal, out var d) ? d : fallback;
}
