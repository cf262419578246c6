/*
 * Tests the self-update path of the Lite launcher against a TestCdn serving a signed update.json
 * and the exe it points to. Publish writes both into the fake CDN and builds an updater wired to
 * that handler. Prepare downloads only a newer version and reports progress, and Install refuses a
 * build that is not newer.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrabeRex.Lite.Tests
{
    public class UpdaterTests
    {
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own CDN, key and folder.
        /// </summary>
        readonly TestCdn cdn = new TestCdn();
        readonly string folder = TestCdn.Folder();
        readonly byte[] exe = { 77, 90, 1, 2, 3 };

        LiteUpdater Publish(string version)
        {
            cdn.Files["https://downloads.example/lite/BrabeRexLite.exe"] = exe;
            // The manifest's size and hash are taken from the same bytes that are served, so
            // verification passes.
            cdn.Files["https://launcher.example/lite/update.json"] = System.Text.Encoding.UTF8.GetBytes(cdn.Sign(new JObject { ["version"] = version, ["url"] = "https://downloads.example/lite/BrabeRexLite.exe", ["size"] = exe.Length, ["sha256"] = TestCdn.Hash(exe) }));
            return new LiteUpdater(cdn.PublicKey, folder, () => cdn);
        }

        [Fact]
        public async Task NewerVersionIsDownloaded()
        {
            var progress = new System.Collections.Generic.List<string>();
            Assert.True(await Publish("1.0.3").Prepare(CancellationToken.None, progress.Add));
            Assert.Equal(exe, File.ReadAllBytes(Path.Combine(folder, "BrabeRexLite-1.0.3.exe")));
            // The last progress message shows the version and bytes received out of the total,
            // here 5 of 5.
            Assert.Equal(UiText.Get("Обновление Lite: ") + "1.0.3 — 5 / 5", progress[progress.Count - 1]);
        }

        [Fact]
        public async Task SameVersionOrNoChannelDownloadsNothing()
        {
            Assert.Equal("1.0.2", LiteUpdater.CurrentVersion);
            // The published version equals the current one, so no download is attempted and the
            // exe URL is never requested.
            Assert.False(await Publish("1.0.2").Prepare(CancellationToken.None, null));
            Assert.DoesNotContain(cdn.Requests, request => request.Contains("BrabeRexLite.exe"));
            cdn.Files.Clear();
            // With update.json gone, the 404 is reported as an error rather than as "no update".
            var error = await Assert.ThrowsAsync<InvalidDataException>(() => new LiteUpdater(cdn.PublicKey, folder, () => cdn).Prepare(CancellationToken.None, null));
            Assert.Contains("404", error.Message);
        }

        [Fact]
        public void UpdateNotNewerThanTheInstalledExeIsRefused()
        {
            var installed = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BrabeRexLite.exe");
            var before = File.ReadAllBytes(installed);
            var error = Assert.Throws<InvalidDataException>(() => LiteUpdater.Install(int.MaxValue, installed));
            Assert.Equal(UiText.Get("Обновление не новее установленной версии Lite."), error.Message);
            // The installed exe must be left byte-for-byte unchanged after the refusal.
            Assert.Equal(before, File.ReadAllBytes(installed));
        }
    }
}
