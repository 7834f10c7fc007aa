using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace KSeFApiStub;

/// <summary>
/// Receives one invoice for a session (batch or online): checks it as FA(3), checks the seller
/// against the session's context NIP and against duplicates, numbers accepted invoices
/// NIP-yyyyMMdd-XXXXXXXXXXXX-XX and files them with their dates and UPO.
/// Invoice status codes: 430 file not readable as XML, 450 not a valid FA(3) document,
/// 410 seller is not the context, 440 duplicate of an accepted invoice of that seller.
/// </summary>
public static class InvoiceIntake
{
    public const string Fa3Namespace = "http://crd.gov.pl/wzor/2025/06/25/13775/";

    /// <summary>Adds the invoice to the session (and, when accepted, to the store). Call under store.Lock.</summary>
    public static Invoice Receive(Store store, Session session, int ordinal, string fileName, byte[] xml)
    {
        var now = DateTimeOffset.UtcNow;
        var inv = new Invoice
        {
            ReferenceNumber = Store.NewReference("EE"),
            SessionReference = session.ReferenceNumber,
            OrdinalNumber = ordinal,
            FileName = fileName,
            Xml = xml,
            Hash = Convert.ToBase64String(SHA256.HashData(xml)),
            AcquisitionDate = now,
            PermanentStorageDate = now
        };
        session.Invoices.Add(inv);
        session.Updated = now;

        XDocument doc;
        try
        {
            using var reader = XmlReader.Create(new MemoryStream(xml), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit });
            doc = XDocument.Load(reader);
        }
        catch (XmlException e)
        {
            return Reject(inv, 430, "Błąd weryfikacji pliku faktury", "Plik nie jest poprawnym XML: " + e.Message);
        }

        var root = doc.Root;
        XNamespace ns = Fa3Namespace;
        var header = root.Element(ns + "Naglowek")?.Element(ns + "KodFormularza");
        var fa = root.Element(ns + "Fa");
        inv.SellerNip = Text(root.Element(ns + "Podmiot1"), ns, "DaneIdentyfikacyjne", "NIP");
        inv.SellerName = Text(root.Element(ns + "Podmiot1"), ns, "DaneIdentyfikacyjne", "Nazwa");
        inv.BuyerNip = Text(root.Element(ns + "Podmiot2"), ns, "DaneIdentyfikacyjne", "NIP");
        inv.BuyerName = Text(root.Element(ns + "Podmiot2"), ns, "DaneIdentyfikacyjne", "Nazwa");
        inv.IssueDate = Text(fa, ns, "P_1");
        inv.InvoiceNumber = Text(fa, ns, "P_2");
        inv.InvoiceType = Text(fa, ns, "RodzajFaktury");
        inv.Currency = Text(fa, ns, "KodWaluty");
        inv.GrossAmount = Amount(Text(fa, ns, "P_15"));
        inv.NetAmount = fa == null ? 0 : fa.Elements().Where(e => e.Name.LocalName.StartsWith("P_13_")).Sum(e => Amount(e.Value));

        string problem =
            root.Name != ns + "Faktura" ? "Element główny nie jest Faktura w przestrzeni nazw FA(3) " + Fa3Namespace :
            header == null || (string)header.Attribute("kodSystemowy") != "FA (3)" ? "Brak Naglowek/KodFormularza kodSystemowy=\"FA (3)\"" :
            fa == null ? "Brak elementu Fa" :
            inv.SellerNip == "" ? "Brak Podmiot1/DaneIdentyfikacyjne/NIP" :
            inv.InvoiceNumber == "" ? "Brak numeru faktury (P_2)" :
            !DateTime.TryParseExact(inv.IssueDate, "yyyy-MM-dd", null, System.Globalization.DateTimeStyles.None, out _) ? "Brak lub błędna data wystawienia (P_1)" :
            inv.InvoiceType == "" ? "Brak RodzajFaktury" :
            null;
        if (problem != null)
            return Reject(inv, 450, "Błąd weryfikacji semantyki dokumentu faktury", problem);

        if (inv.SellerNip != session.Nip)
            return Reject(inv, 410, "Nieprawidłowy zakres uprawnień",
                "NIP sprzedawcy " + inv.SellerNip + " nie jest kontekstem sesji " + session.Nip);

        var original = store.Invoices.FirstOrDefault(i => i.SellerNip == inv.SellerNip && i.InvoiceNumber == inv.InvoiceNumber);
        if (original != null)
        {
            inv.OriginalKsefNumber = original.KsefNumber;
            return Reject(inv, 440, "Duplikat faktury",
                "Duplikat faktury. Faktura o numerze KSeF: " + original.KsefNumber + " została już prawidłowo przesłana do systemu w sesji: " + original.SessionReference);
        }

        inv.KsefNumber = KsefNumber(inv.SellerNip, now);
        inv.UpoId = Store.Hex(16);
        store.Blobs[inv.UpoId] = Upo(inv);
        store.Invoices.Add(inv);
        return inv;
    }

    /// <summary>NIP-yyyyMMdd-12 hex-CRC-8 of the preceding text (polynomial 0x07), as KSeF numbers are formed.</summary>
    public static string KsefNumber(string nip, DateTimeOffset date)
    {
        string body = nip + "-" + date.UtcDateTime.ToString("yyyyMMdd") + "-" + Store.Hex(6);
        byte crc = 0;
        foreach (byte b in Encoding.ASCII.GetBytes(body))
        {
            crc ^= b;
            for (int i = 0; i < 8; i++) crc = (byte)((crc & 0x80) != 0 ? (crc << 1) ^ 0x07 : crc << 1);
        }
        return body + "-" + crc.ToString("X2");
    }

    private static Invoice Reject(Invoice inv, int code, string description, string details)
    {
        inv.ErrorCode = code;
        inv.ErrorDescription = description;
        inv.ErrorDetails = details;
        return inv;
    }

    /// <summary>Official receipt (UPO) of one accepted invoice.</summary>
    private static byte[] Upo(Invoice inv)
    {
        XNamespace u = "http://ksef.mf.gov.pl/schema/gtw/svc/upo/2025/01/01/0001";
        // This receipt carries no signature, unlike the UPO that KSeF issues, which is signed with
        // the Ministry of Finance's electronic seal.
        var doc = new XDocument(new XDeclaration("1.0", "utf-8", null),
            new XElement(u + "Potwierdzenie",
                new XElement(u + "NazwaPodmiotuPrzyjmujacego", "Ministerstwo Finansów (stand-in)"),
                new XElement(u + "NumerReferencyjnySesji", inv.SessionReference),
                new XElement(u + "Uwierzytelnienie",
                    new XElement(u + "IdKontekstu", new XElement(u + "Nip", inv.SellerNip))),
                new XElement(u + "Dokument",
                    new XElement(u + "NipSprzedawcy", inv.SellerNip),
                    new XElement(u + "NumerKSeFDokumentu", inv.KsefNumber),
                    new XElement(u + "NumerFaktury", inv.InvoiceNumber),
                    new XElement(u + "DataWystawieniaFaktury", inv.IssueDate),
                    new XElement(u + "DataPrzeslaniaDokumentu", Api.Iso(inv.AcquisitionDate)),
                    new XElement(u + "DataNadaniaNumeruKSeF", Api.Iso(inv.PermanentStorageDate)),
                    new XElement(u + "SkrotDokumentu", inv.Hash))));
        using var ms = new MemoryStream();
        using (var w = XmlWriter.Create(ms, new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true }))
            doc.Save(w);
        return ms.ToArray();
    }

    private static string Text(XElement parent, XNamespace ns, params string[] path)
    {
        foreach (string p in path) parent = parent?.Element(ns + p);
        return parent?.Value.Trim() ?? "";
    }

    private static decimal Amount(string text) =>
        decimal.TryParse(text, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0;
}
