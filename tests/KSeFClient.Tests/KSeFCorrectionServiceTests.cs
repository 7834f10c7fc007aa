/*
 * Checks zeroing corrections that KSeFCorrectionService builds from the small FA(3) invoice in
 * OriginalXml, with a temp file playing the downloaded invoice. The constructor deletes the
 * numbering file so each test's counter starts at 1. The main test follows the form's call order
 * and checks the correction's header fields, negated amounts and element order inside Fa. It also
 * checks that the party and annotation blocks are copied unchanged and that the counter survives a
 * new service instance. The second test checks that a file which is not an invoice yields an empty
 * result.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using KSeFClient.Infrastructure;
using KSeFClient.Services;
using Xunit;

namespace KSeFClient.Tests
{
    /// <summary>
    /// Tests in the Files collection do not run in parallel with each other while they delete and
    /// rewrite the numbering file.
    /// </summary>
    [Collection("Files")]
    public class KSeFCorrectionServiceTests
    {
        /// <summary>
        /// The invoice's default namespace; every element lookup below must use it.
        /// </summary>
        private static readonly XNamespace Ns = "http://crd.gov.pl/wzor/2025/06/25/13775/";
        /// <summary>
        /// KSeF number of the corrected invoice; it must reappear in NrKSeFFaKorygowanej.
        /// </summary>
        private const string KsefNumber = "5260250274-20260215-0100A0B1C2D3-4E";

        // Mała faktura FA(3): jeden wiersz, stawka 23%, płatność (do usunięcia w korekcie)
        private const string OriginalXml =
@"<?xml version=""1.0"" encoding=""UTF-8""?>
<Faktura xmlns=""http://crd.gov.pl/wzor/2025/06/25/13775/"">
  <Naglowek>
    <KodFormularza kodSystemowy=""FA (3)"" wersjaSchemy=""1-0E"">FA</KodFormularza>
    <WariantFormularza>3</WariantFormularza>
    <DataWytworzeniaFa>2026-02-15T10:00:00Z</DataWytworzeniaFa>
  </Naglowek>
  <Podmiot1>
    <DaneIdentyfikacyjne><NIP>5260250274</NIP><Nazwa>Sprzedawca Sp. z o.o.</Nazwa></DaneIdentyfikacyjne>
    <Adres><KodKraju>PL</KodKraju><AdresL1>ul. Prosta 1, 00-001 Warszawa</AdresL1></Adres>
  </Podmiot1>
  <Podmiot2>
    <DaneIdentyfikacyjne><NIP>1234567890</NIP><Nazwa>Nabywca S.A.</Nazwa></DaneIdentyfikacyjne>
    <Adres><KodKraju>PL</KodKraju><AdresL1>ul. Krzywa 2, 30-001 Kraków</AdresL1></Adres>
    <JST>2</JST>
    <GV>2</GV>
  </Podmiot2>
  <Fa>
    <KodWaluty>PLN</KodWaluty>
    <P_1>2026-02-15</P_1>
    <P_2>FV/7/2026</P_2>
    <P_6>2026-02-15</P_6>
    <P_13_1>100.00</P_13_1>
    <P_14_1>23.00</P_14_1>
    <P_13_7>0.00</P_13_7>
    <P_15>123.00</P_15>
    <Adnotacje>
      <P_16>2</P_16><P_17>2</P_17><P_18>2</P_18><P_18A>2</P_18A>
      <Zwolnienie><P_19N>1</P_19N></Zwolnienie>
      <NoweSrodkiTransportu><P_22N>1</P_22N></NoweSrodkiTransportu>
      <P_23>2</P_23>
      <PMarzy><P_PMarzyN>1</P_PMarzyN></PMarzy>
    </Adnotacje>
    <RodzajFaktury>VAT</RodzajFaktury>
    <FaWiersz>
      <NrWierszaFa>1</NrWierszaFa>
      <P_7>Usługa</P_7>
      <P_8A>szt.</P_8A>
      <P_8B>2</P_8B>
      <P_9A>50.00</P_9A>
      <P_11>100.00</P_11>
      <P_12>23</P_12>
    </FaWiersz>
    <Platnosc><Zaplacono>1</Zaplacono><DataZaplaty>2026-02-15</DataZaplaty></Platnosc>
  </Fa>
</Faktura>";

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own temp file.
        /// </summary>
        private readonly string _tempFile;

        public KSeFCorrectionServiceTests()
        {
            // Makes sure this directory exists before the service is created.
            Directory.CreateDirectory(@"C:\DALNEMEX\KSEF2027");
            var path = new KSeFCorrectionService(AppState.Instance.Logger).GetNumeracjaPath();
            // Removing the numbering file makes the first number of each test KOR/1/<year>.
            if (File.Exists(path)) File.Delete(path);
            _tempFile = Path.GetTempFileName();
        }

        [Fact]
        public void ZeroingCorrectionIsBuiltAndNumberedLikeTheFormDoesIt()
        {
            // Plik jak pobrany z KSeF: UTF-8 z BOM
            File.WriteAllText(_tempFile, OriginalXml, new UTF8Encoding(true));
            var service = new KSeFCorrectionService(AppState.Instance.Logger);
            string year = DateTime.Now.ToString("yyyy");

            service.GetNumeracjaPath();
            service.LoadNumberingSettings();
            string number = service.GetNextCorrectionNumber();
            string xml = service.GenerateZeroingCorrectionXml(_tempFile, number, KsefNumber);
            // The counter is advanced only after the XML is built, as the form does it.
            service.IncrementCounter();

            // Format is KOR/<counter>/<current year>.
            Assert.Equal("KOR/1/" + year, number);
            // The input file had a BOM, but the result must still start with the plain UTF-8
            // declaration.
            Assert.StartsWith("<?xml version=\"1.0\" encoding=\"UTF-8\"?>", xml);

            var original = XDocument.Parse(OriginalXml).Root;
            var root = XDocument.Parse(xml).Root;
            var fa = root.Element(Ns + "Fa");
            Assert.Equal(Ns + "Faktura", root.Name);
            Assert.Equal("KOR", (string)fa.Element(Ns + "RodzajFaktury"));
            Assert.Equal(number, (string)fa.Element(Ns + "P_2"));
            // P_1 becomes today's date, not the original issue date.
            Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd"), (string)fa.Element(Ns + "P_1"));
            Assert.Equal("1", (string)fa.Element(Ns + "TypKorekty"));
            Assert.False(string.IsNullOrEmpty((string)fa.Element(Ns + "PrzyczynaKorekty")));

            var dane = fa.Element(Ns + "DaneFaKorygowanej");
            Assert.Equal("2026-02-15", (string)dane.Element(Ns + "DataWystFaKorygowanej"));
            Assert.Equal("FV/7/2026", (string)dane.Element(Ns + "NrFaKorygowanej"));
            Assert.Equal("1", (string)dane.Element(Ns + "NrKSeF"));
            Assert.Equal(KsefNumber, (string)dane.Element(Ns + "NrKSeFFaKorygowanej"));

            // Amounts are negated (100.00 to -100.00, 23.00 to -23.00, 123.00 to -123.00), while
            // 0.00 stays 0.00 rather than turning into -0.00.
            Assert.Equal("-100.00", (string)fa.Element(Ns + "P_13_1"));
            Assert.Equal("-23.00", (string)fa.Element(Ns + "P_14_1"));
            Assert.Equal("0.00", (string)fa.Element(Ns + "P_13_7"));
            Assert.Equal("-123.00", (string)fa.Element(Ns + "P_15"));
            var line = fa.Element(Ns + "FaWiersz");
            // Only the quantity is negated (2 to -2); the unit price of 50.00 is kept, so the net
            // value is -2 × 50.00 = -100.00.
            Assert.Equal("-2", (string)line.Element(Ns + "P_8B"));
            Assert.Equal("50.00", (string)line.Element(Ns + "P_9A"));
            Assert.Equal("-100.00", (string)line.Element(Ns + "P_11"));
            // The payment block of the original must be removed.
            Assert.Null(fa.Element(Ns + "Platnosc"));

            // Kolejność w Fa: Adnotacje, RodzajFaktury, PrzyczynaKorekty, TypKorekty, DaneFaKorygowanej, FaWiersz
            var names = fa.Elements().Select(e => e.Name.LocalName).ToList();
            // Adnotacje must come right before RodzajFaktury, and after it exactly these four
            // elements in this order.
            int rodzaj = names.IndexOf("RodzajFaktury");
            Assert.Equal(rodzaj - 1, names.IndexOf("Adnotacje"));
            Assert.Equal(new[] { "PrzyczynaKorekty", "TypKorekty", "DaneFaKorygowanej", "FaWiersz" }, names.Skip(rodzaj + 1).ToArray());

            Assert.True(XNode.DeepEquals(original.Element(Ns + "Podmiot1"), root.Element(Ns + "Podmiot1")));
            Assert.True(XNode.DeepEquals(original.Element(Ns + "Podmiot2"), root.Element(Ns + "Podmiot2")));
            Assert.True(XNode.DeepEquals(original.Element(Ns + "Fa").Element(Ns + "Adnotacje"), fa.Element(Ns + "Adnotacje")));

            // Licznik przetrwał "restart": nowa instancja daje kolejny numer
            var restarted = new KSeFCorrectionService(AppState.Instance.Logger);
            // A fresh instance that only calls LoadNumberingSettings must read the stored counter,
            // which now stands at 2.
            restarted.LoadNumberingSettings();
            Assert.Equal("KOR/2/" + year, restarted.GetNextCorrectionNumber());
            File.Delete(_tempFile);
        }

        [Fact]
        public void FileThatIsNotAnInvoiceGivesNoCorrection()
        {
            // Well-formed XML without a Faktura root.
            File.WriteAllText(_tempFile, "<?xml version=\"1.0\"?><Status><Kod>200</Kod></Status>", new UTF8Encoding(false));
            var service = new KSeFCorrectionService(AppState.Instance.Logger);
            service.LoadNumberingSettings();

            string xml = service.GenerateZeroingCorrectionXml(_tempFile, service.GetNextCorrectionNumber(), KsefNumber);

            Assert.True(string.IsNullOrEmpty(xml));
            File.Delete(_tempFile);
        }
    }
}
