using KSeFClient.Infrastructure;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace KSeFClient.Services
{
    /// <summary>
    /// Dostęp do certyfikatów: magazyn Windows (CurrentUser\My), pliki PFX
    /// oraz pary plików PEM (.crt + .key).
    /// </summary>
    public class KSeFCertificateStore
    {
        private readonly Logger _logger;

        public KSeFCertificateStore(Logger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Lista certyfikatów z kluczem prywatnym w magazynie Windows.
        /// onlyValid = false pozwala pokazać także certyfikaty poza okresem ważności.
        /// </summary>
        public X509Certificate2Collection ListPersonalCertificates(bool onlyValid = true)
        {
            X509Certificate2Collection result = new X509Certificate2Collection();
            try
            {
                // Only CurrentUser\My is read; LocalMachine certificates are never listed.
                X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadOnly);
                try
                {
                    foreach (X509Certificate2 cert in store.Certificates)
                    {
                        // Certificates without a private key cannot sign, so they are never
                        // returned.
                        if (!cert.HasPrivateKey) continue;
                        // Validity is compared with local DateTime.Now and both bounds are
                        // inclusive.
                        if (onlyValid && (cert.NotAfter < DateTime.Now || cert.NotBefore > DateTime.Now))
                            continue;
                        result.Add(cert);
                    }
                }
                finally
                {
                    store.Close();
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged; the caller gets an empty or partial collection,
                // indistinguishable from a store holding fewer certificates.
                _logger.Error("ListPersonalCertificates: " + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Otwiera okno systemowe z listą ważnych certyfikatów z kluczem prywatnym
        /// (CurrentUser\My).
        /// Zwraca null jeśli użytkownik nie wybrał nic albo brak certyfikatów.
        /// </summary>
        public X509Certificate2 PickFromStoreUI(IWin32Window owner)
        {
            try
            {
                // Only currently valid certificates are offered in the dialog.
                X509Certificate2Collection all = ListPersonalCertificates(true);
                if (all.Count == 0)
                {
                    _logger.Log("Brak certyfikatow z kluczem prywatnym w magazynie Windows.");
                    return null;
                }

                // A null owner passes IntPtr.Zero, so the dialog has no owner window.
                X509Certificate2Collection selected = X509Certificate2UI.SelectFromCollection(
                    all,
                    "Wybór certyfikatu",
                    "Wskaż certyfikat, którym chcesz logować się do KSeF",
                    X509SelectionFlag.SingleSelection,
                    owner != null ? owner.Handle : IntPtr.Zero);

                // Cancelling yields an empty collection, which maps to null just like an empty
                // store.
                return selected.Count > 0 ? selected[0] : null;
            }
            catch (Exception ex)
            {
                _logger.Error("PickFromStoreUI: " + ex.Message);
                return null;
            }
        }

        /// <summary>Wczytuje certyfikat z pliku .pfx / .p12 (chronionego hasłem).</summary>
        public X509Certificate2 LoadPfx(string path, string password)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                {
                    _logger.Error("LoadPfx: plik nie istnieje: " + path);
                    return null;
                }

                // UserKeySet with PersistKeySet keeps the imported key in the current user's key
                // store beyond the lifetime of this object.
                X509Certificate2 cert = new X509Certificate2(path, password,
                    X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.PersistKeySet);

                if (!cert.HasPrivateKey)
                {
                    _logger.Error("LoadPfx: plik nie zawiera klucza prywatnego");
                    return null;
                }
                return cert;
            }
            catch (CryptographicException cex)
            {
                // Usually a wrong password or a damaged file; every failure returns null, so
                // callers can tell causes apart only from the log.
                _logger.Error("LoadPfx: nie udalo sie wczytac pliku (sprawdz haslo): " + cex.Message);
                return null;
            }
            catch (Exception ex)
            {
                _logger.Error("LoadPfx: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Wyszukuje certyfikat w magazynie Windows po odcisku palca (Thumbprint, SHA-1).
        /// </summary>
        public X509Certificate2 FindByThumbprint(string thumbprint)
        {
            if (string.IsNullOrEmpty(thumbprint)) return null;
            try
            {
                // Only spaces are removed, so "ab cd ef" style input matches but a thumbprint with
                // colons never does; case is ignored below because Thumbprint is upper-case hex.
                string normalized = thumbprint.Replace(" ", "").Trim();
                X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadOnly);
                try
                {
                    foreach (X509Certificate2 cert in store.Certificates)
                    {
                        // The first match is returned; the finally block still closes the store on
                        // this early return.
                        if (string.Equals(cert.Thumbprint, normalized, StringComparison.OrdinalIgnoreCase))
                            return cert;
                    }
                }
                finally
                {
                    store.Close();
                }
                // Not found is logged and null is returned, the same value as on error.
                _logger.Log("Nie znaleziono certyfikatu o odcisku " + normalized + " w magazynie Windows.");
            }
            catch (Exception ex)
            {
                _logger.Error("FindByThumbprint: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Czy certyfikat prawdopodobnie wymaga interakcji z użytkownikiem (np. PIN)
        /// przy operacjach na kluczu prywatnym.
        /// Rozpoznanie używa klasy konkretnej klucza (RSACng / RSACryptoServiceProvider)
        /// i nazwy providera.
        /// Zwraca true = traktuj jako wymagający interakcji (bezpieczniejsze zachowanie
        /// w przypadkach niejednoznacznych).
        /// </summary>
        public bool RequiresUserInteraction(X509Certificate2 cert)
        {
            // Every uncertain case returns true: null certificate, no RSA private key (so EC keys
            // always count as interactive), unknown key class, or an exception.
            if (cert == null) return true;
            try
            {
                RSA rsa = cert.GetRSAPrivateKey();
                if (rsa == null) return true;

                RSACng cng = rsa as RSACng;
                if (cng != null)
                {
                    // Matching is a case-insensitive substring test on the provider name.
                    string provider = cng.Key.Provider != null ? cng.Key.Provider.Provider : "";
                    // "Microsoft Software Key Storage Provider" = klucz programowy (PFX/DPAPI) -> bez interakcji.
                    // "Microsoft Platform Crypto Provider" = TPM -> bez interakcji.
                    // Wszystko inne (karta inteligentna, token USB, HSM) -> PIN.
                    return !(provider.IndexOf("Microsoft Software Key Storage Provider", StringComparison.OrdinalIgnoreCase) >= 0
                        || provider.IndexOf("Microsoft Platform Crypto Provider", StringComparison.OrdinalIgnoreCase) >= 0);
                }

                // For CryptoAPI keys the container flags decide first, then the provider name.
                RSACryptoServiceProvider csp = rsa as RSACryptoServiceProvider;
                if (csp != null)
                {
                    // Klucz chroniony, sprzętowy lub na nośniku wymiennym -> interakcja.
                    System.Security.Cryptography.CspKeyContainerInfo info = csp.CspKeyContainerInfo;
                    if (info.Protected || info.HardwareDevice || info.Removable)
                        return true;
                    // Provider spoza Microsoftu traktujemy jako wymagający interakcji.
                    return (info.ProviderName ?? "").IndexOf("Microsoft", StringComparison.OrdinalIgnoreCase) < 0;
                }

                // Nieznany typ RSA - traktuj jako wymagający interakcji.
                return true;
            }
            catch (Exception ex)
            {
                _logger.Error("RequiresUserInteraction: " + ex.Message);
                return true;
            }
        }

        /// <summary>
        /// Czytelny opis certyfikatu do UI (Subject CN, ważność, thumbprint).
        /// </summary>
        public static string Describe(X509Certificate2 cert)
        {
            if (cert == null) return "Nie wybrano certyfikatu";

            string subject = KSeFXadesSigner.GetShortSubject(cert);
            // Only the first 8 hex characters are shown; a shorter or null thumbprint is shown
            // whole.
            string thumb = cert.Thumbprint != null && cert.Thumbprint.Length >= 8
                ? cert.Thumbprint.Substring(0, 8)
                : cert.Thumbprint;
            return subject + Environment.NewLine
                + "ważny do " + cert.NotAfter.ToString("yyyy-MM-dd") + " · odcisk " + thumb;
        }
        /// <summary>
        /// Wczytuje certyfikat + klucz prywatny z osobnych plikow PEM (BEGIN CERTIFICATE,
        /// BEGIN PRIVATE KEY). Klucz: PKCS#8 ("BEGIN PRIVATE KEY") albo PKCS#1 RSA
        /// ("BEGIN RSA PRIVATE KEY", opakowywany w PKCS#8, bo CNG importuje PKCS#8).
        /// Klucz zaszyfrowany haslem ("BEGIN ENCRYPTED PRIVATE KEY") nie jest obslugiwany.
        /// Wynik jest instalowany w magazynie CurrentUser\My.
        /// </summary>
        public X509Certificate2 LoadCrtKeyPair(string crtPath, string keyPath)
        {
            X509Certificate2 tempWithKey = null;
            byte[] pfxBytes = null;
            byte[] pkcs8KeyDer = null;
            try
            {
                // Both files must exist before either is read; File.Exists also returns false for
                // a null path.
                if (!File.Exists(crtPath) || !File.Exists(keyPath))
                {
                    _logger.Error("LoadCrtKeyPair: brak pliku .crt lub .key");
                    return null;
                }

                // Only the first CERTIFICATE block is read, so in a chain file the first
                // certificate listed is the one paired with the key.
                byte[] certDer = ReadPemBlock(File.ReadAllText(crtPath), "CERTIFICATE");
                if (certDer == null)
                {
                    _logger.Error("LoadCrtKeyPair: plik .crt nie zawiera bloku CERTIFICATE (PEM)");
                    return null;
                }
                X509Certificate2 publicOnly = new X509Certificate2(certDer);

                string keyText = File.ReadAllText(keyPath);
                // Checked first only to give a specific message; the exact "-----BEGIN PRIVATE
                // KEY-----" marker would not be found inside an encrypted key's header anyway.
                if (keyText.IndexOf("ENCRYPTED PRIVATE KEY", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    _logger.Error("LoadCrtKeyPair: klucz jest zaszyfrowany haslem - wyeksportuj z Aplikacji Podatnika klucz BEZ hasla (PKCS#8) i sprobuj ponownie");
                    return null;
                }

                // PKCS#8 PrivateKeyInfo ("BEGIN PRIVATE KEY") - klucz musi byc niezaszyfrowany.
                pkcs8KeyDer = ReadPemBlock(keyText, "PRIVATE KEY");
                // Labels are matched exactly, so the PKCS#8 and PKCS#1 markers never match each
                // other and the order of these two attempts does not change the result.
                if (pkcs8KeyDer == null)
                {
                    // PKCS#1 RSA ("BEGIN RSA PRIVATE KEY") - opakowanie w PKCS#8 do importu przez CNG.
                    byte[] pkcs1 = ReadPemBlock(keyText, "RSA PRIVATE KEY");
                    // A PKCS#1 block with encryption header lines is not valid Base64, so
                    // ReadPemBlock returns null and the unsupported-format error follows.
                    if (pkcs1 != null)
                        pkcs8KeyDer = WrapRsaPkcs1InPkcs8(pkcs1);
                }
                if (pkcs8KeyDer == null)
                {
                    _logger.Error("LoadCrtKeyPair: nieobslugiwany format klucza - oczekiwany PKCS#8 (BEGIN PRIVATE KEY) lub PKCS#1 RSA (BEGIN RSA PRIVATE KEY)");
                    return null;
                }

                // The random password exists only in memory and protects the intermediate PFX
                // during the export and re-import.
                string tempPass = Guid.NewGuid().ToString("N");
                // An imported CNG key is not persisted, so a certificate added to the store with
                // it would have no usable private key later; the PFX round trip below makes it
                // persistent.
                using (CngKey cng = CngKey.Import(pkcs8KeyDer, CngKeyBlobFormat.Pkcs8PrivateBlob))
                {
                    if (cng.AlgorithmGroup == CngAlgorithmGroup.Rsa)
                    {
                        using (RSACng rsa = new RSACng(cng))
                            tempWithKey = publicOnly.CopyWithPrivateKey(rsa);
                    }
                    else if (cng.AlgorithmGroup == CngAlgorithmGroup.ECDsa
                        || cng.AlgorithmGroup == CngAlgorithmGroup.ECDiffieHellman)
                    {
                        using (ECDsaCng ecdsa = new ECDsaCng(cng))
                            tempWithKey = publicOnly.CopyWithPrivateKey(ecdsa);
                    }
                    else
                    {
                        _logger.Error("LoadCrtKeyPair: nieobslugiwany algorytm klucza: " + cng.AlgorithmGroup);
                        return null;
                    }

                    // Eksport do PFX w pamięci, dopóki klucz CNG jest otwarty.
                    pfxBytes = tempWithKey.Export(X509ContentType.Pfx, tempPass);
                }

                // Ponowny import z PFX z kluczem trwałym w profilu użytkownika.
                X509Certificate2 reloaded = new X509Certificate2(pfxBytes, tempPass,
                    X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.PersistKeySet);

                // Instalacja w magazynie CurrentUser\My.
                X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                // The store is opened read-write only for this Add and closed in finally.
                store.Open(OpenFlags.ReadWrite);
                try { store.Add(reloaded); }
                finally { store.Close(); }

                _logger.Log("Certyfikat OFFLINE zaimportowany z .crt/.key (odcisk "
                    + reloaded.Thumbprint + ", serial " + reloaded.SerialNumber + ")");
                // The caller owns the returned certificate; only the intermediate copies are
                // cleared below.
                return reloaded;
            }
            catch (Exception ex)
            {
                _logger.Error("LoadCrtKeyPair: " + ex.Message);
                _logger.LogErrorToFile("LoadCrtKeyPair", 0, ex.Message);
                return null;
            }
            finally
            {
                // Czyszczenie kopii klucza prywatnego z pamieci procesu.
                if (pkcs8KeyDer != null) Array.Clear(pkcs8KeyDer, 0, pkcs8KeyDer.Length);
                // The PFX bytes hold the key protected only by tempPass, so they are wiped as
                // well.
                if (pfxBytes != null) Array.Clear(pfxBytes, 0, pfxBytes.Length);
                // Reset releases the certificate built on the imported key; reloaded is
                // unaffected.
                if (tempWithKey != null) tempWithKey.Reset();
            }
        }

        /// <summary>
        /// Wyluskuje zawartosc DER pierwszego bloku PEM o podanym labelu:
        /// "-----BEGIN &lt;label&gt;-----" ... "-----END &lt;label&gt;-----".
        /// </summary>
        private static byte[] ReadPemBlock(string pem, string label)
        {
            string begin = "-----BEGIN " + label + "-----";
            string end = "-----END " + label + "-----";

            // Ordinal, case-sensitive search; only the first block with this exact label is taken.
            int start = pem.IndexOf(begin, StringComparison.Ordinal);
            if (start < 0) return null;
            start += begin.Length;
            int stop = pem.IndexOf(end, start, StringComparison.Ordinal);
            if (stop < 0) return null;

            // Only CR and LF are removed here; Convert.FromBase64String skips spaces and tabs
            // itself, while header lines make it throw, which returns null.
            string b64 = pem.Substring(start, stop - start)
                .Replace("\r", "").Replace("\n", "").Trim();
            // Any decode failure yields null, the same as a missing block.
            try { return Convert.FromBase64String(b64); }
            catch { return null; }
        }

        /// <summary>
        /// Opakowuje surowy klucz RSA PKCS#1 (BEGIN RSA PRIVATE KEY) w PKCS#8 PrivateKeyInfo:
        ///   SEQUENCE { INTEGER 0, SEQUENCE { OID rsaEncryption, NULL }, OCTET STRING {PKCS#1} }
        /// </summary>
        private static byte[] WrapRsaPkcs1InPkcs8(byte[] pkcs1)
        {
            byte[] algId = new byte[] { 0x30, 0x0d, 0x06, 0x09, 0x2a, 0x86, 0x48, 0x86,
                                        0xf7, 0x0d, 0x01, 0x01, 0x01, 0x05, 0x00 };
            byte[] version = new byte[] { 0x02, 0x01, 0x00 };

            // The three parts must be concatenated in the order of the layout in the summary.
            // Example: a 1,190-byte PKCS#1 key gives a 1,194-byte octet string, 3 + 15 + 1,194 =
            // 1,212 bytes of content and a 1,216-byte result.
            byte[] octetString = Asn1Tlv(0x04, pkcs1);
            byte[] content = new byte[version.Length + algId.Length + octetString.Length];
            Buffer.BlockCopy(version, 0, content, 0, version.Length);
            Buffer.BlockCopy(algId, 0, content, version.Length, algId.Length);
            Buffer.BlockCopy(octetString, 0, content, version.Length + algId.Length, octetString.Length);

            return Asn1Tlv(0x30, content);
        }

        private static byte[] Asn1Tlv(byte tag, byte[] value)
        {
            byte[] lenBytes;
            // DER length: short form below 128, else 0x81 with one length byte or 0x82 with two
            // big-endian bytes. Example: 200 gives 0x81 0xC8; 1,212 gives 0x82 0x04 0xBC. Lengths
            // up to 65,535 fit these forms.
            if (value.Length < 0x80)
                lenBytes = new byte[] { (byte)value.Length };
            else if (value.Length <= 0xFF)
                lenBytes = new byte[] { 0x81, (byte)value.Length };
            else
                lenBytes = new byte[] { 0x82, (byte)(value.Length >> 8), (byte)(value.Length & 0xFF) };

            byte[] result = new byte[1 + lenBytes.Length + value.Length];
            result[0] = tag;
            Buffer.BlockCopy(lenBytes, 0, result, 1, lenBytes.Length);
            Buffer.BlockCopy(value, 0, result, 1 + lenBytes.Length, value.Length);
            return result;
        }
    }
}
