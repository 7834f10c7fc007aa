using System;
using System.Diagnostics;

namespace KSeFClient.Tests
{
    /// <summary>
    /// The sync service pumps messages (Application.DoEvents), and Mono's WinForms needs an X
    /// display for that: without DISPLAY this starts Xvfb on a free display for the test run.
    /// </summary>
    internal static class VirtualDisplay
    {
        private static readonly object Lock = new object();
        private static Process _xvfb;

        public static void Ensure()
        {
            lock (Lock)
            {
                if (Environment.OSVersion.Platform != PlatformID.Unix
                    || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"))) return;
                _xvfb = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -nolisten tcp -terminate")
                    { UseShellExecute = false, RedirectStandardOutput = true });
                Environment.SetEnvironmentVariable("DISPLAY", ":" + _xvfb.StandardOutput.ReadLine().Trim());
                EventHandler stop = (s, e) => { try { if (!_xvfb.HasExited) _xvfb.Kill(); } catch { } };
                AppDomain.CurrentDomain.ProcessExit += stop;
                AppDomain.CurrentDomain.DomainUnload += stop;
            }
        }
    }
}
