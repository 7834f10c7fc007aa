using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;

namespace KSeFApiStub;

/// <summary>
/// POST /invoices (ksef-api.md C1): the client sends one invoice without opening a session, in
/// the envelope RSA-OAEP(AES key) ‖ IV ‖ AES-256-CBC(xml). The invoice is checked and numbered
/// like a batch one and filed under an implicit Online session of the context, one a day.
/// Also serves UPOs by their unauthenticated download id.
/// </summary>
public static class OnlineApi
{
    public static void Map(RouteGroupBuilder v2, Store store)
    {
        v2.MapPost("/invoices", async (HttpRequest req) =>
        {
            var grant = store.Access(req);
            if (grant == null) return Api.Unauthorized();
            var body = await Api.Body(req);
            string envelope = Api.Str(body, "invoicePayload", "encryptedBody");
            string hash = Api.Str(body, "invoiceHash", "hashSHA", "value");
            long.TryParse(Api.Str(body, "invoiceHash", "fileSize"), out long size);

            byte[] xml;
            try
            {
                byte[] data = Convert.FromBase64String(envelope);
                var rsa = store.Keys.SymmetricKeyEncryption.GetRSAPublicKey();
                int k = rsa.KeySize / 8;
                byte[] key = store.Keys.UnwrapKey(data[..k]);
                using var aes = Aes.Create();
                aes.Key = key;
                xml = aes.DecryptCbc(data[(k + 16)..], data[k..(k + 16)], PaddingMode.PKCS7);
            }
            catch (Exception e) when (e is FormatException || e is CryptographicException || e is ArgumentException)
            {
                return Api.Error(400, 435, "Błąd odszyfrowania pliku", e.Message);
            }
            if (Convert.ToBase64String(SHA256.HashData(xml)) != hash || xml.Length != size)
                return Api.Error(400, 430, "Błąd weryfikacji pliku faktury", "Skrót lub rozmiar faktury nie zgadza się z invoiceHash");

            lock (store.Lock)
            {
                var session = store.Sessions.Values.FirstOrDefault(s => s.Type == "Online" && s.Nip == grant.Nip
                    && s.Created.UtcDateTime.Date == DateTime.UtcNow.Date);
                if (session == null)
                {
                    session = new Session { ReferenceNumber = Store.NewReference("SO"), Type = "Online", Nip = grant.Nip };
                    store.Sessions[session.ReferenceNumber] = session;
                }
                var inv = InvoiceIntake.Receive(store, session, session.Invoices.Count + 1, "", xml);
                session.StatusCode = 200;
                session.StatusDescription = "Sesja przetworzona";
                if (inv.KsefNumber == null)
                    return Api.Error(400, inv.ErrorCode, inv.ErrorDescription, inv.ErrorDetails);
                return Api.Json(new JsonObject
                {
                    ["referenceNumber"] = inv.ReferenceNumber,
                    ["invoiceReferenceNumber"] = inv.ReferenceNumber,
                    ["ksefReferenceNumber"] = inv.KsefNumber,
                    ["sessionReferenceNumber"] = session.ReferenceNumber,
                    ["acquisitionDate"] = Api.Iso(inv.AcquisitionDate),
                    ["invoicingDate"] = Api.Iso(inv.AcquisitionDate)
                });
            }
        });

        // UPO download by id (the upoDownloadUrl handed out with invoice statuses): no authorization.
        v2.MapGet("/upo/{id}", (string id) =>
        {
            lock (store.Lock)
                return store.Blobs.TryGetValue(id, out var upo) ? Results.Bytes(upo, "application/xml") : Results.NotFound();
        });
    }

    /// <summary>Absolute unauthenticated UPO URL of an accepted invoice.</summary>
    public static string UpoUrl(HttpRequest req, Invoice inv) => Api.BaseOf(req) + "/v2/upo/" + inv.UpoId;
}
