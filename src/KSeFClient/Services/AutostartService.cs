using System;
using System.Reflection;
using Microsoft.Win32;

// Rejestruje aplikacje w autostarcie Windows (HKCU\Software\Microsoft\Windows\CurrentVersion\Run)
// z parametrem /tray. Usuwa przy tym inne wpisy wskazujace na ten sam EXE; wpis drugiej
// edycji (KSeF_Client) zostaje nietkniety.
namespace KSeFClient.Services
{
    /// <summary>
    /// Registration lives under HKCU, so it affects only the current user and needs no elevation.
    /// </summary>
    public static class AutostartService
    {
        private const string RUN_KEY = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string EXE_FILENAME = "KSeF_Client.exe";
        // Nazwa wartosci w rejestrze dla tej edycji.
        private const string RUN_VALUE_NAME = "KSeF_Client_2027";
        // Nazwa wpisu drugiej edycji - nie jest usuwana.
        private const string OTHER_EDITION_VALUE_NAME = "KSeF_Client";
        public const string TraySwitch = "/tray";

        /// <summary>Zapewnia rejestracje w Run z parametrem /tray; usuwa inne wpisy
        /// wskazujace na nasz EXE; zwraca wiadomosc diagnostyczna.</summary>
        public static string EnsureRegistered()
        {
            try
            {
                string exePath = GetExePath();
                // Without a path no command can be built, so the registry is left untouched.
                if (string.IsNullOrEmpty(exePath)) return "Autostart: BLAD - nie udalo sie ustalic sciezki EXE";
                // The path is quoted so folders containing spaces still parse as one path.
                string expected = "\"" + exePath + "\" " + TraySwitch;

                using (RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RUN_KEY))
                {
                    // CreateSubKey opens the key or creates it if it is absent.
                    if (key == null) return "Autostart: BLAD - brak dostepu do klucza Run";

                    // Zbieramy wpisy o innych nazwach wskazujace na nasz EXE
                    // (z pominieciem naszej nazwy i nazwy drugiej edycji).
                    var staleNames = new System.Collections.Generic.List<string>();
                    // Names are gathered first and deleted afterwards, so the value list is not
                    // changed while it is being enumerated.
                    foreach (string valueName in key.GetValueNames())
                    {
                        if (string.Equals(valueName, RUN_VALUE_NAME, StringComparison.OrdinalIgnoreCase)) continue;
                        if (string.Equals(valueName, OTHER_EDITION_VALUE_NAME, StringComparison.OrdinalIgnoreCase)) continue;
                        // Non-string values turn into null via the as cast and are never treated
                        // as ours.
                        if (PointsToOurExe(key.GetValue(valueName) as string)) staleNames.Add(valueName);
                    }
                    foreach (string staleName in staleNames)
                    {
                        // Passing false makes an already missing value a no-op; other deletion
                        // errors are ignored so one stuck entry does not block registration.
                        try { key.DeleteValue(staleName, false); }
                        catch { }
                    }
                    object current = key.GetValue(RUN_VALUE_NAME);
                    // W przypadku aktualnosci - nie piszemy ponownie (nie podbijamy
                    // LastWriteTime klucza Run bez sensu).
                    bool alreadyCorrect = current != null && string.Equals(current.ToString(), expected, StringComparison.OrdinalIgnoreCase);
                    if (!alreadyCorrect)
                        key.SetValue(RUN_VALUE_NAME, expected, RegistryValueKind.String);
                    // Removed names are listed in the message so the diagnostic shows what was
                    // cleaned up.
                    string removed = staleNames.Count > 0 ? " (usunieto stare wpisy: " + string.Join(", ", staleNames.ToArray()) + ")" : "";
                    return alreadyCorrect ? "Autostart: aktualny -> " + expected + removed : "Autostart: zarejestrowano -> " + expected + removed;
                }
            }
            catch (Exception ex)
            {
                // Every failure comes back as text; the method never throws to its caller.
                return "Autostart: BLAD rejestracji - " + ex.Message;
            }
        }

        /// <summary>Czy polecenie z wartosci Run wskazuje na plik o nazwie naszego EXE.</summary>
        private static bool PointsToOurExe(string command)
        {
            if (string.IsNullOrEmpty(command)) return false;
            try
            {
                // Example: "\"C:\\A B\\KSeF_Client.exe\" /tray" gives C:\A B\KSeF_Client.exe, and
                // C:\App\KSeF_Client.exe /tray gives C:\App\KSeF_Client.exe.
                string path = command.Trim();
                // Z cudzyslowem: sciezka jest w pierwszej parze cudzyslowow. Bez
                // cudzyslowu: sciezka konczy sie na pierwszym odstepie.
                if (path.StartsWith("\""))
                {
                    int closeQuote = path.IndexOf('"', 1);
                    // A lone opening quote with no closing one leaves the string as is.
                    if (closeQuote > 1) path = path.Substring(1, closeQuote - 1);
                }
                else
                {
                    int space = path.IndexOf(' ');
                    if (space > 0) path = path.Substring(0, space);
                }
                // Only the file name is compared, so a copy of the EXE in any folder counts as
                // ours.
                return string.Equals(System.IO.Path.GetFileName(path), EXE_FILENAME, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }
        
        private static string GetExePath()
        {
            // Falls back to the executing assembly when there is no entry assembly.
            try { return (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly())?.Location; }
            catch { return null; }
        }
    }
}
