/*
 * Runs the stub KSeF API as a child dotnet process once per test collection and builds the
 * program's services on top of it. xUnit hands the same instance to every class in the Stub
 * collection through StubCollection. The constructor finds the solution root, reserves two free
 * loopback ports, launches the stub with its own temp data folder and polls until it answers, then
 * wires up the services. IssueToken runs the same DLL as a command-line tool on that data folder.
 * Login repeats the UI's authentication steps, and Dispose kills the process and deletes the
 * folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using KSeFClient.Infrastructure;
using KSeFClient.Models;
using KSeFClient.Services;
using Xunit;

namespace KSeFClient.Tests
{
    /// <summary>
    /// Starts the KSeF API stand-in (stubs/KSeFApiStub) on http://127.0.0.1:&lt;free port&gt; (and https
    /// on another) for the test run, and builds the program's services the way MainForm_Load joins them.
    /// </summary>
    public sealed class StubFixture : IDisposable
    {
        private readonly Process _process;
        private readonly string _stubDll;
        private readonly string _dataDir;

        public string BaseUrl { get; }
        /// <summary>The stand-in's data folder, and its port serving the same over https (its own CA).</summary>
        public string DataDir => _dataDir;
        public int HttpsPort { get; }
        public Logger Logger { get; } = AppState.Instance.Logger;
        public KSeFHttpClient Http { get; }
        public KSeFCryptoService Crypto { get; }
        public KSeFAuthService Auth { get; }
        public KSeFInvoiceService Invoices { get; }
        public KSeFSessionService Sessions { get; }
        public KSeFSyncService Sync { get; }

        public StubFixture()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "KSeFClient.slnx"))) root = Path.GetDirectoryName(root.TrimEnd('/'));
            // The stub is taken from the build configuration matching the test binaries; the check
            // looks for '/'-separated paths.
            string configuration = AppDomain.CurrentDomain.BaseDirectory.Contains("/Release/") ? "Release" : "Debug";
            _stubDll = Path.Combine(root, "stubs", "KSeFApiStub", "bin", configuration, "net10.0", "KSeFApiStub.dll");
            // A unique data folder per run keeps stored invoices and tokens apart from other runs.
            _dataDir = Path.Combine(Path.GetTempPath(), "ksef-stub-test-" + Guid.NewGuid().ToString("N"));

            // Port 0 makes the OS choose a free port; the listeners are stopped at once so the
            // child process can bind those ports.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            var httpsListener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            httpsListener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            HttpsPort = ((IPEndPoint)httpsListener.LocalEndpoint).Port;
            listener.Stop();
            httpsListener.Stop();

            // Both endpoints are passed in one semicolon-separated --urls value, and --data points
            // the stub at the fresh folder.
            _process = Process.Start(Start("--urls \"http://127.0.0.1:" + port + ";https://127.0.0.1:" + HttpsPort + "\" --data \"" + _dataDir + "\""));
            BaseUrl = "http://127.0.0.1:" + port + "/v2";
            // Polls up to 100 times with 200 ms pauses (about 20 seconds) until the certificate
            // endpoint answers.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (var wc = new WebClient()) wc.DownloadString(BaseUrl + "/security/public-key-certificates");
                    break;
                }
                catch (WebException) { System.Threading.Thread.Sleep(200); }
            }

            // Services are built in dependency order: HTTP and crypto first, then auth, which the
            // invoice, session and sync services take.
            Http = new KSeFHttpClient(Logger);
            Crypto = new KSeFCryptoService(Logger);
            Auth = new KSeFAuthService(Http, Crypto, Logger);
            Invoices = new KSeFInvoiceService(Http, Crypto, new FileService(), Logger, Auth);
            Sessions = new KSeFSessionService(Http, Crypto, Logger) { AuthService = Auth };
            Sync = new KSeFSyncService(Auth, Invoices, Sessions, new ConfigService(Logger), new FileService(),
                new SignalFileService(), new KSeFQRCodeService(Logger), Logger);
        }

        /// <summary>A KSeF token the stand-in issues for the NIP (its "generate token" command).</summary>
        public string IssueToken(string nip)
        {
            // The "token" command prints the issued token on standard output; the output is read
            // to the end before WaitForExit so the pipe cannot fill and block.
            var psi = Start("token " + nip + " --data \"" + _dataDir + "\"");
            psi.RedirectStandardOutput = true;
            using (var p = Process.Start(psi))
            {
                string token = p.StandardOutput.ReadToEnd().Trim();
                p.WaitForExit();
                return token;
            }
        }

        /// <summary>The "Uwierzytelnij" sequence of cmdAuthenticate_Click for a NIP and token.</summary>
        public KSeFAuthResult Login(string nip, string token)
        {
            KSeFConfig config = AppState.Instance.Config;
            // ParseIdentifier splits the input into the identifier value and its mode, and both go
            // into the shared config.
            var identity = NipValidator.ParseIdentifier(nip);
            config.NIP = identity.Value;
            config.IdentifierType = identity.Mode;
            config.BaseUrl = BaseUrl;
            // Initialize reads the config, so NIP, identifier type and BaseUrl must be set first.
            Auth.Initialize(config);
            // Public keys must be loaded before the challenge, because the token is encrypted with
            // them.
            Assert.True(Auth.LoadPublicKeys());
            var challenge = Auth.GetAuthChallenge("nip");
            Assert.True(challenge.Success, challenge.ErrorMessage);
            return Auth.AuthenticateWithToken(token, challenge);
        }

        /// <summary>Logs in with a fresh token for the NIP; fails the test when the login fails.</summary>
        public void LoginAs(string nip)
        {
            var result = Login(nip, IssueToken(nip));
            Assert.True(result.Success, result.ErrorMessage);
            // The current profile is set only after a successful login.
            AppState.Instance.CurrentProfileNIP = nip;
        }

        /// <summary>
        /// UseShellExecute is off so standard output can be redirected.
        /// </summary>
        private ProcessStartInfo Start(string arguments) =>
            new ProcessStartInfo("dotnet", "\"" + _stubDll + "\" " + arguments) { UseShellExecute = false };

        public void Dispose()
        {
            // Cleanup errors are swallowed so that disposal never fails the run.
            try { if (!_process.HasExited) _process.Kill(); } catch { }
            try { Directory.Delete(_dataDir, true); } catch { }
        }
    }

    [CollectionDefinition("Stub")]
    public class StubCollection : ICollectionFixture<StubFixture> { }
}
