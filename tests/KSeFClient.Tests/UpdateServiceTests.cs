/*
 * Exercises UpdateService's update check, version skipping and refusal of a bad download against a
 * stub HTTPS server. Each test writes version.json and a small executable into the stub's update
 * directory through Serve. It then calls CheckForUpdatesAsync through Check, which records whether
 * the callback ran and which UpdateInfo it passed. The constructor points the process-wide default
 * proxy at a loopback CONNECT tunnel that forwards only the update URL's host and port to the
 * stub. It also installs a certificate callback that accepts only certificates signed by the
 * stub's CA. Dispose restores both settings.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using KSeFClient.Constants;
using KSeFClient.Infrastructure;
using KSeFClient.Services;
using Org.BouncyCastle.X509;
using Xunit;

namespace KSeFClient.Tests
{
    /// <summary>
    /// The update check (jobs.md J29) against the stand-in's update directory. The program asks for
    /// https://updates.example/... as it does in a whole-program run; here the machine's web proxy
    /// (a CONNECT tunnel on 127.0.0.1, tunnelling only the host of AppConstants.UpdateVersionUrl)
    /// carries it to the stand-in's https port, and the stand-in's CA is trusted by this test only.
    /// </summary>
    [Collection("Stub")]
    public class UpdateServiceTests : IDisposable
    {
        private const string Ini = @"C:\DALNEMEX\KSEF2027\ksef_config.ini";
        private static readonly byte[] Exe = Encoding.ASCII.GetBytes("MZ KSeF Client 99.0.0");
        private static int _proxyPort;
        private readonly StubFixture _stub;
        private readonly UpdateService _service;
        private readonly IWebProxy _savedProxy = WebRequest.DefaultWebProxy;
        private readonly RemoteCertificateValidationCallback _savedCallback = ServicePointManager.ServerCertificateValidationCallback;

        public UpdateServiceTests(StubFixture stub)
        {
            _stub = stub;
            // The port is static, so the tunnel starts once per process and later test instances
            // reuse it. Its listener is never stopped.
            if (_proxyPort == 0) _proxyPort = StartTunnel(new Uri(AppConstants.UpdateVersionUrl), stub.HttpsPort);
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", _proxyPort);
            var ca = new X509CertificateParser().ReadCertificate(File.ReadAllBytes(Path.Combine(stub.DataDir, "ca.crt")));
            ServicePointManager.ServerCertificateValidationCallback = (s, cert, chain, errors) =>
            {
                // Only chain errors are tolerated, because the stub's CA is not in the machine
                // store. A name mismatch or a missing certificate rejects the connection.
                if ((errors & ~SslPolicyErrors.RemoteCertificateChainErrors) != 0) return false;
                // Verify throws when the server certificate was not signed by the CA key, and the
                // catch turns that into a rejection.
                try { new X509CertificateParser().ReadCertificate(cert.GetRawCertData()).Verify(ca.GetPublicKey()); return true; }
                catch { return false; }
            };
            var config = new ConfigService(stub.Logger);
            // Clearing SkipVersion keeps a version skipped by an earlier test from suppressing the
            // offer in the next one.
            config.WriteUpdateSetting("SkipVersion", "");
            _service = new UpdateService(stub.Logger, config);
        }

        public void Dispose()
        {
            WebRequest.DefaultWebProxy = _savedProxy;
            ServicePointManager.ServerCertificateValidationCallback = _savedCallback;
        }

        [Fact]
        public void NewerVersionIsOffered()
        {
            Serve("99.0.0", Sha256(Exe));

            var (called, offered) = Check(true);

            Assert.True(called);
            Assert.Equal("99.0.0", offered.Version);
            Assert.Equal(Sha256(Exe), offered.Sha256);
            Assert.Equal("Poprawki", offered.Notes);
        }

        [Fact]
        public void VersionNotNewerIsUpToDateOnTheTrayCheckAndSilentOtherwise()
        {
            // A version equal to the running one is not newer. A forced check still calls back
            // with null, and an unforced check does not call back at all.
            Serve(AppConstants.ModuleVersion, Sha256(Exe));

            var (called, offered) = Check(true);
            Assert.True(called);
            Assert.Null(offered);
            Assert.False(Check(false).called);
        }

        [Fact]
        public void SkippedVersionIsNotOfferedAgain()
        {
            Serve("99.0.0", Sha256(Exe));
            _service.SkipVersion("99.0.0");   // "Anuluj"

            // The skip is persisted to the ini file under the KSeF section, which is why later
            // checks see it.
            Assert.Equal("99.0.0", IniFileHelper.ReadValue("KSeF", "SkipVersion", "", Ini));
            var (called, offered) = Check(true);
            Assert.True(called);
            Assert.Null(offered);
        }

        [Fact]
        public void DownloadWhoseSha256DiffersIsRefused()
        {
            // The advertised hash is that of different bytes, so the served executable fails the
            // SHA-256 comparison.
            Serve("99.0.0", Sha256(Encoding.ASCII.GetBytes("other")));
            var (_, offered) = Check(true);
            // Only the SHA-256 mismatch branch deletes the downloaded file (here over a stale copy).
            string temp = Path.Combine(Path.GetTempPath(), "KSeF_Client_update_99.0.0.exe");
            // The stale file is written after the check and before the download, so its
            // disappearance shows the mismatch branch deleted it.
            File.WriteAllText(temp, "stale");

            Assert.False(_service.DownloadAndPrepareUpdate(offered));
            Assert.False(File.Exists(temp));
            // No replacement executable may be prepared beside the program when the hash is
            // refused.
            Assert.False(File.Exists(Path.Combine(System.Windows.Forms.Application.StartupPath, "KSeF_Client_new.exe")));
        }

        private (bool called, UpdateInfo offered) Check(bool force)
        {
            bool called = false;
            UpdateInfo offered = null;
            // Results are read as soon as this call returns, so the assertions rely on the
            // callback having run by then.
            _service.CheckForUpdatesAsync(info => { called = true; offered = info; }, force);
            return (called, offered);
        }

        /// <summary>version.json and the executable it names, in the stand-in's update directory.</summary>
        private void Serve(string version, string sha256)
        {
            string dir = Path.Combine(_stub.DataDir, "update");
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(Path.Combine(dir, "KSeF_Client.exe"), Exe);
            // The download URL is the update URL with version.json replaced by KSeF_Client.exe.
            // For example, .../update/version.json becomes .../update/KSeF_Client.exe, so the
            // download uses the same host and therefore the same tunnel.
            File.WriteAllText(Path.Combine(dir, "version.json"), "{\"version\":\"" + version + "\",\"url\":\"" +
                AppConstants.UpdateVersionUrl.Replace("version.json", "KSeF_Client.exe") +
                "\",\"sha256\":\"" + sha256 + "\",\"notes\":\"Poprawki\"}");
        }

        private static string Sha256(byte[] data)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>A proxy that answers only "CONNECT host:port" of the URL, tunnelling it to the target port.</summary>
        private static int StartTunnel(Uri url, int target)
        {
            // Port 0 lets the operating system choose a free port, which is read back from
            // LocalEndpoint on return.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Task.Run(async () =>
            {
                // The accept loop never ends, so the listener serves every later test in the
                // process.
                while (true)
                {
                    var client = await listener.AcceptTcpClientAsync();
                    _ = Task.Run(async () =>
                    {
                        using (client)
                        using (var server = new TcpClient())
                        {
                            var down = client.GetStream();
                            var head = new StringBuilder();
                            int b;
                            while (!head.ToString().EndsWith("\r\n\r\n") && (b = down.ReadByte()) >= 0) head.Append((char)b);
                            // For a URL on host h with port 443, the required prefix is "CONNECT
                            // h:443 ". The trailing space stops a longer port such as 4430 from
                            // matching.
                            bool allowed = head.ToString().StartsWith("CONNECT " + url.Host + ":" + url.Port + " ");
                            if (allowed) await server.ConnectAsync(IPAddress.Loopback, target);
                            byte[] answer = Encoding.ASCII.GetBytes(allowed ? "HTTP/1.1 200 Connection established\r\n\r\n" : "HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\n\r\n");
                            await down.WriteAsync(answer, 0, answer.Length);
                            // The tunnel ends when either copy direction finishes. Leaving the
                            // using blocks then disposes both sockets, which closes the other
                            // direction.
                            if (allowed)
                                await Task.WhenAny(down.CopyToAsync(server.GetStream()), server.GetStream().CopyToAsync(down));
                        }
                    });
                }
            });
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }
    }
}
