using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using KSeFClient.Infrastructure;

namespace KSeFClient.Services
{
    /// <summary>
    /// Numeracja i generowanie faktur korygujących zerujących (FA(3), RodzajFaktury KOR) dla faktur
    /// sprzedaży pobranych z KSeF.
    /// </summary>
    public class KSeFCorrectionService
    {
        // Plik numeracji korekt (INI), sekcja [Numeracja]:
        //   Format=KOR/{NR}/{ROK}   - wzorzec numeru; {NR} = licznik, {ROK} = bieżący rok (yyyy)
        //   Licznik=1               - numer, który dostanie NASTĘPNA korekta
        // Licznik nie jest zerowany przy zmianie roku, więc numery pozostają unikalne także przy
        // wzorcu bez {ROK}.
        private const string NumeracjaPath = @"C:\DALNEMEX\KSEF2027\numeracja_korekt.ini";
        private const string Section = "Numeracja";
        private const string DefaultFormat = "KOR/{NR}/{ROK}";

        private const string Fa3Namespace = "http://crd.gov.pl/wzor/2025/06/25/13775/";
        private const string ReasonText = "Korekta zerująca";

        private readonly Logger _logger;
        private string _format = DefaultFormat;
        private int _counter = 1;
        private bool _loaded;

        public KSeFCorrectionService(Logger logger)
        {
            _logger = logger;
        }

        public string GetNumeracjaPath()
        {
            return NumeracjaPath;
        }

        /// <summary>
        /// Wczytuje wzorzec i licznik z pliku numeracji. Brakujący plik lub klucz dostaje wartości
        /// domyślne, które są od razu zapisywane.
        /// </summary>
        public void LoadNumberingSettings()
        {
            string path = GetNumeracjaPath();
            try
            {
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            }
            catch (Exception ex)
            {
                _logger.Error("Nie można utworzyć folderu numeracji korekt: " + ex.Message);
            }

            string format = IniFileHelper.ReadValue(Section, "Format", "", path);
            if (string.IsNullOrEmpty(format))
            {
                format = DefaultFormat;
                IniFileHelper.WriteValue(Section, "Format", format, path);
            }

            string counterText = IniFileHelper.ReadValue(Section, "Licznik", "", path);
            int counter;
            if (!int.TryParse(counterText, NumberStyles.Integer, CultureInfo.InvariantCulture, out counter) || counter < 1)
            {
                if (counterText.Length > 0)
                    _logger.Error("Nieprawidłowy licznik korekt w " + path + ": '" + counterText + "', ustawiono 1");
                counter = 1;
                IniFileHelper.WriteValue(Section, "Licznik", counter.ToString(CultureInfo.InvariantCulture), path);
            }

            _format = format;
            _counter = counter;
            _loaded = true;
            _logger.Log("Numeracja korekt: " + _format + ", następny numer " + _counter);
        }

        /// <summary>
        /// Numer następnej korekty według wzorca; licznika nie zmienia.
        /// </summary>
        public string GetNextCorrectionNumber()
        {
            if (!_loaded) LoadNumberingSettings();
            return _format
                .Replace("{NR}", _counter.ToString(CultureInfo.InvariantCulture))
                .Replace("{ROK}", DateTime.Now.ToString("yyyy", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Przesuwa licznik o jeden i zapisuje go w pliku numeracji (wywoływane po zapisaniu korekty).
        /// </summary>
        public void IncrementCounter()
        {
            if (!_loaded) LoadNumberingSettings();
            _counter++;
            IniFileHelper.WriteValue(Section, "Licznik", _counter.ToString(CultureInfo.InvariantCulture), GetNumeracjaPath());
        }

        /// <summary>
        /// Buduje korektę zerującą z pliku XML oryginalnej faktury. Dokument oryginału jest
        /// modyfikowany w miejscu, więc korzeń, przestrzeń nazw (z prefiksem), Naglowek, podmioty
        /// i Adnotacje zostają bez zmian, a kolejność elementów Fa zgodna ze schematem FA(3).
        /// Wiersze: każdy FaWiersz oryginału pozostaje jako jeden wiersz z wartościami ze znakiem
        /// minus (korekta "różnicowa", bez StanPrzed): P_8B, P_10, P_11, P_11A, P_11Vat i
        /// KwotaAkcyzy są negowane, P_7, P_8A, P_9A, P_9B, P_12 bez zmian.
        /// Zwraca null przy błędzie (przyczyna w logu).
        /// </summary>
        public string GenerateZeroingCorrectionXml(string originalInvoiceXmlPath, string correctionNumber, string ksefNumber)
        {
            try
            {
                if (string.IsNullOrEmpty(correctionNumber) || string.IsNullOrEmpty(ksefNumber))
                {
                    _logger.Error("Korekta zerująca: brak numeru korekty lub numeru KSeF");
                    return null;
                }
                if (string.IsNullOrEmpty(originalInvoiceXmlPath) || !File.Exists(originalInvoiceXmlPath))
                {
                    _logger.Error("Korekta zerująca: brak pliku faktury " + originalInvoiceXmlPath);
                    return null;
                }

                // XDocument.Load rozpoznaje BOM i deklarację kodowania
                XDocument doc = XDocument.Load(originalInvoiceXmlPath);
                XElement root = doc.Root;
                if (root == null || root.Name.LocalName != "Faktura" || root.Name.NamespaceName != Fa3Namespace)
                {
                    _logger.Error("Korekta zerująca " + ksefNumber + ": plik nie jest fakturą FA(3)");
                    return null;
                }
                XNamespace ns = root.Name.Namespace;

                XElement naglowek = root.Element(ns + "Naglowek");
                XElement fa = root.Element(ns + "Fa");
                if (naglowek == null || fa == null || root.Element(ns + "Podmiot1") == null || root.Element(ns + "Podmiot2") == null)
                {
                    _logger.Error("Korekta zerująca " + ksefNumber + ": brak Naglowek, Podmiot1, Podmiot2 lub Fa");
                    return null;
                }

                XElement p1 = fa.Element(ns + "P_1");
                XElement p2 = fa.Element(ns + "P_2");
                XElement rodzaj = fa.Element(ns + "RodzajFaktury");
                XElement adnotacje = fa.Element(ns + "Adnotacje");
                if (p1 == null || p2 == null || rodzaj == null || adnotacje == null)
                {
                    _logger.Error("Korekta zerująca " + ksefNumber + ": brak P_1, P_2, RodzajFaktury lub Adnotacje");
                    return null;
                }

                // Korekta KOR tylko do zwykłej faktury (VAT) lub uproszczonej (UPR); zaliczkowa
                // i rozliczeniowa wymagałyby KOR_ZAL / KOR_ROZ, korekta korekty jest niedozwolona.
                string originalType = rodzaj.Value.Trim().ToUpperInvariant();
                if (originalType != "VAT" && originalType != "UPR")
                {
                    _logger.Error("Korekta zerująca " + ksefNumber + ": nieobsługiwany rodzaj faktury " + originalType);
                    return null;
                }

                string originalDate = p1.Value.Trim();
                string originalNumber = p2.Value.Trim();

                // Naglowek: tylko nowa data wytworzenia
                XElement dataWytworzenia = naglowek.Element(ns + "DataWytworzeniaFa");
                string now = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
                if (dataWytworzenia != null) dataWytworzenia.Value = now;
                else naglowek.Add(new XElement(ns + "DataWytworzeniaFa", now));

                // Fa: data i numer korekty
                p1.Value = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                p2.Value = correctionNumber;

                // Elementy, które nie należą do korekty zerującej
                fa.Elements(ns + "WZ").Remove();
                fa.Elements(ns + "Rozliczenie").Remove();
                fa.Elements(ns + "Platnosc").Remove();

                // Kwoty podsumowania: P_13_x, P_14_x (w tym P_14_xW), P_15 ze znakiem przeciwnym
                foreach (XElement amount in fa.Elements().Where(e =>
                    e.Name.LocalName.StartsWith("P_13_", StringComparison.Ordinal) ||
                    e.Name.LocalName.StartsWith("P_14_", StringComparison.Ordinal) ||
                    e.Name.LocalName == "P_15"))
                {
                    amount.Value = Negate(amount.Value);
                }

                // Wiersze: wartości ze znakiem przeciwnym
                foreach (XElement wiersz in fa.Elements(ns + "FaWiersz"))
                {
                    foreach (string name in new[] { "P_8B", "P_10", "P_11", "P_11A", "P_11Vat", "KwotaAkcyzy" })
                    {
                        XElement element = wiersz.Element(ns + name);
                        if (element != null) element.Value = Negate(element.Value);
                    }
                }

                // Dane korekty bezpośrednio po RodzajFaktury (kolejność schematu FA(3))
                rodzaj.Value = "KOR";
                rodzaj.AddAfterSelf(
                    new XElement(ns + "PrzyczynaKorekty", ReasonText),
                    new XElement(ns + "TypKorekty", "1"),
                    new XElement(ns + "DaneFaKorygowanej",
                        new XElement(ns + "DataWystFaKorygowanej", originalDate),
                        new XElement(ns + "NrFaKorygowanej", originalNumber),
                        new XElement(ns + "NrKSeF", "1"),
                        new XElement(ns + "NrKSeFFaKorygowanej", ksefNumber)));

                _logger.Log("Utworzono korektę zerującą " + correctionNumber + " do " + originalNumber + " (" + ksefNumber + ")");
                return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + Environment.NewLine + root.ToString();
            }
            catch (Exception ex)
            {
                _logger.Error("Korekta zerująca " + ksefNumber + ": " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Zmienia znak kwoty tekstowo, zachowując liczbę miejsc po przecinku oryginału; zero
        /// zostaje bez znaku ("0.00" -> "0.00"). Wartość nieliczbowa rzuca FormatException.
        /// </summary>
        private static string Negate(string text)
        {
            string value = (text ?? "").Trim();
            decimal number;
            if (!decimal.TryParse(value, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out number))
                throw new FormatException("nieprawidłowa kwota '" + value + "'");
            string unsigned = value.StartsWith("-", StringComparison.Ordinal) || value.StartsWith("+", StringComparison.Ordinal)
                ? value.Substring(1)
                : value;
            if (number == 0m) return unsigned;
            return value.StartsWith("-", StringComparison.Ordinal) ? unsigned : "-" + unsigned;
        }
    }
}
