/*
 * Runs the notification-area icon. Initialize builds a context menu and an icon whose clicks are
 * re-raised as this class's events, so the program subscribes to events instead of touching menu
 * items. SetSyncEnabled, ShowBalloon and SetTooltip do nothing until Initialize has run. ShowToast
 * shows a Windows toast by starting a hidden PowerShell that builds the notification.
 * EnsureImportLauncherScript writes a VBScript file to disk.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace KSeFClient.Infrastructure
{
    public class SysTrayManager : IDisposable
    {
        private NotifyIcon _notifyIcon;
        private ContextMenuStrip _contextMenu;
        /// <summary>
        /// Makes a second Dispose call a no-op.
        /// </summary>
        private bool _disposed;

        public event EventHandler SettingsClicked;
        public event EventHandler SyncClicked;
        public event EventHandler AboutClicked;
        public event EventHandler CheckUpdateClicked;
        public event EventHandler ExitClicked;
        public event EventHandler IconDoubleClicked;

        public void Initialize(Icon appIcon, string tooltip)
        {
            _contextMenu = new ContextMenuStrip();
            // Item order matters: index 0 is settings, 1 a separator and 2 sync. SetSyncEnabled
            // reaches the sync entry by index 2, so inserting items before it shifts that index.
            _contextMenu.Items.Add("Ustawienia...", IconResources.Settings, (s, e) => SettingsClicked?.Invoke(this, EventArgs.Empty));
            _contextMenu.Items.Add(new ToolStripSeparator());
            _contextMenu.Items.Add("Synchronizuj", IconResources.Sync, (s, e) => SyncClicked?.Invoke(this, EventArgs.Empty));
            _contextMenu.Items.Add(new ToolStripSeparator());
            _contextMenu.Items.Add("O programie...", IconResources.Info, (s, e) => AboutClicked?.Invoke(this, EventArgs.Empty));
            _contextMenu.Items.Add(new ToolStripSeparator());
            _contextMenu.Items.Add("Sprawdź aktualizacje...", IconResources.Download, (s, e) => CheckUpdateClicked?.Invoke(this, EventArgs.Empty));
            _contextMenu.Items.Add(new ToolStripSeparator());
            _contextMenu.Items.Add("Zakończ", IconResources.Logout, (s, e) => ExitClicked?.Invoke(this, EventArgs.Empty));

            _notifyIcon = new NotifyIcon
            {
                Icon = appIcon,
                Text = tooltip,
                ContextMenuStrip = _contextMenu,
                Visible = true
            };
            _notifyIcon.DoubleClick += (s, e) => IconDoubleClicked?.Invoke(this, EventArgs.Empty);
        }

        public void SetSyncEnabled(bool enabled)
        {
            // The Count check covers calls made before Initialize has filled the menu.
            if (_contextMenu != null && _contextMenu.Items.Count > 2)
                _contextMenu.Items[2].Enabled = enabled;
        }

        public void ShowBalloon(string title, string text, ToolTipIcon icon = ToolTipIcon.Info, int timeout = 3000)
        {
            // Null-conditional, so this does nothing before Initialize. The timeout is in
            // milliseconds.
            _notifyIcon?.ShowBalloonTip(timeout, title, text, icon);
        }

        /// <summary>
        /// Prepares text for a single-quoted PowerShell string. Typographic single quotes, which
        /// PowerShell also treats as quotes, become ASCII apostrophes first, then every apostrophe
        /// is doubled: O’Brien becomes O''Brien.
        /// </summary>
        private static string PsQuote(string value)
        {
            return value.Replace("\u2018", "'").Replace("\u2019", "'").Replace("\u201A", "'").Replace("\u201B", "'").Replace("'", "''");
        }

        public void ShowToast(string title, string message, string buttonUrl = "", string downloadScript = "")
        {
            try
            {
                // Line breaks become spaces so each text stays on one line inside the generated
                // script.
                string safeTitle = PsQuote(title).Replace("\r\n", " ").Replace("\n", " ");
                string safeMessage = PsQuote(message).Replace("\r\n", " ").Replace("\n", " ");

                string actions = "";
                // An actions element is added only when at least one button is requested. Each
                // button uses protocol activation, so a click hands its arguments value to the
                // shell as a URI to open.
                if (!string.IsNullOrEmpty(downloadScript) || !string.IsNullOrEmpty(buttonUrl))
                {
                    actions = "$actions = $XML.CreateElement('actions');";

                    if (!string.IsNullOrEmpty(downloadScript))
                    {
                        actions += "$action = $XML.CreateElement('action');"
                            + "$action.SetAttribute('content','Pobierz');"
                            + "$action.SetAttribute('arguments','" + PsQuote(downloadScript) + "');"
                            + "$action.SetAttribute('activationType','protocol');"
                            + "$actions.AppendChild($action) | Out-Null;";
                    }

                    if (!string.IsNullOrEmpty(buttonUrl))
                    {
                        actions += "$action2 = $XML.CreateElement('action');"
                            + "$action2.SetAttribute('content','Otworz folder');"
                            + "$action2.SetAttribute('arguments','" + PsQuote(buttonUrl) + "');"
                            + "$action2.SetAttribute('activationType','protocol');"
                            + "$actions.AppendChild($action2) | Out-Null;";
                    }

                    actions += "$XML.DocumentElement.AppendChild($actions) | Out-Null;";
                }

                // Uses the two-line text template: the first text node gets the title and the
                // second the message.
                string script =
                    "[Windows.UI.Notifications.ToastNotificationManager, Windows.UI.Notifications, ContentType=WindowsRuntime];" +
                    "$Template = [Windows.UI.Notifications.ToastTemplateType]::ToastText02;" +
                    "$XML = [Windows.UI.Notifications.ToastNotificationManager]::GetTemplateContent($Template);" +
                    "$XML.GetElementsByTagName('text').Item(0).AppendChild($XML.CreateTextNode('" + safeTitle + "')) | Out-Null;" +
                    "$XML.GetElementsByTagName('text').Item(1).AppendChild($XML.CreateTextNode('" + safeMessage + "')) | Out-Null;" +
                    actions +
                    "$Toast = [Windows.UI.Notifications.ToastNotification]::new($XML);" +
                    "$Notifier = [Windows.UI.Notifications.ToastNotificationManager]::CreateToastNotifier('KSeF Client');" +
                    "$Notifier.Show($Toast);";

                // -EncodedCommand takes Base64 of UTF-16LE bytes, which avoids quoting the whole
                // script on the command line. The process is not waited for, and any failure,
                // including a missing PowerShell, is swallowed.
                using (Process.Start(new ProcessStartInfo
                {
                    FileName = "powershell",
                    Arguments = "-NoLogo -NoProfile -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(script)),
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Hidden
                })) { }
            }
            catch { }
        }

        // Zapis skryptu pobierz_import.vbs:
        //  - wpisuje sygnal do C:\DALNEMEX\KSEF2027\signal\import.cmd,
        //  - gdy zaden program ksiegowy nie dziala, uruchamia FVAT-NET.
        public static void EnsureImportLauncherScript()
        {
            try
            {
                // Besides the signal file, the script reads an executable path from a text file in
                // the same folder. It quits if a process whose name starts with a fixed prefix or
                // matches that executable's file name is running; otherwise it starts the
                // executable from its own folder without waiting. On Error Resume Next keeps every
                // step silent on failure.
                string script =
                    "' Generowany przez KSeF Client - obsluga przycisku Pobierz z toastu\r\n" +
                    "' 1. Zapisuje sygnal import.cmd (import zakupowych w fvat2026/FVAT-NET)\r\n" +
                    "' 2. Gdy zaden program ksiegowy nie dziala - uruchamia FVAT-NET\r\n" +
                    "On Error Resume Next\r\n" +
                    "Dim fso, ws, f, wmi, procs, exePath, exeName\r\n" +
                    "Set fso = CreateObject(\"Scripting.FileSystemObject\")\r\n" +
                    "Set ws = CreateObject(\"WScript.Shell\")\r\n" +
                    "If Not fso.FolderExists(\"C:\\DALNEMEX\\KSEF2027\\signal\") Then fso.CreateFolder \"C:\\DALNEMEX\\KSEF2027\\signal\"\r\n" +
                    "Set f = fso.CreateTextFile(\"C:\\DALNEMEX\\KSEF2027\\signal\\import.cmd\", True)\r\n" +
                    "f.WriteLine \"IMPORT\"\r\n" +
                    "f.Close\r\n" +
                    "exePath = \"\"\r\n" +
                    "exeName = \"\"\r\n" +
                    "If fso.FileExists(\"C:\\DALNEMEX\\KSEF2027\\fvatnet_path.txt\") Then\r\n" +
                    "    Set f = fso.OpenTextFile(\"C:\\DALNEMEX\\KSEF2027\\fvatnet_path.txt\", 1)\r\n" +
                    "    exePath = Trim(f.ReadLine)\r\n" +
                    "    f.Close\r\n" +
                    "    exeName = fso.GetFileName(exePath)\r\n" +
                    "End If\r\n" +
                    "Set wmi = GetObject(\"winmgmts:\\\\.\\root\\cimv2\")\r\n" +
                    "Set procs = wmi.ExecQuery(\"SELECT Name FROM Win32_Process WHERE Name LIKE 'FVAT2026%'\")\r\n" +
                    "If procs.Count > 0 Then WScript.Quit\r\n" +
                    "If Len(exeName) > 0 Then\r\n" +
                    "    Set procs = wmi.ExecQuery(\"SELECT Name FROM Win32_Process WHERE Name = '\" & Replace(exeName, \"'\", \"\\'\") & \"'\")\r\n" +
                    "    If procs.Count > 0 Then WScript.Quit\r\n" +
                    "End If\r\n" +
                    "If Len(exePath) > 0 Then\r\n" +
                    "    If fso.FileExists(exePath) Then\r\n" +
                    "        ws.CurrentDirectory = fso.GetParentFolderName(exePath)\r\n" +
                    "        ws.Run \"\"\"\" & exePath & \"\"\"\", 1, False\r\n" +
                    "    End If\r\n" +
                    "End If\r\n";
                // Overwritten on every call and written as ASCII, so the script text must stay
                // ASCII. A missing target folder makes this throw, and that is swallowed.
                File.WriteAllText(@"C:\DALNEMEX\KSEF2027\pobierz_import.vbs", script, System.Text.Encoding.ASCII);
            }
            catch { }
        }

        public void SetTooltip(string text)
        {
            if (_notifyIcon != null)
                _notifyIcon.Text = text.Length > 63 ? text.Substring(0, 63) : text;
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            if (_notifyIcon != null)
            {
                // Hiding the icon before disposal removes it from the notification area at once,
                // instead of leaving it until the mouse passes over it.
                _notifyIcon.Visible = false;
                _notifyIcon.Dispose();
            }
            _contextMenu?.Dispose();
        }
    }
}
