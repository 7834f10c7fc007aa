/*
 * Builds a one-line FA(3) invoice XML string by concatenation, with seller, buyer and number
 * filled in and fixed amounts of 100.00 net, 23.00 VAT and 123.00 gross.
 */
using System;

namespace KSeFClient.Tests
{
    /// <summary>Small FA(3) invoices for the tests: one line, 23% VAT.</summary>
    internal static class SampleInvoices
    {
        /// <summary>
        /// buyerNip null = private buyer (BrakID); buyerCountry other than PL = foreign buyer
        /// (KodUE and VAT number instead of NIP).
        /// </summary>
        public static string Fa3(string sellerNip, string buyerNip, string number, DateTime? issueDate = null, string buyerCountry = "PL")
        {
            // With no date given, today is used for both DataWytworzeniaFa and P_1.
            string date = (issueDate ?? DateTime.Today).ToString("yyyy-MM-dd");
            // A country other than PL takes precedence even when a NIP is passed; for example,
            // country "DE" gives KodUE DE with the fixed VAT number, and buyerNip is ignored.
            string buyerId = buyerCountry != "PL"
                ? "<KodUE>" + buyerCountry + "</KodUE><NrVatUE>123456789</NrVatUE>"
                : buyerNip == null ? "<BrakID>1</BrakID>" : "<NIP>" + buyerNip + "</NIP>";
            // Values are inserted without XML escaping, so NIPs and numbers must not contain
            // characters such as '<' or '&'.
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n" +
"<Faktura xmlns=\"http://crd.gov.pl/wzor/2025/06/25/13775/\">" +
"<Naglowek><KodFormularza kodSystemowy=\"FA (3)\" wersjaSchemy=\"1-0E\">FA</KodFormularza><WariantFormularza>3</WariantFormularza>" +
"<DataWytworzeniaFa>" + date + "T10:00:00Z</DataWytworzeniaFa></Naglowek>" +
"<Podmiot1><DaneIdentyfikacyjne><NIP>" + sellerNip + "</NIP><Nazwa>Sprzedawca " + sellerNip + "</Nazwa></DaneIdentyfikacyjne>" +
"<Adres><KodKraju>PL</KodKraju><AdresL1>ul. Prosta 1, Warszawa</AdresL1></Adres></Podmiot1>" +
"<Podmiot2><DaneIdentyfikacyjne>" + buyerId + "<Nazwa>Nabywca</Nazwa></DaneIdentyfikacyjne>" +
"<Adres><KodKraju>" + buyerCountry + "</KodKraju><AdresL1>ul. Krzywa 2</AdresL1></Adres><JST>2</JST><GV>2</GV></Podmiot2>" +
"<Fa><KodWaluty>PLN</KodWaluty><P_1>" + date + "</P_1><P_2>" + number + "</P_2><P_13_1>100.00</P_13_1><P_14_1>23.00</P_14_1><P_15>123.00</P_15>" +
"<Adnotacje><P_16>2</P_16><P_17>2</P_17><P_18>2</P_18><P_18A>2</P_18A><Zwolnienie><P_19N>1</P_19N></Zwolnienie>" +
"<NoweSrodkiTransportu><P_22N>1</P_22N></NoweSrodkiTransportu><P_23>2</P_23><PMarzy><P_PMarzyN>1</P_PMarzyN></PMarzy></Adnotacje>" +
"<RodzajFaktury>VAT</RodzajFaktury><FaWiersz><NrWierszaFa>1</NrWierszaFa><P_7>Usługa</P_7><P_8A>szt.</P_8A><P_8B>1</P_8B>" +
"<P_9A>100.00</P_9A><P_11>100.00</P_11><P_12>23</P_12></FaWiersz></Fa></Faktura>";
        }
    }
}
