/*
 * Tests Core's file handling against real folders. It covers settings saved and reloaded, an older
 * JSON settings file taken over, game config rewriting with a backup and value checks, locale and
 * path validation, the manifest-based file check, the remembered login and the trimmed error log.
 * CoreTest gives each test instance a fresh temporary Root, points XDG_DATA_HOME at its data
 * folder before Core is built and puts the client folder under it, then deletes the whole tree in
 * Dispose. Where a test must see what reached disk, it reads through a second Core rather than the
 * one it wrote with.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Threading.Tasks;
using Xunit;

// Core's data folder comes from the process environment and the file check reads beside the
// launcher, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Meltalor.Tests
{
    /// <summary>
    /// Gives each test its own data folder (XDG_DATA_HOME, which Core's data folder follows under
    /// Mono) and client folder, in a temporary folder removed afterwards.
    /// </summary>
    public abstract class CoreTest : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, and the "N" format gives 32 hex digits with
        /// no dashes, so every test gets its own folder.
        /// </summary>
        protected readonly string Root = Path.Combine(Path.GetTempPath(), "launcher-tests-" + Guid.NewGuid().ToString("N"));
        protected readonly Core Core;

        protected CoreTest()
        {
            // Set before the first Core is built so that Core picks up this test's data folder.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
            Core = NewCore();
        }

        /// <summary>
        /// Sets ClientPath in memory only; nothing is saved here.
        /// </summary>
        protected Core NewCore()
        {
            var core = new Core();
            core.Settings.ClientPath = Path.Combine(Root, "client");
            return core;
        }

        protected string Client(string relative)
        {
            return Path.Combine(Root, "client", relative);
        }

        /// <summary>
        /// SecureString has no constructor that takes a string, so the text is appended one
        /// character at a time.
        /// </summary>
        protected static SecureString Secure(string text)
        {
            var secret = new SecureString();
            foreach (var c in text) secret.AppendChar(c);
            return secret;
        }

        public virtual void Dispose()
        {
            // Deletes the data and client folders together, recursively.
            Directory.Delete(Root, true);
        }
    }

    public sealed class CoreTests : CoreTest
    {
        /// <summary>
        /// The manifest sits beside the launcher rather than under Root, so all tests share it and
        /// Dispose removes it.
        /// </summary>
        private string ManifestPath { get { return Path.Combine(Core.BasePath, "client-manifest.json"); } }

        [Fact]
        public void SettingsComeBackButEndpointsStayBuiltIn()
        {
            Core.Settings.Language = "de"; Core.Settings.Channel = 3; Core.Settings.Motion = false;
            // The endpoints and the certificate pin are also changed and saved, yet the reloaded
            // Core must show the SettingsData defaults for them. Language, channel 3, motion off
            // and the client path come back as saved.
            Core.Settings.ApiUrl = "https://elsewhere.example"; Core.Settings.CertificateSha256 = "00";
            Core.Settings.ServerIp = "elsewhere.example"; Core.Settings.AuthPort = 1;
            Core.Save();
            var read = new Core().Settings;
            var defaults = new SettingsData();
            Assert.Equal(new object[] { "de", 3, false, Core.Settings.ClientPath }, new object[] { read.Language, read.Channel, read.Motion, read.ClientPath });
            Assert.Equal(new object[] { defaults.ApiUrl, defaults.CertificateSha256, defaults.ServerIp, defaults.AuthPort },
                new object[] { read.ApiUrl, read.CertificateSha256, read.ServerIp, read.AuthPort });
        }

        [Fact]
        public void LegacyLauncherJsonMovesIntoSettingsWithChannelClamped()
        {
            // Channel 9 in the old file comes back as 1, and the old file is gone once
            // settings.dat exists.
            File.WriteAllText(Core.DataFile("launcher.json"), "{\"Language\":\"pl\",\"Channel\":9}");
            var read = new Core();
            Assert.False(File.Exists(Core.DataFile("launcher.json")));
            Assert.True(File.Exists(Core.DataFile("settings.dat")));
            Assert.Equal("pl", read.Settings.Language);
            Assert.Equal(1, read.Settings.Channel);
        }

        [Fact]
        public void GameSettingsRewriteEveryRepeatedKeyAndKeepABackup()
        {
            var config = Client("config/metin2.cfg");
            Directory.CreateDirectory(Path.GetDirectoryName(config));
            // WIDTH appears twice. After the write, both WIDTH lines carry 1920, HEIGHT becomes
            // 1080 in place and the new GAMMA key is appended at the end. ReadAllLines drops line
            // endings, so only the backup check pins the original CRLF text.
            File.WriteAllText(config, "WIDTH\t800\r\nHEIGHT\t600\r\nWIDTH\t640\r\n");
            Core.WriteGameSettings(new Dictionary<string, string> { { "WIDTH", "1920" }, { "HEIGHT", "1080" }, { "GAMMA", "2.5" } });
            var values = Core.ReadGameSettings();
            Assert.Equal(new[] { "1920", "1080", "2.5" }, new[] { values["WIDTH"], values["HEIGHT"], values["GAMMA"] });
            Assert.Equal(new[] { "WIDTH\t1920", "HEIGHT\t1080", "WIDTH\t1920", "GAMMA\t2.5" }, File.ReadAllLines(config));
            Assert.Equal("WIDTH\t800\r\nHEIGHT\t600\r\nWIDTH\t640\r\n", File.ReadAllText(config + ".launcher-backup"));
            // A non-numeric width is refused with an IOException whose message is invalid_setting.
            var refused = Assert.Throws<IOException>(() => Core.WriteGameSettings(new Dictionary<string, string> { { "WIDTH", "80a" } }));
            Assert.Equal("invalid_setting", refused.Message);
        }

        [Fact]
        public void LocaleIsWrittenOnlyForListedCodes()
        {
            Core.Settings.Language = "de";
            // The locale file holds just the code, with no line ending; a code outside the list
            // fails with invalid_locale.
            Core.WriteLocale();
            Assert.Equal("de", File.ReadAllText(Client("config/locale.cfg")));
            Core.Settings.Language = "xx";
            Assert.Equal("invalid_locale", Assert.Throws<IOException>(() => Core.WriteLocale()).Message);
        }

        /// <summary>
        /// A parent-folder step, a rooted path and a path with a colon must each be refused as
        /// invalid_path.
        /// </summary>
        [Theory]
        [InlineData("../x")]
        [InlineData("/etc/passwd")]
        [InlineData("a:b")]
        public void ClientFileRefusesPathsOutsideTheClient(string path)
        {
            Assert.Equal("invalid_path", Assert.Throws<IOException>(() => Core.ClientFile(path)).Message);
        }

        [Fact]
        public async Task CheckReportsMissingAndChangedFiles()
        {
            // same.txt matches its entry. changed.txt has the listed size of 5 but another hash,
            // so it counts as changed, which shows the check compares content and not just length.
            // The folder of sub/missing.txt is never created.
            Directory.CreateDirectory(Client(""));
            File.WriteAllText(Client("same.txt"), "alpha");
            File.WriteAllText(Client("changed.txt"), "gamma");
            var manifest = new FileManifest();
            manifest.files.Add(new ManifestEntry { path = "same.txt", size = 5, sha256 = Sha256("alpha") });
            manifest.files.Add(new ManifestEntry { path = "changed.txt", size = 5, sha256 = Sha256("delta") });
            manifest.files.Add(new ManifestEntry { path = "sub/missing.txt", size = 4, sha256 = Sha256("beta") });
            File.WriteAllText(ManifestPath, Core.Json.Serialize(manifest));
            var result = await Core.Check(new Progress<string>());
            Assert.Equal(3, result.Checked);
            Assert.Equal(new[] { "sub/missing.txt" }, result.Missing);
            Assert.Equal(new[] { "changed.txt" }, result.Changed);
            // A manifest whose file list is empty fails with the code manifest_missing.
            File.WriteAllText(ManifestPath, "{\"files\":[]}");
            Assert.Equal("manifest_missing", (await Assert.ThrowsAsync<ApiException>(() => Core.Check(new Progress<string>()))).Code);
        }

        [Fact]
        public void RememberedLoginComesBackUntilForgotten()
        {
            // Written by one Core and read by a new one, so the login has to survive on disk;
            // after ForgetRememberedLogin a new Core finds nothing.
            Core.RememberLogin("hero", Secure("s3cret"));
            string user;
            SecureString password;
            Assert.True(NewCore().LoadRememberedLogin(out user, out password));
            Assert.Equal("hero", user);
            Assert.Equal("s3cret", Core.Plain(password));
            Core.ForgetRememberedLogin();
            Assert.False(NewCore().LoadRememberedLogin(out user, out password));
        }

        [Fact]
        public void ErrorLogAppendsAndKeepsTheLast40000CharactersPast60000()
        {
            Core.AppendErrorLog("first\n");
            Core.AppendErrorLog("second\n");
            Assert.Equal("first\nsecond\n", Core.ReadSecret(Core.DataFile("launcher.log")));
            // The 13 characters of the first two entries plus 60000 x's pass 60000. The expected
            // result is 40000 x's followed by "last\n", 40005 characters in all, so the cut drops
            // the first 20013 characters and keeps the newest entry whole.
            Core.AppendErrorLog(new string('x', 60000));
            Core.AppendErrorLog("last\n");
            var log = Core.ReadSecret(Core.DataFile("launcher.log"));
            Assert.Equal(40005, log.Length);
            Assert.Equal(new string('x', 40000) + "last\n", log);
        }

        /// <summary>
        /// Lowercase hex of the UTF-8 bytes, the form used by the manifest here and the update
        /// lists in ServiceTests.
        /// </summary>
        internal static string Sha256(string text)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
        }

        public override void Dispose()
        {
            // File.Delete does nothing when the file is absent, so tests that never wrote a
            // manifest pass through here too.
            File.Delete(ManifestPath);
            base.Dispose();
        }
    }
}
