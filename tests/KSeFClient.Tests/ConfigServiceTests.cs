/*
 * Checks that a NIP profile round-trips through the settings file under a section named by the NIP
 * without dashes. It also checks that a legacy section named with a dashed NIP is still read and
 * rewritten under the undashed name. The constructor deletes the settings file before each test,
 * so both start from an empty file. The "Files" collection keeps them apart from other tests that
 * use the same path.
 */
using System.IO;
using KSeFClient.Infrastructure;
using KSeFClient.Services;
using Xunit;

namespace KSeFClient.Tests
{
    [Collection("Files")]
    public class ConfigServiceTests
    {
        private const string Ini = @"C:\DALNEMEX\KSEF2027\ksef_config.ini";

        public ConfigServiceTests()
        {
            // The fixed program folder may not exist on a fresh machine; the settings file is
            // written inside it.
            Directory.CreateDirectory(@"C:\DALNEMEX\KSEF2027");
            if (File.Exists(Ini)) File.Delete(Ini);
        }

        [Fact]
        public void NipProfileIsSavedAndLoadedThroughTheIni()
        {
            var config = new ConfigService(AppState.Instance.Logger);
            // Saved under the dashed form; the profile is then loaded with the plain ten digits.
            config.SaveConfigForNIP("123-456-78-90", "tok-demo", "DEMO", "90", "1",
                @"C:\in", @"C:\out", @"C:\upo", "", "", "1", "30");

            var loaded = config.LoadConfigForNIP("1234567890");

            Assert.Equal("KSeF_1234567890", loaded["Section"]);
            Assert.Equal("DEMO", loaded["Environment"]);
            Assert.Equal("tok-demo", loaded["Token"]);
            Assert.Equal("90", loaded["SyncDays"]);
            Assert.Equal("30", loaded["AutoSyncIntervalMinutes"]);
            // GetTokenForEnv finds the token saved for DEMO under the normalised NIP.
            Assert.Equal("tok-demo", config.GetTokenForEnv("DEMO", "1234567890"));
            // After the save, LoadConfig reports this NIP as well.
            Assert.Equal("1234567890", config.LoadConfig()["NIP"]);
        }

        [Fact]
        public void LegacyDashedSectionIsReadAndMigrated()
        {
            // Only the dashed section exists, with a token under the plain Token key and no
            // environment suffix.
            File.WriteAllText(Ini, "[KSeF_123-456-78-90]\r\nNIP=123-456-78-90\r\nToken=legacy-token\r\nEnvironment=PROD\r\n");
            var config = new ConfigService(AppState.Instance.Logger);

            var loaded = config.LoadConfigForNIP("1234567890");

            Assert.Equal("1234567890", loaded["NIP"]);
            // Reading gives the legacy token as Token_PROD, taken from the section's Environment
            // value.
            Assert.Equal("legacy-token", loaded["Token_PROD"]);
            // The undashed section is written with the token and NIP, so later reads no longer
            // need the dashed one.
            Assert.Equal("legacy-token", IniFileHelper.ReadValue("KSeF_1234567890", "Token", "", Ini));
            Assert.Equal("1234567890", IniFileHelper.ReadValue("KSeF_1234567890", "NIP", "", Ini));
        }
    }
}
