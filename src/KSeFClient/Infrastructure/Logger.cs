/*
 * Writes timestamped lines to a startup log file and, once a TextBox is attached, mirrors them
 * into the UI. Log and Error both go through LogStartup, which drops a message identical to the
 * last one written under a second earlier. Other methods append to an error file or any given
 * file. All file writes use code page 1250 and swallow IO failures.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using KSeFClient.Constants;

namespace KSeFClient.Infrastructure
{
    public class Logger
    {
        /// <summary>
        /// Null until SetLogTextBox is called; messages logged before that reach only the file.
        /// </summary>
        private TextBox _logTextBox;
        private readonly string _startupLogPath;
        private string _lastStartupMessage;
        private DateTime _lastStartupMessageAt;
        private const string ErrorLogPath = AppConstants.ErrorLogFile;
        /// <summary>
        /// Covers the duplicate check and the append together, so concurrent callers cannot
        /// interleave them.
        /// </summary>
        private readonly object _startupLogLock = new object();
        private static readonly Encoding Win1250 = Encoding.GetEncoding(1250);

        public Logger()
        {
            _startupLogPath = AppConstants.StartupLogFile;
        }

        public void SetLogTextBox(TextBox textBox)
        {
            _logTextBox = textBox;
        }

        public void Log(string message)
        {
            LogStartup(message);
        }

        public void Error(string message)
        {
            Log("BŁĄD: " + message);
        }

        public void LogStartup(string message)
        {
            DateTime now = DateTime.Now;
            try
            {
                lock (_startupLogLock)
                {
                    // For example, the same text at 10:00:00.2 and 10:00:00.9 is written once, and
                    // again at 10:00:01.3, 1.1 s after the last written copy. A suppressed message
                    // also skips the TextBox because of this return.
                    if (string.Equals(_lastStartupMessage, message, StringComparison.Ordinal) &&
                        (now - _lastStartupMessageAt).TotalSeconds < 1)
                    {
                        return;
                    }

                    Directory.CreateDirectory(Path.GetDirectoryName(_startupLogPath));
                    string line = now.ToString("yyyy-MM-dd HH:mm:ss") + " | " + message + Environment.NewLine;
                    File.AppendAllText(_startupLogPath, line, Win1250);
                    _lastStartupMessage = message;
                    _lastStartupMessageAt = now;
                }
            }
            catch { }

            // Write to UI textbox if available
            if (_logTextBox != null && !_logTextBox.IsDisposed)
            {
                string uiLine = now.ToString("HH:mm:ss") + " - " + message;
                // Calls from other threads are marshalled with BeginInvoke, which does not wait
                // for the UI thread.
                if (_logTextBox.InvokeRequired)
                {
                    _logTextBox.BeginInvoke(new Action(() =>
                    {
                        AppendToTextBox(uiLine);
                    }));
                }
                else
                {
                    AppendToTextBox(uiLine);
                }
            }
        }

		// Zapis bledu do wspolnego pliku diagnostycznego (obok ksef_startup.log).
		public void LogErrorToFile(string source, long errNum, string errDesc)
		{
			try
			{
				Directory.CreateDirectory(Path.GetDirectoryName(ErrorLogPath));
				string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
					+ " | v" + AppConstants.ModuleVersion
					+ " | " + source + " | Err " + errNum.ToString() + " | " + errDesc + Environment.NewLine;
				File.AppendAllText(ErrorLogPath, line, Win1250);
			}
			catch { /* nigdy nie wywalaj programu z powodu logowania */ }
		}

		// Prosty zapis linii do dowolnego pliku.
		public void LogToFile(string filePath, string message)
		{
			try
			{
				string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine;
				File.AppendAllText(filePath, line, Win1250);
			}
			catch { }
		}

        private void AppendToTextBox(string message)
        {
            if (_logTextBox == null || _logTextBox.IsDisposed) return;

            // The newline goes only between entries, so the box never starts with an empty line.
            if (_logTextBox.TextLength > 0)
                _logTextBox.AppendText(Environment.NewLine);

            _logTextBox.AppendText(message);
        }
    }
}
