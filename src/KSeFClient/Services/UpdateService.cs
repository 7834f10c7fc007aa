/*
 * Runs the self-update cycle. CheckForUpdatesAsync downloads version.json, compares its version
 * with AppConstants.ModuleVersion and honours the AutoUpdateEnabled and SkipVersion settings.
 * DownloadAndPrepareUpdate fetches the new executable, checks its SHA-256 and stages it as
 * KSeF_Client_new.exe beside the running program. LaunchUpdaterAndExit then writes a batch script
 * that waits for the old executable to unlock, swaps the files and restarts. The two later steps
 * depend on that shared staged file name, so they must run in that order.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using KSeFClient.Constants;
using KSeFClient.Infrastructure;

namespace KSeFClient.Services
{
    public class UpdateInfo
    {
        public string Version;
        public string DownloadUrl;
        public string Notes;
        public string Sha256;
    }

    public class UpdateService
    {
        private readonly Logger _logger;
        private readonly ConfigService _configService;

        public UpdateService(Logger logger, ConfigService configService)
        {
            _logger = logger;
            _configService = configService;
        }

        /// <summary>
        /// The method runs synchronously on the caller's thread, and any exception is logged rather
        /// than thrown.
        /// </summary>
        public void CheckForUpdatesAsync(Action<UpdateInfo> onUpdateAvailable, bool force = false)
        {
            try
            {
                // When force is set, as for a manual check, the disabled-auto-update setting is
                // bypassed.
                if (_configService.ReadUpdateSetting("AutoUpdateEnabled", "1") == "0" && !force)
                    return;

                string json = FetchVersionJson();
                if (string.IsNullOrEmpty(json)) return;

                var info = ParseVersionJson(json);
                if (info == null || string.IsNullOrEmpty(info.Version)) return;

                // Versions are compared numerically through System.Version, so 1.2.10 counts as
                // newer than 1.2.9. A version string that cannot be parsed ends the check without
                // calling the callback, even when forced.
                Version latest, current;
                try
                {
                    latest = new Version(info.Version);
                    current = new Version(AppConstants.ModuleVersion);
                }
                catch { return; }

                if (latest <= current)
                {
                    // A null callback tells a forced check that nothing is available. Unforced
                    // checks stay silent.
                    if (force) onUpdateAvailable(null);
                    return;
                }

                string skipped = _configService.ReadUpdateSetting("SkipVersion", "");
                if (skipped == info.Version)
                {
                    if (force) onUpdateAvailable(null);
                    return;
                }

                onUpdateAvailable(info);
            }
            catch (Exception ex)
            {
                _logger.Log("UpdateService.CheckForUpdatesAsync: " + ex.Message);
            }
        }

        public bool DownloadAndPrepareUpdate(UpdateInfo info)
        {
            try
            {
                string tempPath = Path.Combine(Path.GetTempPath(), "KSeF_Client_update_" + info.Version + ".exe");
                string newExePath = Path.Combine(System.Windows.Forms.Application.StartupPath, "KSeF_Client_new.exe");

                // The hash is required before anything is downloaded, so a version.json without
                // sha256 can never stage an update.
                if (string.IsNullOrEmpty(info.Sha256))
                {
                    _logger.Log("UpdateService: brak sumy SHA256 w version.json - aktualizacja odrzucona");
                    return false;
                }

                _logger.Log("UpdateService: pobieranie z " + info.DownloadUrl);

                using (var wc = new WebClient())
                {
                    wc.Headers["User-Agent"] = "KSeF-Client/" + AppConstants.ModuleVersion;
                    // This sets a process-wide static, so it also affects every other web request
                    // in the application.
                    ServicePointManager.SecurityProtocol =
                        SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                    wc.DownloadFile(info.DownloadUrl, tempPath);
                }

                string actual = ComputeSha256(tempPath);
                // ComputeSha256 produces lowercase hex, so the comparison ignores case to accept
                // an uppercase hash in version.json. On a mismatch the download is deleted and
                // nothing is staged.
                if (!string.Equals(actual, info.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    _logger.Log("UpdateService: BŁĄD weryfikacji SHA256 - expected=" + info.Sha256 + " got=" + actual);
                    File.Delete(tempPath);
                    return false;
                }

                // File.Move throws if the target exists, so a stale staged file from an earlier
                // attempt is removed first.
                if (File.Exists(newExePath)) File.Delete(newExePath);
                File.Move(tempPath, newExePath);
                _logger.Log("UpdateService: pobrano do " + newExePath);
                return true;
            }
            catch (Exception ex)
            {
                _logger.Log("UpdateService.DownloadAndPrepareUpdate: " + ex.Message);
                return false;
            }
        }

        public void LaunchUpdaterAndExit(UpdateInfo info, Action exitCallback)
        {
            try
            {
                string currentExe = System.Windows.Forms.Application.ExecutablePath;
                string newExe = Path.Combine(System.Windows.Forms.Application.StartupPath, "KSeF_Client_new.exe");
                string batPath = Path.Combine(System.Windows.Forms.Application.StartupPath, "ksef_update.bat");
                int pid = System.Diagnostics.Process.GetCurrentProcess().Id;

                // The script renames the old executable to .bak in a loop, and the rename succeeds
                // only once the running process has released it. After 20 one-second retries it
                // force-kills this PID, and at 40 it gives up. After swapping it checks that the
                // old path exists and restores the backup if not. It then starts the new
                // executable, waits three seconds, deletes the backup and finally deletes itself
                // through %~f0.
                var bat = new StringBuilder();
                bat.AppendLine("@echo off");
                bat.AppendLine("setlocal");
                bat.AppendLine("set OLD_EXE=" + currentExe);
                bat.AppendLine("set NEW_EXE=" + newExe);
                bat.AppendLine("set MY_PID=" + pid);
                bat.AppendLine("set TRIES=0");
                bat.AppendLine(":wait_unlock");
                bat.AppendLine("move /y \"%OLD_EXE%\" \"%OLD_EXE%.bak\" >nul 2>&1");
                bat.AppendLine("if not errorlevel 1 goto swap");
                bat.AppendLine("set /a TRIES+=1");
                bat.AppendLine("if %TRIES%==20 taskkill /f /pid %MY_PID% >nul 2>&1");
                bat.AppendLine("if %TRIES% GEQ 40 goto give_up");
                bat.AppendLine("timeout /t 1 /nobreak >nul");
                bat.AppendLine("goto wait_unlock");
                bat.AppendLine(":swap");
                bat.AppendLine("move /y \"%NEW_EXE%\" \"%OLD_EXE%\"");
                bat.AppendLine("if not exist \"%OLD_EXE%\" (");
                bat.AppendLine("    move /y \"%OLD_EXE%.bak\" \"%OLD_EXE%\"");
                bat.AppendLine("    exit /b 1");
                bat.AppendLine(")");
                bat.AppendLine("start \"\" \"%OLD_EXE%\"");
                bat.AppendLine("timeout /t 3 /nobreak >nul");
                bat.AppendLine("del /f /q \"%OLD_EXE%.bak\" 2>nul");
                bat.AppendLine("del /f /q \"%~f0\"");
                bat.AppendLine("endlocal");
                bat.AppendLine("exit /b 0");
                bat.AppendLine(":give_up");
                bat.AppendLine("del /f /q \"%~f0\"");
                bat.AppendLine("endlocal");
                bat.AppendLine("exit /b 1");

                // cmd reads a batch file in the OEM code page, not the ANSI one, so non-ASCII
                // letters in the paths stay intact.
                File.WriteAllText(batPath, bat.ToString(), Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage));

                _logger.Log("UpdateService: zamykam aplikację i uruchamiam ksef_update.bat");

                // The callback runs before the script starts, so it must return for Process.Start
                // to be reached. The script's unlock loop covers the time the process takes to
                // close afterwards.
                exitCallback();

                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(batPath)
                {
                    UseShellExecute = true,
                    WindowStyle = System.Diagnostics.ProcessWindowStyle.Minimized
                });
            }
            catch (Exception ex)
            {
                _logger.Log("UpdateService.LaunchUpdaterAndExit: " + ex.Message);
            }
        }

        public void SkipVersion(string version)
        {
            _configService.WriteUpdateSetting("SkipVersion", version);
        }

        private string FetchVersionJson()
        {
            try
            {
                ServicePointManager.SecurityProtocol =
                    SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                // A failed request or a timeout after AppConstants.HttpTimeoutUpdateMs is logged
                // and returns null, which ends the update check quietly.
                var req = (HttpWebRequest)WebRequest.Create(AppConstants.UpdateVersionUrl);
                req.Timeout = AppConstants.HttpTimeoutUpdateMs;
                req.UserAgent = "KSeF-Client/" + AppConstants.ModuleVersion;
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var reader = new System.IO.StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    return reader.ReadToEnd();
            }
            catch (Exception ex)
            {
                _logger.Log("UpdateService.FetchVersionJson: " + ex.Message);
                return null;
            }
        }

        private UpdateInfo ParseVersionJson(string json)
        {
            try
            {
                // A missing key becomes an empty string rather than null. An empty version or
                // sha256 then stops later steps.
                return new UpdateInfo
                {
                    Version = ExtractJsonString(json, "version"),
                    DownloadUrl = ExtractJsonString(json, "url"),
                    Notes = ExtractJsonString(json, "notes"),
                    Sha256 = ExtractJsonString(json, "sha256")
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A minimal scanner rather than a JSON parser. It finds the first occurrence of the quoted
        /// key anywhere in the text, then the first quote after the following colon, so values must
        /// be JSON strings. {"version":"1.4.2"} yields 1.4.2.
        /// </summary>
        private static string ExtractJsonString(string json, string key)
        {
            string search = "\"" + key + "\"";
            int idx = json.IndexOf(search, StringComparison.Ordinal);
            if (idx < 0) return "";
            int colon = json.IndexOf(':', idx + search.Length);
            if (colon < 0) return "";
            int q1 = json.IndexOf('"', colon + 1);
            if (q1 < 0) return "";
            int q2 = q1 + 1;
            while (q2 < json.Length)
            {
                // A backslash skips the next character, so an escaped quote does not end the
                // value. The raw text is returned without unescaping, so \/ stays as written.
                if (json[q2] == '\\') { q2 += 2; continue; }
                if (json[q2] == '"') break;
                q2++;
            }
            return json.Substring(q1 + 1, q2 - q1 - 1);
        }

        private static string ComputeSha256(string filePath)
        {
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(filePath))
            {
                byte[] hash = sha.ComputeHash(stream);
                var sb = new StringBuilder(64);
                // Writes two lowercase hex digits per byte, giving 64 characters for the 32-byte
                // digest.
                foreach (byte b in hash) sb.AppendFormat("{0:x2}", b);
                return sb.ToString();
            }
        }
    }
}
