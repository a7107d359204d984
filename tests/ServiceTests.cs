/*
 * Runs Core against local game services on loopback. GameServices answers the HTTPS login API for
 * one account and serves a folder over HTTP, and the constructor points Core's endpoints and
 * certificate pin at them. Publish writes files and an update list into that folder. The tests
 * then drive Core's Api, Update, Launch and SelfUpdate and check the error codes and what ends up
 * in the client folder. The launch tests copy a client executable built next to the tests into the
 * client folder and look for the log it writes when it starts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Meltalor.Stubs;
using Xunit;

namespace Meltalor.Tests
{
    /// <summary>
    /// Log in, update, play and self-update through Core against the stand-in of the game's web
    /// services and the stand-in game client in stubs/.
    /// </summary>
    public sealed class ServiceTests : CoreTest
    {
        private readonly GameServices services;
        private readonly string served;
        /// <summary>
        /// Progress objects without a handler give Core somewhere to report, and the reports go
        /// nowhere.
        /// </summary>
        private readonly Progress<string> status = new Progress<string>();
        private readonly Progress<double> percent = new Progress<double>();

        public ServiceTests()
        {
            served = Path.Combine(Root, "served");
            Directory.CreateDirectory(served);
            services = new GameServices(served, new Dictionary<string, string> { { "hero", "s3cret" } });
            // Core resets the endpoints and the pin when it is built, so they are set afterwards.
            Core.Settings.ApiUrl = services.ApiUrl;
            // The pin is the SHA-256 of the served certificate's raw data, as uppercase hex
            // without dashes.
            Core.Settings.CertificateSha256 = services.CertificateSha256;
            Core.Settings.UpdateUrl = services.FilesUrl + "/update.txt";
            Core.Settings.DownloadUrl = services.FilesUrl + "/files/";
        }

        /// <summary>Serves the files under files/ and an update list of version 7 naming them.</summary>
        private void Publish(Dictionary<string, string> files, string keep = null)
        {
            // Each file line holds the file's lowercase SHA-256, its length, "keep" or "-", then
            // the path. The path comes last, so it may contain spaces; game.dat with "data" gives
            // its hash, then "4 - game.dat". The lengths are string lengths, which equal byte
            // counts for these ASCII contents.
            var list = new StringBuilder("version 7\n");
            foreach (var file in files)
            {
                var path = Path.Combine(served, "files", file.Key);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, file.Value);
                list.Append(CoreTests.Sha256(file.Value) + " " + file.Value.Length + " " + (file.Key == keep ? "keep" : "-") + " " + file.Key + "\n");
            }
            File.WriteAllText(Path.Combine(served, "update.txt"), list.ToString());
        }

        [Fact]
        public async Task LogInGivesATokenThatTheServiceAccepts()
        {
            var reply = await Core.Api("/api/login", new Dictionary<string, string> { { "user", "hero" }, { "password", "s3cret" } });
            Core.Token = (string)reply["token"];
            Assert.Equal("hero", (await Core.Api("/api/me"))["user"]);
            Core.Token = "";
            // The expected code is the "error" field of the service's 401 reply, which Api
            // surfaces as ApiException.Code.
            var wrong = await Assert.ThrowsAsync<ApiException>(() => Core.Api("/api/login", new Dictionary<string, string> { { "user", "hero" }, { "password", "wrong" } }));
            Assert.Equal("invalid_login", wrong.Code);
            // With a pin that does not match the served certificate, the call fails with
            // service_unavailable.
            Core.Settings.CertificateSha256 = new string('0', 64);
            Assert.Equal("service_unavailable", (await Assert.ThrowsAsync<ApiException>(() => Core.Api("/api/me"))).Code);
        }

        [Fact]
        public async Task UpdateInstallsThenFetchesOnlyChangedFilesAndNeverReplacesKeep()
        {
            // The set includes a name with a space and two nested paths, and config/user.cfg is
            // published as keep.
            var files = new Dictionary<string, string> { { "game.dat", "data" }, { "my config.txt", "spaces" }, { "pack/one.pak", "pack" }, { "config/user.cfg", "defaults" } };
            Publish(files, "config/user.cfg");
            var first = await Core.Update(status, percent, false);
            // The first update reports every file as missing, in published order, and takes
            // ClientVersion from the list's version line.
            Assert.Equal(files.Keys, first.Missing);
            Assert.All(files, file => Assert.Equal(file.Value, File.ReadAllText(Client(file.Key))));
            Assert.Equal("7", Core.ClientVersion);
            // Both files are altered locally; only the one not marked keep is listed as changed
            // and restored, and the keep file stays as the user wrote it.
            File.WriteAllText(Client("pack/one.pak"), "broken");
            File.WriteAllText(Client("config/user.cfg"), "mine");
            var second = await Core.Update(status, percent, false);
            Assert.Empty(second.Missing);
            Assert.Equal(new[] { "pack/one.pak" }, second.Changed);
            Assert.Equal("pack", File.ReadAllText(Client("pack/one.pak")));
            Assert.Equal("mine", File.ReadAllText(Client("config/user.cfg")));
        }

        [Fact]
        public async Task ReinstallFetchesEveryFileButTheKeepOnes()
        {
            Publish(new Dictionary<string, string> { { "game.dat", "data" }, { "config/user.cfg", "defaults" } }, "config/user.cfg");
            await Core.Update(status, percent, false);
            // After a normal install, reinstall lists game.dat as changed even though it matches,
            // and leaves the keep file out of both lists.
            var again = await Core.Update(status, percent, true, true);
            Assert.Equal(new[] { "game.dat" }, again.Changed);
            Assert.Empty(again.Missing);
        }

        [Fact]
        public async Task RepairHashesAFileThatTheCacheStillTrusts()
        {
            Publish(new Dictionary<string, string> { { "game.dat", "data" } });
            await Core.Update(status, percent, false);
            // Same length and time: the incremental update trusts its cached hash, Repair does not.
            var written = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // The update right after this stores the file's state with the fixed time. The rewrite
            // below keeps the length at 4 characters and restores that time, so only the content
            // differs.
            File.SetLastWriteTimeUtc(Client("game.dat"), written);
            await Core.Update(status, percent, false);
            File.WriteAllText(Client("game.dat"), "DATA");
            File.SetLastWriteTimeUtc(Client("game.dat"), written);
            Assert.Empty((await Core.Update(status, percent, false)).Changed);
            Assert.Equal(new[] { "game.dat" }, (await Core.Update(status, percent, true)).Changed);
            Assert.Equal("data", File.ReadAllText(Client("game.dat")));
        }

        [Fact]
        public async Task PausedUpdateReplacesNothingUntilResumed()
        {
            Publish(new Dictionary<string, string> { { "game.dat", "data" } });
            // Paused before Update starts: after a second the task is still running and nothing
            // has been written, and clearing Paused lets it finish. The check depends on timing.
            Core.Paused = true;
            var update = Core.Update(status, percent, false);
            await Task.Delay(1000);
            Assert.False(update.IsCompleted);
            Assert.False(File.Exists(Client("game.dat")));
            Core.Paused = false;
            await update;
            Assert.Equal("data", File.ReadAllText(Client("game.dat")));
        }

        [Fact]
        public async Task CorruptDownloadLeavesTheOldFile()
        {
            Publish(new Dictionary<string, string> { { "game.dat", "data" } });
            await Core.Update(status, percent, false);
            // The list now carries the hash of "new data", but the served file holds "tampered",
            // also 8 characters, so only the hash tells them apart. The update fails with
            // download_corrupt and the installed file keeps its old content.
            Publish(new Dictionary<string, string> { { "game.dat", "new data" } });
            File.WriteAllText(Path.Combine(served, "files", "game.dat"), "tampered");
            Assert.Equal("download_corrupt", (await Assert.ThrowsAsync<ApiException>(() => Core.Update(status, percent, false))).Code);
            Assert.Equal("data", File.ReadAllText(Client("game.dat")));
        }

        [Fact]
        public async Task PlayWithoutSessionStartsTheClientFromItsFolder()
        {
            // With no token set, Launch writes the locale cz and starts the client without handing
            // over a login, so the client's log holds only its start line. The loop polls every
            // 100 ms for up to 30 seconds because the client runs as a separate process.
            InstallClient();
            await Core.Launch();
            Assert.Equal("cz", File.ReadAllText(Client("config/locale.cfg")));
            var log = Client("client-stand-in.log");
            for (var waited = 0; !File.Exists(log) && waited < 30000; waited += 100) Thread.Sleep(100);
            Assert.Equal("started\n", File.ReadAllText(log));
        }

        [Fact]
        public async Task PlayStartsNothingWithoutClientOrWithARejectedToken()
        {
            // Without a client executable, Launch fails with client_missing. With a token the
            // service never issued, it fails with invalid_token, and the one-second wait below
            // checks that no client was started late.
            Assert.Equal("client_missing", (await Assert.ThrowsAsync<ApiException>(() => Core.Launch())).Code);
            InstallClient();
            Core.Token = "not-issued";
            Core.GamePassword = Secure("s3cret");
            Assert.Equal("invalid_token", (await Assert.ThrowsAsync<ApiException>(() => Core.Launch())).Code);
            Thread.Sleep(1000);
            Assert.False(File.Exists(Client("client-stand-in.log")));
        }

        [Fact]
        public async Task SelfUpdateSkipsWithoutLauncherLineOrInACheckout()
        {
            Publish(new Dictionary<string, string> { { "game.dat", "data" } });
            // The published list has no launcher line, so SelfUpdate returns false.
            Assert.False(await Core.SelfUpdate(status));
            // With a "source" folder beside the launcher it returns before the list is read, so an
            // unreachable list does not matter.
            var source = Path.Combine(Core.BasePath, "source");
            // The source folder sits beside the launcher, outside Root, so the finally removes it
            // even if the assertion fails.
            Directory.CreateDirectory(source);
            try
            {
                Core.Settings.UpdateUrl = services.FilesUrl + "/missing.txt";
                Assert.False(await Core.SelfUpdate(status));
            }
            finally { Directory.Delete(source); }
        }

        /// <summary>Copies the stand-in game client, built beside the tests, into the client folder.</summary>
        private void InstallClient()
        {
            Directory.CreateDirectory(Client(""));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Metin2.exe"), Client("Metin2.exe"));
        }

        public override void Dispose()
        {
            // Stopping the listeners ends their accept loops before base.Dispose deletes the
            // served folder.
            services.Dispose();
            base.Dispose();
        }
    }
}
