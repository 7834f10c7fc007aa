/*
 * Starts the tray application as one instance across sessions and accounts, using a named mutex
 * that grants everyone full control. Main wraps MainInternal so that any startup exception is
 * written to ksef_diagnostic.txt next to the executable, shown in a message box and rethrown. A
 * second start with /show opens no window of its own; it drops a signal file and exits. A second
 * start while the close signal file exists polls for up to five seconds to take over the mutex
 * before running MainForm.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using KSeFClient.Forms;
using KSeFClient.Constants;

namespace KSeFClient
{
    static class Program
    {
        /// <summary>
        /// Held for the whole process lifetime and released and disposed only in MainInternal's
        /// finally block, after the message loop ends.
        /// </summary>
        private static Mutex _mutex;

        /// <summary>
        /// Windows Forms and its message boxes need the main thread in a single-threaded apartment.
        /// </summary>
        [STAThread]
        static void Main()
        {
            try
            {
                MainInternal();
            }
            catch (Exception ex)
            {
                // The dump is written before the message box, so the file named in the message
                // already exists. WriteDiagnosticDump swallows its own failures, so the message
                // still appears if the write fails.
                WriteDiagnosticDump(ex);
                MessageBox.Show(
                    "Błąd inicjalizacji KSeF Client.\r\n\r\n" +
                    "Szczegóły zapisano w pliku:\r\n" + 
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ksef_diagnostic.txt") + 
                    "\r\n\r\nBłąd: " + ex.Message,
                    "Błąd KSeF Client",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                // Rethrowing keeps the failure visible to the runtime after the user has seen the
                // message, so the process does not end quietly.
                throw;
            }
        }

        private static void MainInternal()
        {
            // Every argument is checked case-insensitively, including the executable path at index
            // 0, and both switches may be given together.
            bool showWindow = Environment.GetCommandLineArgs().Any(a => a.Equals("/show", StringComparison.OrdinalIgnoreCase));
            bool trayStart = Environment.GetCommandLineArgs().Any(a => a.Equals("/tray", StringComparison.OrdinalIgnoreCase));

            // Mutex w obszarze Global\ z jawnym dostepem dla wszystkich (WorldSid).
            // Przy braku dostepu (UnauthorizedAccessException) proces konczy sie bez startu.
            bool createdNew;
            try
            {
                // With initiallyOwned true, ownership is granted only when createdNew comes back
                // true; otherwise the existing mutex is merely opened and not owned.
                _mutex = CreateGlobalMutex(AppConstants.MutexName, out createdNew);
            }
            catch (UnauthorizedAccessException)
            {
                return;
            }

            // The mutex already existed, so another instance created it first.
            if (!createdNew)
            {
                if (showWindow)
                {
                    // Uruchomiono ponownie z parametrem /show - okno dzialajacej instancji ma sie otworzyc
                    ActivatePrevInstance();
                    // Returns without owning the mutex, so the finally block that releases it is
                    // never reached.
                    return;
                }
                // W trakcie aktualizacji (plik close.cmd w katalogu sygnalow) czekamy do 5s,
                // az poprzednia instancja zwolni mutex.
                if (!IsUpdateInProgress())
                    return;
                // Ten tries 500 ms apart make the five-second limit; WaitOne(0) tests for
                // ownership without blocking.
                for (int i = 0; i < 10; i++)
                {
                    Thread.Sleep(500);
                    try
                    {
                        // Success means this process now owns the mutex, so it continues like a
                        // fresh instance and later releases the mutex in the finally block.
                        if (_mutex.WaitOne(0))
                        {
                            createdNew = true;
                            break;
                        }
                    }
                    catch (AbandonedMutexException)
                    {
                        // An abandoned mutex, left by an owner that exited without releasing it,
                        // is still acquired by this thread, so it also counts as success.
                        createdNew = true;
                        break;
                    }
                }
                if (!createdNew)
                    return; // 5s nie wystarczylo - lepiej zniknac
            }

            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // Blocks until the main form closes; trayStart is passed to MainForm's
                // constructor.
                Application.Run(new MainForm(trayStart));
            }
            finally
            {
                // Zwalniamy mutex dopiero przy faktycznym zakonczeniu programu,
                // inaczej druga instancja moglaby zobaczyc wolny mutex i
                // wystartowac rownolegle podczas normalnego zamykania tej.
                try { _mutex.ReleaseMutex(); } catch { }
                // ReleaseMutex throws when the thread does not own the mutex; the empty catch lets
                // Dispose still run.
                _mutex.Dispose();
            }
        }

        // Mutex z jawnym dostepem dla wszystkich, zeby byl osiagalny z roznych sesji i kont.
        private static Mutex CreateGlobalMutex(string name, out bool createdNew)
        {
            // Any failure other than UnauthorizedAccessException, while building the rule or
            // creating the mutex, falls back to a mutex with default security.
            // UnauthorizedAccessException makes MainInternal exit silently.
            try
            {
                MutexSecurity ms = new MutexSecurity();
                ms.AddAccessRule(new MutexAccessRule(
                    new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                    MutexRights.FullControl,
                    AccessControlType.Allow));
                // The security descriptor only matters when the mutex is created; if the name
                // already exists, the existing mutex is opened and createdNew is false.
                return new Mutex(true, name, out createdNew, ms);
            }
            catch (UnauthorizedAccessException) { throw; } // obsluga u wywolujacego
            catch (Exception) { return new Mutex(true, name, out createdNew); } // proba bez zabezpieczen
        }

        private static bool IsUpdateInProgress()
        {
            // Only the presence of the close signal file matters and its content is not read; any
            // error while checking counts as no update.
            try { return File.Exists(Path.Combine(AppConstants.SignalFolder, AppConstants.SignalFileClose)); }
            catch { return false; }
        }

        private static void ActivatePrevInstance()
        {
            try
            {
                // The folder is created first so the write cannot fail on a missing directory, and
                // CreateDirectory does nothing if it already exists. Any I/O error is swallowed,
                // which means the /show request is lost.
                Directory.CreateDirectory(AppConstants.SignalFolder);
                // Overwrites any earlier show signal; the running instance is reached only through
                // this file.
                File.WriteAllText(Path.Combine(AppConstants.SignalFolder, AppConstants.SignalFileShow), "SHOW" + Environment.NewLine);
            }
            catch { }
        }

        private static void WriteDiagnosticDump(Exception ex)
        {
            try
            {
                // Each probe has its own try block, so one failing section adds an error line
                // instead of losing the whole dump.
                var dump = new StringBuilder();
                dump.AppendLine("=== KSeF Client Diagnostic Dump ===");
                dump.AppendLine("Timestamp: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                dump.AppendLine();
                dump.AppendLine("=== Environment ===");
                dump.AppendLine("OS Version: " + Environment.OSVersion.ToString());
                dump.AppendLine("CLR Version: " + Environment.Version.ToString());
                dump.AppendLine("Is64BitOS: " + Environment.Is64BitOperatingSystem);
                dump.AppendLine("Is64BitProcess: " + Environment.Is64BitProcess);
                dump.AppendLine("MachineName: " + Environment.MachineName);
                dump.AppendLine("UserName: " + Environment.UserName);
                dump.AppendLine("CurrentDirectory: " + Environment.CurrentDirectory);
                dump.AppendLine("CommandLine: " + Environment.CommandLine);
                try { dump.AppendLine("SecurityProtocol: " + ServicePointManager.SecurityProtocol); }
                catch (Exception e) { dump.AppendLine("SecurityProtocol: ERROR - " + e.Message); }
                
                // Sprawdz wersje .NET Framework
                try
                {
                    dump.AppendLine("Framework: " + RuntimeInformation.FrameworkDescription);
                    dump.AppendLine("OSDescription: " + RuntimeInformation.OSDescription);
                    dump.AppendLine("ProcessArchitecture: " + RuntimeInformation.ProcessArchitecture);
                    dump.AppendLine("OSArchitecture: " + RuntimeInformation.OSArchitecture);
                }
                catch { dump.AppendLine("RuntimeInformation: NOT AVAILABLE (possible .NET < 4.7.1)"); }
                
                dump.AppendLine();
                dump.AppendLine("=== Loaded Assemblies ===");
                try
                {
                    foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        dump.AppendLine("  " + assembly.FullName);
                    }
                }
                catch (Exception e) { dump.AppendLine("Assembly enumeration failed: " + e.Message); }
                
                dump.AppendLine();
                dump.AppendLine("=== .NET Registry Check ===");
                try
                {
                    // A missing key gives null, and the null-conditional below turns that into the
                    // NOT FOUND branch.
                    using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
                    {
                        var release = key?.GetValue("Release");
                        if (release != null)
                        {
                            // The unboxing cast expects a DWORD; a value of any other type throws
                            // and lands in the registry catch.
                            int releaseKey = (int)release;
                            dump.AppendLine("Release Key: " + releaseKey);
                            dump.AppendLine("Framework: " + GetDotNetVersionFromReleaseKey(releaseKey));
                        }
                        else
                        {
                            dump.AppendLine(".NET 4.x registry key NOT FOUND");
                        }
                    }
                }
                catch (Exception e) { dump.AppendLine("Registry check failed: " + e.Message); }
                
                dump.AppendLine();
                dump.AppendLine("=== Exception Details ===");
                dump.AppendLine("Type: " + ex.GetType().FullName);
                dump.AppendLine("Message: " + ex.Message);
                dump.AppendLine("Source: " + ex.Source);
                dump.AppendLine();
                dump.AppendLine("StackTrace:");
                dump.AppendLine(ex.StackTrace);
                
                // Only one level of inner exception is recorded; deeper nested exceptions are not
                // written.
                if (ex.InnerException != null)
                {
                    dump.AppendLine();
                    dump.AppendLine("=== Inner Exception ===");
                    dump.AppendLine("Type: " + ex.InnerException.GetType().FullName);
                    dump.AppendLine("Message: " + ex.InnerException.Message);
                    dump.AppendLine("StackTrace:");
                    dump.AppendLine(ex.InnerException.StackTrace);
                }
                
                // Same path the message box in Main shows; each failed start overwrites the
                // previous dump.
                string dumpPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ksef_diagnostic.txt");
                File.WriteAllText(dumpPath, dump.ToString(), System.Text.Encoding.UTF8);
            }
            catch { }
        }
        
        private static string GetDotNetVersionFromReleaseKey(int releaseKey)
        {
            // Thresholds are tested from highest to lowest, so the first match wins. For example,
            // 461814 fails the 533320 and 528040 checks and passes 461808, giving 4.7.2.
            if (releaseKey >= 533320) return ".NET Framework 4.8.1 or later";
            if (releaseKey >= 528040) return ".NET Framework 4.8";
            if (releaseKey >= 461808) return ".NET Framework 4.7.2";
            if (releaseKey >= 461308) return ".NET Framework 4.7.1";
            if (releaseKey >= 460798) return ".NET Framework 4.7";
            if (releaseKey >= 394802) return ".NET Framework 4.6.2";
            if (releaseKey >= 394254) return ".NET Framework 4.6.1";
            if (releaseKey >= 393295) return ".NET Framework 4.6";
            if (releaseKey >= 379893) return ".NET Framework 4.5.2";
            if (releaseKey >= 378675) return ".NET Framework 4.5.1";
            if (releaseKey >= 378389) return ".NET Framework 4.5";
            // Any key below the lowest threshold, including zero or a negative value, is reported
            // with its raw number.
            return ".NET Framework < 4.5 (release: " + releaseKey + ")";
        }
    }
}
