/*
 * Exercises the invoice list workflow against the shared stub server, with each test logging in as
 * a seller NIP of its own. Search repeats the form's search: it queries metadata in three-month
 * chunks from a start date up to today and joins the results. Party pulls one party's identifier
 * out of a metadata row. The first test checks paging and UPO download. The second sends zeroing
 * corrections step by step through KSeFCorrectionService and checks the preview link. The third
 * drives the real InvoiceListForm through reflection to show that a second click while sending
 * adds no extra correction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using KSeFClient.Infrastructure;
using KSeFClient.Services;
using Xunit;

namespace KSeFClient.Tests
{
    /// <summary>The invoice list window (InvoiceListForm): search, UPO from the list, zeroing correction, preview.</summary>
    [Collection("Stub")]
    public class InvoiceListTests
    {
        /// <summary>
        /// Shared by every test in the Stub collection, so the server's stored invoices and the
        /// session held in AppState carry over from one test to the next.
        /// </summary>
        private readonly StubFixture _stub;

        public InvoiceListTests(StubFixture stub)
        {
            _stub = stub;
        }

        /// <summary>cmdSearch_Click: the range from dateFrom to today in 3-month chunks, as the form splits it.</summary>
        private List<Dictionary<string, object>> Search(string subjectType, DateTime dateFrom)
        {
            var all = new List<Dictionary<string, object>>();
            // Starting six months back, when month lengths line up, this gives three chunks: one
            // ending the day before the three-month mark, one ending the day before today, and one
            // covering today alone.
            for (DateTime from = dateFrom; from <= DateTime.Today; )
            {
                // A chunk spans three months less one day, so the next chunk can start exactly
                // where this one ends, on the following day.
                DateTime to = from.AddMonths(3).AddDays(-1);
                // Clipping to today keeps the final chunk from reaching into the future.
                if (to > DateTime.Today) to = DateTime.Today;
                // The time suffixes make each chunk cover whole days from midnight to 23:59:59, so
                // adjacent chunks neither overlap nor leave a gap; "Invoicing" selects the date
                // the query filters on.
                all.AddRange(_stub.Invoices.QueryAllInvoicesMetadata(from.ToString("yyyy-MM-dd") + "T00:00:00Z",
                    to.ToString("yyyy-MM-dd") + "T23:59:59Z", subjectType, null, "Invoicing"));
                // Every chunk must succeed; an empty LastQueryError is the service's sign that
                // nothing went wrong.
                Assert.Equal("", _stub.Invoices.LastQueryError);
                // The day after the clipped end also ends the loop once it passes today.
                from = to.AddDays(1);
            }
            return all;
        }

        /// <summary>
        /// Reads inv[role]["identifier"]["value"]; for example, role "buyer" gives the buyer's NIP
        /// as stored in the metadata row.
        /// </summary>
        private static string Party(Dictionary<string, object> inv, string role) =>
            JsonHelper.GetString(JsonHelper.GetDict(JsonHelper.GetDict(inv, role), "identifier"), "value");

        [Fact]
        public void SalesAndPurchasesAreFoundAcrossPagesWithTheirUpo()
        {
            // The client always asks for pages of 250: 251 invoices need a second page.
            _stub.LoginAs("6100000001");
            // The issue dates are a year back, yet the six-month search below still has to find
            // all 251, because it filters on the invoicing date rather than the issue date.
            for (int i = 1; i <= 251; i++)
                Assert.True(_stub.Invoices.SendInvoice(SampleInvoices.Fa3("6100000001", "6100000002", "FV/" + i, DateTime.Today.AddYears(-1)), "f" + i).Success);

            var sales = Search("Subject1", DateTime.Today.AddMonths(-6));
            // Exactly 251 distinct KSeF numbers proves the second page was fetched and that no row
            // was repeated across pages or chunks.
            Assert.Equal(251, sales.Select(i => JsonHelper.GetString(i, "ksefNumber")).Distinct().Count());
            // Index 250 is the 251st row, the only one on the second page, so results must come
            // back in sending order.
            Assert.Equal("FV/251", JsonHelper.GetString(sales[250], "invoiceNumber"));
            Assert.All(sales, i => Assert.Equal("6100000002", Party(i, "buyer")));
            // The UPO job takes rows without local refs straight to the list's upoDownloadUrl.
            string upo = _stub.Invoices.DownloadUpoByUrl(JsonHelper.GetString(sales[0], "upoDownloadUrl"));
            Assert.Contains(JsonHelper.GetString(sales[0], "ksefNumber"), upo);

            _stub.LoginAs("6100000002");
            // The buyer side queries Subject2 from the first of January of the current year; it
            // checks the raw count, not distinct numbers.
            var purchases = Search("Subject2", new DateTime(DateTime.Today.Year, 1, 1));
            Assert.Equal(251, purchases.Count);
            Assert.All(purchases, i => Assert.Equal("6100000001", Party(i, "seller")));
        }

        [Fact]
        public void ZeroingCorrectionIsSentNumberedAndListedAsCorrection()
        {
            const string nip = "6100000003";
            _stub.LoginAs(nip);
            // A fixed past issue date is used because the preview URL carries the issue date, not
            // the sending date.
            string original = SampleInvoices.Fa3(nip, "6100000002", "FV/1/2026", new DateTime(2026, 2, 15));
            Assert.True(_stub.Invoices.SendInvoice(original, "fv1").Success);
            // Single() requires exactly one sale for this NIP in the last week, so this NIP must
            // not be used by any other test.
            string ksef = JsonHelper.GetString(Search("Subject1", DateTime.Today.AddDays(-7)).Single(), "ksefNumber");

            // Preview: the QR link hashes the exact bytes the invoice was sent with.
            string errMsg;
            string url = _stub.Invoices.BuildPreviewUrl(ksef, out errMsg);
            // Base64url form of the SHA-256 of the XML's UTF-8 bytes: '+' becomes '-', '/' becomes
            // '_', and the '=' padding is dropped.
            string hash = Convert.ToBase64String(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(original))).Replace('+', '-').Replace('/', '_').TrimEnd('=');
            // The date segment is the issue date written as day-month-year.
            Assert.Equal("https://qr.ksef.mf.gov.pl/invoice/" + nip + "/15-02-2026/" + hash, url);

            // cmdCreateZeroCorrection_Click for the same invoice checked twice.
            var corrections = new KSeFCorrectionService(_stub.Logger);
            // Same call order as the form: locate the numbering file first, then load the
            // settings, before asking for a number.
            corrections.GetNumeracjaPath();
            corrections.LoadNumberingSettings();
            // Corrections go into a "korekty" folder next to the NIP's OutFolder; it is emptied
            // first so only files from this run are there.
            string korFolder = Path.Combine(Path.GetDirectoryName(new ConfigService(_stub.Logger).GetFoldersForNIP(nip)["OutFolder"]), "korekty");
            if (Directory.Exists(korFolder)) Directory.Delete(korFolder, true);
            Directory.CreateDirectory(korFolder);
            var sent = new List<string>();
            for (int n = 0; n < 2; n++)
            {
                string tempFile = Path.GetTempFileName();
                // DownloadInvoiceXml returns the path it wrote to, which must be the temp file
                // passed in.
                Assert.Equal(tempFile, _stub.Invoices.DownloadInvoiceXml(ksef, tempFile));
                // The number is read before IncrementCounter, so the second pass gets the next
                // number only because the counter was advanced in the first pass.
                string corrNumber = corrections.GetNextCorrectionNumber();
                string corrXml = corrections.GenerateZeroingCorrectionXml(tempFile, corrNumber, ksef);
                // File name pattern: KOR_, the sanitized correction number, then a local timestamp
                // to the second.
                string corrFileName = "KOR_" + FileService.SanitizeFilename(corrNumber) + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".xml";
                File.WriteAllText(Path.Combine(korFolder, corrFileName), corrXml, new UTF8Encoding(false));
                File.Delete(tempFile);
                corrections.IncrementCounter();
                var result = _stub.Invoices.SendInvoice(corrXml, corrFileName);
                Assert.True(result.Success, result.ErrorMessage);
                // A successful send returns a reference number that begins with the seller's NIP
                // and a dash.
                Assert.StartsWith(nip + "-", result.KsefReferenceNumber);
                sent.Add(corrNumber);
            }
            // Different numbers prove the counter moved between the two corrections of the same
            // invoice.
            Assert.NotEqual(sent[0], sent[1]);

            // The "Korekty" view: Subject1 rows of type KOR (which the form refuses to correct again).
            var listed = Search("Subject1", DateTime.Today.AddDays(-7)).Where(i => JsonHelper.GetString(i, "invoiceType") == "KOR").Select(i => JsonHelper.GetString(i, "invoiceNumber"));
            // The list must hold both correction numbers in sending order.
            Assert.Equal(sent, listed.ToList());
        }

        [Fact]
        public void ZeroingCorrectionClickedAgainWhileSendingIsNotSentTwice()
        {
            const string nip = "6100000004";
            _stub.LoginAs(nip);
            for (int i = 1; i <= 2; i++)
                Assert.True(_stub.Invoices.SendInvoice(SampleInvoices.Fa3(nip, "6100000002", "FV/" + i + "/C"), "c" + i).Success);
            // Points the shared config's OutFolder at this NIP's folder before the form is opened.
            AppState.Instance.Config.OutFolder = new ConfigService(_stub.Logger).GetFoldersForNIP(nip)["OutFolder"];

            using (var form = new KSeFClient.Forms.InvoiceListForm())
            {
                // Services are handed to the form before Show so its handlers have them when they
                // are invoked.
                form.SetServices(_stub.Invoices, new KSeFCorrectionService(_stub.Logger), _stub.Sessions, new ConfigService(_stub.Logger), new FileService(), _stub.Logger);
                form.Show();
                // The private click handlers are called by reflection: the search fills the list,
                // then select-all marks both invoices.
                CertificateTests.Invoke(form, "cmdSearch_Click", form, EventArgs.Empty);
                CertificateTests.Invoke(form, "cmdSelectAll_Click", form, EventArgs.Empty);
                var button = CertificateTests.Field<System.Windows.Forms.Button>(form, "cmdCreateZeroCorrection");
                // The user clicks the button once more while the first correction is being sent.
                var status = CertificateTests.Field<System.Windows.Forms.Label>(form, "lblStatus");
                bool clickedAgain = false;
                // Fires when the status label changes; on the first "Wysyłanie korekty 1/" text it
                // clicks once more, and clickedAgain stops the nested click from repeating.
                status.TextChanged += (s, e) =>
                {
                    if (!clickedAgain && status.Text.StartsWith("Wysyłanie korekty 1/")) { clickedAgain = true; button.PerformClick(); }
                };
                // Every message box is answered Yes (the confirmation) or closed (the summary).
                var answer = new System.Windows.Forms.Timer { Interval = 50 };
                answer.Tick += (s, e) =>
                {
                    foreach (var open in System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>().ToArray())
                        if (open.Modal) open.DialogResult = System.Windows.Forms.DialogResult.Yes;
                };
                answer.Start();
                // PerformClick returns only after the handler, including its dialogs and both
                // sends, has finished.
                button.PerformClick();
                answer.Stop();
                // Proves the second click really happened while the first correction was being
                // sent.
                Assert.True(clickedAgain);
            }

            // Two selected invoices must give exactly two KOR rows; a duplicate send from the
            // second click would give more.
            Assert.Equal(2, Search("Subject1", DateTime.Today.AddDays(-7)).Count(i => JsonHelper.GetString(i, "invoiceType") == "KOR"));
        }
    }
}
