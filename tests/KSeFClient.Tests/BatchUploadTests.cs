using System;
using System.Collections.Generic;
using System.IO;
using KSeFClient.Infrastructure;
using KSeFClient.Services;
using Xunit;

namespace KSeFClient.Tests
{
    /// <summary>
    /// The ksef.cmd SYNC send step: KSeFSyncService.BatchUploadFromFolder with the NIP's folders,
    /// as ProcessSignalFile calls it, against the stand-in. GetSignalErrorCode (private to the
    /// form) turns the result into error.cmd: no marker 3, "|MIXED" 13, "|HTTP410-UNIFORM" 11.
    /// </summary>
    [Collection("Stub")]
    public class BatchUploadTests
    {
        /// <summary>
        /// The program's fixed settings file; profile values written here are read by the sync
        /// service during Run.
        /// </summary>
        private const string Ini = @"C:\DALNEMEX\KSEF2027\ksef_config.ini";
        private readonly StubFixture _stub;
        /// <summary>
        /// Used only to read .info, .error and .skipped files as key/value dictionaries, and to
        /// write them in the processing-check test.
        /// </summary>
        private readonly FileService _files = new FileService();

        public BatchUploadTests(StubFixture stub)
        {
            _stub = stub;
        }

        [Fact]
        public void BatchGivesAcceptedInvoiceInfoQrAndUpoAndForeignSellerAnError()
        {
            const string nip = "5100000001";
            var f = Folders(nip);
            _stub.LoginAs(nip);
            // "Pobieraj UPO" on in the NIP's profile.
            IniFileHelper.WriteValue("KSeF_" + nip, "NIP", nip, Ini);
            // DownloadUpo=1 makes the batch fetch the UPO of each accepted invoice into UpoFolder,
            // which the assertion on UPO_<number>.xml depends on.
            IniFileHelper.WriteValue("KSeF_" + nip, "DownloadUpo", "1", Ini);
            IniFileHelper.WriteValue("KSeF_" + nip, "UpoFolder", f["UpoFolder"], Ini);
            File.WriteAllText(Path.Combine(f["OutFolder"], "fv1.xml"), SampleInvoices.Fa3(nip, "7770001111", "FV/1/B"));
            File.WriteAllText(Path.Combine(f["OutFolder"], "obcy.xml"), SampleInvoices.Fa3("9990001111", "7770001111", "FV/2/B"));

            // One accepted and one refused invoice. The summary carries no marker suffix, which
            // the form turns into error.cmd code 3.
            Assert.Equal("ERROR:Batch: 1 OK, 1 bledow", Run(f));

            var info = _files.ReadInfoFile(Path.Combine(f["InfoFolder"], "fv1.info"));
            Assert.Equal("OK", info["STATUS"]);
            string ksef = info["KSEF_NUMBER"];
            // A KSeF number is the seller NIP, an eight-digit date, twelve upper-case hex
            // characters and a two-character hex suffix, joined by dashes.
            Assert.Matches("^" + nip + @"-\d{8}-[0-9A-F]{12}-[0-9A-F]{2}$", ksef);
            Assert.Contains("/invoice/" + nip + "/", info["QR_URL"]);
            // The QR image path is derived from the KSeF number alone, so it can be checked
            // without reading the .info.
            Assert.True(File.Exists(KSeFQRCodeService.GetQRCodePath(ksef)));
            Assert.True(File.Exists(Path.Combine(f["OutArchiveFolder"], "fv1.xml")));
            Assert.Contains("<NumerKSeFDokumentu>" + ksef + "<", File.ReadAllText(Path.Combine(f["UpoFolder"], "UPO_" + ksef + ".xml")));

            var error = _files.ReadInfoFile(Path.Combine(f["ErrorFolder"], "obcy.error"));
            Assert.Equal("410", error["ERROR_CODE"]);
            // The refused XML is not archived and stays in the out folder.
            Assert.True(File.Exists(Path.Combine(f["OutFolder"], "obcy.xml")));

            // The startup QR pass finds the .info in out\info and its XML in the archive.
            File.Delete(KSeFQRCodeService.GetQRCodePath(ksef));
            // Only fv1 has an .info file, so exactly one QR image is rebuilt, with its XML found
            // in the archive rather than in the out folder.
            Assert.Equal(1, new KSeFQRCodeService(_stub.Logger).GenerateForExistingInfoFiles(f["OutFolder"], "TEST"));
        }

        [Fact]
        public void ResentInvoiceIsADuplicateThatTheNextRunsRecoverWithTheOriginalNumber()
        {
            const string nip = "5100000002";
            var f = Folders(nip);
            _stub.LoginAs(nip);
            string xml = SampleInvoices.Fa3(nip, "7770001111", "FV/3/B");
            // Sends the same XML first, directly through the invoice service, so that the batch
            // send below is a duplicate of an accepted invoice.
            var original = _stub.Invoices.SendInvoice(xml, "fv3.xml");
            Assert.True(original.Success, original.ErrorMessage);
            File.WriteAllText(Path.Combine(f["OutFolder"], "fv3.xml"), xml);
            // The same .error path is checked after the first run and again after the third, when
            // it must be gone.
            string errorPath = Path.Combine(f["ErrorFolder"], "fv3.error");

            // No valid invoice: the session fails (445) and the file gets its own code 440.
            Assert.Equal("ERROR:Batch: 0 OK, 1 bledow|MIXED", Run(f));
            // Code 440 is recorded per file even though the whole session failed.
            var error = _files.ReadInfoFile(errorPath);
            Assert.Equal("440", error["ERROR_CODE"]);
            // The original number followed by a space is in ERROR_DETAILS; that text is where the
            // later run reads the number from.
            Assert.Contains("KSeF: " + original.KsefReferenceNumber + " ", error["ERROR_DETAILS"]);

            // Next run archives the XML; the one after finds the number through the .error's session.
            Assert.Equal("BRAK", Run(f));
            // The second run returns BRAK because it sends nothing, yet it moves the XML named in
            // the .error into the archive.
            Assert.True(File.Exists(Path.Combine(f["OutArchiveFolder"], "fv3.xml")));
            // The third run also sends nothing but resolves the number: the .info gets STATUS OK
            // and the original KSeF number, and the .error is deleted.
            Assert.Equal("BRAK", Run(f));
            var info = _files.ReadInfoFile(Path.Combine(f["InfoFolder"], "fv3.info"));
            Assert.Equal("OK", info["STATUS"]);
            Assert.Equal(original.KsefReferenceNumber, info["KSEF_NUMBER"]);
            Assert.False(File.Exists(errorPath));
        }

        [Fact]
        public void ForeignAndPrivateBuyersAreSkippedWhenTheFiltersSaySo()
        {
            const string nip = "5100000003";
            var f = Folders(nip);
            // No buyer NIP and buyer country DE: with skipForeign this is skipped with the EU code
            // in its reason.
            File.WriteAllText(Path.Combine(f["OutFolder"], "ue.xml"), SampleInvoices.Fa3(nip, null, "FV/4/B", buyerCountry: "DE"));
            // No buyer NIP and no country: with skipPrivate this counts as a private buyer and is
            // skipped with BrakID=1.
            File.WriteAllText(Path.Combine(f["OutFolder"], "prywatna.xml"), SampleInvoices.Fa3(nip, null, "FV/5/B"));

            // Both files are filtered out, so nothing is sent and the summary is BRAK; this test
            // therefore never calls LoginAs.
            Assert.Equal("BRAK", Run(f, skipForeign: true, skipPrivate: true));

            Assert.Contains("KodUE=DE", _files.ReadInfoFile(Path.Combine(f["OutSkippedFolder"], "ue.skipped"))["SKIP_REASON"]);
            Assert.Contains("BrakID=1", _files.ReadInfoFile(Path.Combine(f["OutSkippedFolder"], "prywatna.skipped"))["SKIP_REASON"]);
            // Skipped XMLs are moved to the archive as well, with their .skipped record kept in
            // OutSkippedFolder.
            Assert.True(File.Exists(Path.Combine(f["OutArchiveFolder"], "ue.xml")));
            Assert.True(File.Exists(Path.Combine(f["OutArchiveFolder"], "prywatna.xml")));
        }

        [Fact]
        public void ProcessingCheckTakesA440NumberOnlyFromTheScannedTree()
        {
            // tmrProcessingCheck's pass over profile 5100000004 while the form holds 5100000005, whose
            // tree has a 440 .error under the same base name as one of the profile's invoices.
            const string nip = "5100000004", formNip = "5100000005";
            var f = Folders(nip);
            var other = Folders(formNip);
            Directory.CreateDirectory(f["InfoFolder"]);
            Directory.CreateDirectory(f["ErrorFolder"]);
            Directory.CreateDirectory(other["ErrorFolder"]);
            // The own number starts with the scanned profile's NIP, and the foreign one starts
            // with the form's NIP. Both share the same date and hex parts.
            string own = nip + "-20261201-0123456789AB-01", foreign = formNip + "-20261201-0123456789AB-02";
            // fv6 is PROCESSING in the profile's tree, and a 440 .error with the same base name
            // holds its number there.
            _files.WriteInfoFile(f["InfoFolder"], "fv6", "PROCESSING", "100", "", "FV/6/B", "", "", "", "", "");
            _files.WriteErrorFile(f["ErrorFolder"], "fv6", "440", "Duplikat faktury", "Duplikat faktury KSeF: " + own + " z dnia", "FV/6/B", "", "");
            _files.WriteInfoFile(f["InfoFolder"], "fv7", "PROCESSING", "100", "", "FV/7/B", "", "", "", "", "");
            // fv7's only 440 .error sits in the form NIP's tree, so the pass over the profile must
            // not use it.
            _files.WriteErrorFile(other["ErrorFolder"], "fv7", "440", "Duplikat faktury", "Duplikat faktury KSeF: " + foreign + " z dnia", "FV/1/X", "", "");

            // The form is built but never shown; MainForm_Load is then invoked by reflection to
            // join its services.
            var form = new KSeFClient.Forms.MainForm(true);
            try
            {
                CertificateTests.Invoke(form, "MainForm_Load", form, EventArgs.Empty);
                _stub.LoginAs(formNip);
                // The profile being scanned is set apart from the NIP in txtNIP, which makes the
                // two trees differ.
                AppState.Instance.CurrentProfileNIP = nip;
                CertificateTests.Field<System.Windows.Forms.TextBox>(form, "txtNIP").Text = formNip;
                // The method tmrProcessingCheck runs on each tick, called once directly.
                CertificateTests.Invoke(form, "CheckAndUpdateProcessingInvoices");
            }
            finally
            {
                // Disposed in finally so that a failing call does not leave the form alive for the
                // next test.
                form.Dispose();
            }

            // fv6 takes the number from its own tree's .error, and that .error is removed.
            Assert.Equal(own, _files.ReadInfoFile(Path.Combine(f["InfoFolder"], "fv6.info"))["KSEF_NUMBER"]);
            Assert.False(File.Exists(Path.Combine(f["ErrorFolder"], "fv6.error")));
            // fv7 stays PROCESSING and the other tree's .error is left in place.
            Assert.Equal("PROCESSING", _files.ReadInfoFile(Path.Combine(f["InfoFolder"], "fv7.info"))["STATUS"]);
            Assert.True(File.Exists(Path.Combine(other["ErrorFolder"], "fv7.error")));
        }

        /// <summary>The NIP's folders, emptied, with the out folder in place.</summary>
        private Dictionary<string, string> Folders(string nip)
        {
            // GetFoldersForNIP only computes the paths: BaseFolder and the out, info, error,
            // archive, skipped and UPO folders under it.
            var f = new ConfigService(_stub.Logger).GetFoldersForNIP(nip);
            // Deletes the whole tree recursively, so files from an earlier run cannot change
            // counts or outcomes.
            if (Directory.Exists(f["BaseFolder"])) Directory.Delete(f["BaseFolder"], true);
            // Creates only the out folder and its parents; the other folders are left for the code
            // under test to create.
            Directory.CreateDirectory(f["OutFolder"]);
            return f;
        }

        /// <summary>The sync service (joined as in MainForm_Load), called as ProcessSignalFile calls it.</summary>
        private string Run(Dictionary<string, string> f, bool skipForeign = false, bool skipPrivate = false)
        {
            // Passes the "TEST" environment and the two filter flags; the skip flags default to
            // false, so only the filter test turns them on.
            return _stub.Sync.BatchUploadFromFolder(f["OutFolder"], f["InfoFolder"], f["ErrorFolder"], f["OutArchiveFolder"],
                f["OutSkippedFolder"], "TEST", skipForeign, skipPrivate, false);
        }
    }
}
