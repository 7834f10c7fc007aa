using System;
using System.Reflection;

namespace KSeFClient.Constants
{
    /// <summary>
    /// Command and status file names below are bare names, combined with SignalFolder at use.
    /// </summary>
    public static class AppConstants
    {
        public const string BaseFolder = @"C:\DALNEMEX\KSEF2027";
        /// <summary>
        /// Key under HKCU-style settings path that the spreadsheet side's GetSetting/SaveSetting
        /// also uses; renaming it separates the two programs' settings.
        /// </summary>
        public const string RegistryRoot = @"Software\VB and VBA Program Settings\DALNEMEX_KSEF2027";
        /// <summary>
        /// The "Global\" prefix makes the mutex visible across all sessions on the machine, so only
        /// one client runs per machine, not per user.
        /// </summary>
        public const string MutexName = "Global\\KSeF_Client_2027_SingleInstance";

        public const string UpdateVersionUrl = "https://updates.example/pliki/ksef2027/version.json";

        public const string ForApplicationName = @"Faktura VAT 2027";

        /// <summary>
        /// All derived paths are built at compile time from BaseFolder; changing BaseFolder moves
        /// config, logs, QR codes and signal files together.
        /// </summary>
        public const string ConfigFile = BaseFolder + @"\ksef_config.ini";
        public const string QRCodeFolder = BaseFolder + @"\qrcodes";
        public const string DefaultInFolder = BaseFolder + @"\in";
        public const string DefaultOutFolder = BaseFolder + @"\out";
        public const string DefaultUpoFolder = BaseFolder + @"\upo";

        public const string StartupLogFile = BaseFolder + @"\ksef_startup.log";
        public const string ErrorLogFile = BaseFolder + @"\error.log";

        public const string ConfigSection = "KSeF";

        /// <summary>
        /// Each environment URL ends at the API version segment without a trailing slash; endpoint
        /// paths are appended after it.
        /// </summary>
        public const string EnvTest = "https://api-test.ksef.mf.gov.pl/v2";
        public const string EnvDemo = "https://api-demo.ksef.mf.gov.pl/v2";
        public const string EnvProd = "https://api.ksef.mf.gov.pl/v2";

        // ═══════════════════════════════════════════════════════════════
        //  Pliki sygnałowe — komunikacja Excel ↔ Client
        // ═══════════════════════════════════════════════════════════════

        public const string SignalFolder = BaseFolder + @"\signal";

        /// <summary>Excel → Client: pełny cykl synchronizacji (ksef.cmd)</summary>
        public const string SignalFileSync = "ksef.cmd";

        /// <summary>Excel → Client: show.cmd</summary>
        public const string SignalFileShow = "show.cmd";

        /// <summary>Excel → Client: close.cmd</summary>
        public const string SignalFileClose = "close.cmd";

        /// <summary>Marker: operacja w toku (busy.lock)</summary>
        public const string SignalFileBusy = "busy.lock";

        /// <summary>Wynik: operacja zakończona sukcesem (done.cmd)</summary>
        public const string SignalFileDone = "done.cmd";

        /// <summary>Wynik: operacja zakończona błędem (error.cmd)</summary>
        public const string SignalFileError = "error.cmd";

        /// <summary>Postęp operacji: główny komunikat</summary>
        public const string SignalFileProgress = "progress.txt";

        /// <summary>Excel → Client: qr_offline.cmd (odbudowa QR offline)</summary>
        public const string SignalFileQrOffline = "qr_offline.cmd";

        /// <summary>Wynik qr_offline: "N|detale"</summary>
        public const string SignalFileQrOfflineResult = "qr_offline.result";

        /// <summary>Excel → Client: refresh.cmd (załaduj/odśwież klucze z :init)</summary>
        public const string SignalFileRefresh = "refresh.cmd";

        /// <summary>Excel → Client: nowe_faktury.cmd (opublikuj oczekujące, pobierz nowe)</summary>
        public const string SignalFileNoweFaktury = "nowe_faktury.cmd";

        // ═══════════════════════════════════════════════════════════════
        //  Timeouty HTTP
        // ═══════════════════════════════════════════════════════════════

        /// <summary>Domyślny timeout HTTP (60 sekund)</summary>
        public const int HttpTimeoutMs = 60000;

        /// <summary>Długi timeout HTTP (120 sekund)</summary>
        public const int HttpTimeoutLongMs = 120000;

        /// <summary>Timeout — sprawdzanie wersji (10 sekund)</summary>
        public const int HttpTimeoutUpdateMs = 10000;

        public static readonly string ModuleVersion =
            typeof(AppConstants).Assembly.GetName().Version.ToString(3);

        /// <summary>
        /// Fixed calendar boundary held as a local DateTime with no time zone; compare it against
        /// local dates of the same kind.
        /// </summary>
        public static readonly DateTime ProdDownloadStartDate = new DateTime(2026, 2, 1);
    }
}
