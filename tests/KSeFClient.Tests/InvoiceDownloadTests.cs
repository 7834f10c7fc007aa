using System;
using System.Globalization;
using System.IO;
using System.Text;
using KSeFClient.Infrastructure;
using KSeFClient.Services;
using Xunit;

namespace KSeFClient.Tests
{
    /// <summary>Purchase and sales downloads through KSeF exports (J20 download, J21, J24, J30).</summary>
    [Collection("Stub")]
    public class InvoiceDownloadTests
    {
        /// <summary>
        /// Shared settings file; cursors and the sales switch written here steer the next sync.
        /// </summary>
        private const string Ini = @"C:\DALNEMEX\KSEF2027\ksef_config.ini";
        private readonly StubFixture _stub;
        /// <summary>
        /// Used only to get folder paths for a NIP, or the shared folders for an empty NIP.
        /// </summary>
        private readonly ConfigService _config;
        private readonly KSeFSyncService _sync;

        public InvoiceDownloadTests(StubFixture stub)
        {
            _stub = stub;
            // The sync service is joined as in MainForm_Load (StubFixture).
            _config = new ConfigService(stub.Logger);
            _sync = stub.Sync;
        }

        /// <summary>SyncInvoicesFromConfig with "30" days in cboSyncDays.</summary>
        private bool SyncAsTheForm(string inFolder) =>
            _sync.SyncInvoices(DateTime.Today.AddDays(-30).ToString("yyyy-MM-dd") + "T00:00:00Z",
                DateTime.Today.ToString("yyyy-MM-dd") + "T23:59:59Z", inFolder);

        private string Send(string seller, string buyer, string number)
        {
            // Leaves the session on the seller, so a sync right after Send downloads as that NIP.
            _stub.LoginAs(seller);
            var sent = _stub.Invoices.SendInvoice(SampleInvoices.Fa3(seller, buyer, number), "f.xml");
            Assert.True(sent.Success, sent.ErrorMessage);
            return sent.KsefReferenceNumber;
        }

        [Fact]
        public void PurchaseRunSavesPurchasesAndSalesAndTheNextRunResumesAtTheCursors()
        {
            const string a = "8010000001", b = "8010000002";
            // Sent by a to b, so it is a purchase for b.
            string purchase = Send(a, b, "FV/1");
            // Sent by b to a, so it is a sale for b; this Send also leaves b logged in for the
            // sync.
            string sale = Send(b, a, "FV/2");
            string section = "KSeF_" + b;
            // Blank cursors make the run start from the requested window rather than a stored
            // point.
            IniFileHelper.WriteValue(section, "LastHwmDate_Subject2", "", Ini);
            IniFileHelper.WriteValue(section, "LastHwmDate_Subject1", "", Ini);
            // DownloadSubject1=1 adds the sales download to the purchase run.
            IniFileHelper.WriteValue(section, "DownloadSubject1", "1", Ini);
            var folders = _config.GetFoldersForNIP(b);
            // Taken before the run, so each cursor written must fall between this moment, less one
            // second, and the end of the run.
            DateTime before = DateTime.UtcNow;

            Assert.True(SyncAsTheForm(folders["InFolder"]));

            Assert.Equal(0, _sync.LastSyncErrors + _sync.LastSyncErrorsSales);
            Assert.Equal(1, _sync.LastSyncDownloaded);
            Assert.Equal(1, _sync.LastSyncDownloadedSales);
            string saved = Path.Combine(folders["InFolder"], purchase + ".xml");
            Assert.Contains("<P_2>FV/1</P_2>", File.ReadAllText(saved));
            Assert.Contains("<P_2>FV/2</P_2>", File.ReadAllText(Path.Combine(folders["InSalesFolder"], sale + ".xml")));
            foreach (string key in new[] { "LastHwmDate_Subject2", "LastHwmDate_Subject1" })
            {
                // Parsed to UTC so it compares directly with DateTime.UtcNow.
                DateTime hwm = DateTime.Parse(IniFileHelper.ReadValue(section, key, "", Ini), CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal);
                Assert.InRange(hwm, before.AddSeconds(-1), DateTime.UtcNow);
            }

            // The spreadsheet archives the purchase; after a new login (no cooldown) the next run
            // starts at the cursors and gets nothing it has seen.
            Directory.CreateDirectory(folders["ArchiveFolder"]);
            // If the next run fetched the purchase again, it would reappear in the in folder; the
            // zero counts show it does not.
            File.Move(saved, Path.Combine(folders["ArchiveFolder"], purchase + ".xml"));
            // Clears the export cooldown so the second run really asks the server.
            AppState.Instance.LastExportTime = DateTime.MinValue;

            Assert.True(SyncAsTheForm(folders["InFolder"]));

            // Nothing new is downloaded and nothing is even skipped as already present, which
            // shows the run started at the cursors.
            Assert.Equal(0, _sync.LastSyncDownloaded + _sync.LastSyncSkipped);
            Assert.Equal(0, _sync.LastSyncDownloadedSales + _sync.LastSyncSkippedSales);
        }

        [Fact]
        public void SalesRangeSavesTheSellersInvoicesAndStartsTheExportCooldown()
        {
            const string seller = "8010000003";
            string sale = Send(seller, "8010000004", "FV/3");
            string salesFolder = _config.GetFoldersForNIP(seller)["InSalesFolder"];
            // The cooldown must be off before the sales request.
            Assert.False(_sync.IsExportCooldownActive(out _));

            // ProcessSalesScope for DATE_FROM = a week ago, DATE_TO = today.
            Assert.True(_sync.SyncSalesRange(DateTime.Today.AddDays(-7).ToString("yyyy-MM-dd") + "T00:00:00Z",
                DateTime.Today.ToString("yyyy-MM-dd") + "T23:59:59Z", salesFolder));

            Assert.Equal(1, _sync.LastSyncDownloadedSales);
            Assert.True(File.Exists(Path.Combine(salesFolder, sale + ".xml")));
            // A second SALES request now is answered with error.cmd 9.
            Assert.True(_sync.IsExportCooldownActive(out int left));
            // Right after the export the remaining value lies between 800 and 900.
            Assert.InRange(left, 800, 900);
        }

        [Fact]
        public void RunWithoutProfileHonoursTheSalesSettingSavedForTheFormsNip()
        {
            // ksef.cmd without NIP=: no profile, shared folders, cursors in [KSeF]; the checkbox
            // saved DownloadSubject1 under the section of the NIP in the form.
            const string seller = "8010000005";
            string sale = Send(seller, "8010000006", "FV/5");
            // No profile, so folders and cursors come from the shared [KSeF] section.
            AppState.Instance.CurrentProfileNIP = "";
            IniFileHelper.WriteValue("KSeF", "LastHwmDate_Subject2", "", Ini);
            IniFileHelper.WriteValue("KSeF", "LastHwmDate_Subject1", "", Ini);
            IniFileHelper.WriteValue("KSeF", "DownloadSubject1", "", Ini);
            // The sales switch exists only in the seller's section, the NIP shown in the form, and
            // must still be honoured.
            IniFileHelper.WriteValue("KSeF_" + seller, "DownloadSubject1", "1", Ini);

            // The shared in folder of the program, used when no profile is active.
            Assert.True(SyncAsTheForm(@"C:\DALNEMEX\KSEF2027\in"));

            Assert.Equal(1, _sync.LastSyncDownloadedSales);
            // An empty NIP gives the shared folders, where the sale must land.
            Assert.True(File.Exists(Path.Combine(_config.GetFoldersForNIP("")["InSalesFolder"], sale + ".xml")));
        }

        [Fact]
        public void DeletedListMovesArchivedPurchasesBackBeforeTheDownload()
        {
            const string nip = "8010000007";
            _stub.LoginAs(nip);
            var folders = _config.GetFoldersForNIP(nip);
            // A random twelve-hex part keeps the number unique per run while matching the KSeF
            // number layout.
            string number = nip + "-20260410-" + Guid.NewGuid().ToString("N").Substring(0, 12).ToUpperInvariant() + "-3C";
            Directory.CreateDirectory(folders["ArchiveFolder"]);
            File.WriteAllText(Path.Combine(folders["ArchiveFolder"], number + ".xml"), "<Faktura/>");
            Directory.CreateDirectory(@"C:\DALNEMEX\KSEF2027\signal");
            string list = Path.Combine(@"C:\DALNEMEX\KSEF2027\signal", "deleted_list.txt");
            // One KSeF number per line, in code page 1250 like the other signal files.
            File.WriteAllText(list, number + "\r\n", Encoding.GetEncoding(1250));
            // Inside the export cooldown the run restores the files and downloads nothing.
            AppState.Instance.LastExportTime = DateTime.Now;

            Assert.True(SyncAsTheForm(folders["InFolder"]));

            // The archived file is moved back into the in folder unchanged.
            Assert.Equal("<Faktura/>", File.ReadAllText(Path.Combine(folders["InFolder"], number + ".xml")));
            Assert.False(File.Exists(Path.Combine(folders["ArchiveFolder"], number + ".xml")));
            // The list is deleted once it has been processed.
            Assert.False(File.Exists(list));
        }
    }
}
