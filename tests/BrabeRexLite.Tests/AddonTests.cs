/*
 * Tests the add-on side of ClientEngine, AddonCatalog and AddonArchive against a TestCdn whose
 * Files map URLs to bytes. Each test builds zip archives in memory, publishes them through a
 * catalogue signed by that TestCdn, and then installs, updates or removes them under a game root.
 * The checks look at the AddOns folders and at the addons-state.json kept in the store. xUnit
 * builds a new instance for each test, so every test starts with its own cdn, root, store and
 * engine.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrabeRex.Lite.Tests
{
    /// <summary>
    /// Zip entries are "path" or "path=content"; a plain entry holds its file name.
    /// </summary>
    public class AddonTests
    {
        readonly TestCdn cdn = new TestCdn();
        /// <summary>
        /// The game root and the service store come from separate TestCdn.Folder() calls, so the
        /// state files the engine keeps never sit among the game files the tests inspect.
        /// </summary>
        readonly string root = TestCdn.Folder(), store = TestCdn.Folder();
        readonly ClientEngine engine;

        public AddonTests()
        {
            // Every download the engine starts goes through a DownloadClient bound to this test's
            // cdn, so only archives registered in cdn.Files can be fetched.
            engine = new ClientEngine(root, null, store, () => new DownloadClient(cdn));
        }

        /// <summary>
        /// For example, "Quest-1.0/Quest/core.lua=v1" makes the entry Quest-1.0/Quest/core.lua
        /// holding "v1", and "Quest/Quest.toc" makes Quest/Quest.toc holding "Quest.toc".
        /// </summary>
        static byte[] Zip(params string[] entries)
        {
            using (var memory = new MemoryStream())
            {
                // The archive is disposed before memory.ToArray() runs, because a ZipArchive
                // writes its central directory only on dispose; without that step the bytes would
                // not form a readable zip.
                using (var zip = new ZipArchive(memory, ZipArchiveMode.Create))
                    foreach (var entry in entries)
                        using (var writer = new StreamWriter(zip.CreateEntry(entry.Split('=')[0]).Open())) writer.Write(entry.Contains("=") ? entry.Split('=')[1] : Path.GetFileName(entry));
                return memory.ToArray();
            }
        }

        /// <summary>
        /// Publishes the archives as add-ons with the given folders and returns the catalogue as
        /// the launcher reads it.
        /// </summary>
        IReadOnlyList<AddonPackage> Catalog(params Tuple<string, byte[], string[], string[]>[] addons)
        {
            var list = new JArray();
            foreach (var addon in addons)
            {
                // The URL carries both the id and the archive's SHA-256, so two versions of one
                // add-on get different URLs and can both be registered on the same cdn.
                var url = "https://downloads.example/addons/" + addon.Item1 + TestCdn.Hash(addon.Item2) + ".zip";
                cdn.Files[url] = addon.Item2;
                // Every entry has version "1" and revision 1, so two catalogues for one id differ
                // only in archive hash, folders and removeFolders.
                list.Add(new JObject { ["id"] = addon.Item1, ["title"] = addon.Item1 + " title", ["version"] = "1", ["revision"] = 1, ["sha256"] = TestCdn.Hash(addon.Item2), ["url"] = url, ["folders"] = new JArray(addon.Item3), ["removeFolders"] = new JArray(addon.Item4) });
            }
            // The catalogue is signed with this cdn's key and loaded with its public key, so the
            // packages returned are the ones AddonCatalog accepted.
            return AddonCatalog.Load(cdn.Sign(new JObject { ["addons"] = list }), cdn.PublicKey);
        }

        string AddOns(string relative) { return Path.Combine(root, "Interface", "AddOns", relative); }

        [Fact]
        public async Task InstallUpdateAndRemove()
        {
            // The first archive wraps both folders in a Quest-1.0 directory, so installing it
            // shows that folders are found below a top-level wrapper.
            var first = Catalog(Tuple.Create("quest", Zip("Quest-1.0/Quest/Quest.toc", "Quest-1.0/Quest/core.lua=v1", "Quest-1.0/QuestOld/QuestOld.toc"), new[] { "Quest", "QuestOld" }, new string[0]))[0];
            Assert.Equal(UiText.Get("Не установлен"), engine.AddonStatus(first));
            await engine.ChangeAddonAsync(first, false, CancellationToken.None);
            Assert.Equal("v1", File.ReadAllText(AddOns("Quest/core.lua")));
            Assert.Equal(UiText.Get("Установлен"), engine.AddonStatus(first));
            // The state file records each installed add-on by id, together with the hash of the
            // archive it came from.
            var main = JObject.Parse(File.ReadAllText(Path.Combine(store, "main-compatibility", "addons-state.json")));
            Assert.Equal(first.Sha256, (string)main["addons"]["quest"]["archiveSha256"]);

            // The second archive has no wrapper, drops QuestOld from its folders and names it in
            // removeFolders.
            var second = Catalog(Tuple.Create("quest", Zip("Quest/Quest.toc", "Quest/core.lua=v2"), new[] { "Quest" }, new[] { "QuestOld" }))[0];
            // Quest.toc holds "Quest.toc" in both archives. Backdating it lets the check after the
            // update show that a file whose content did not change was not rewritten.
            File.SetLastWriteTimeUtc(AddOns("Quest/Quest.toc"), new DateTime(2020, 1, 1));
            Assert.Equal(UiText.Get("Есть обновление"), engine.AddonStatus(second));
            await engine.ChangeAddonAsync(second, false, CancellationToken.None);
            Assert.Equal("v2", File.ReadAllText(AddOns("Quest/core.lua")));
            // The unchanged toc is left as it was.
            Assert.Equal(new DateTime(2020, 1, 1), File.GetLastWriteTimeUtc(AddOns("Quest/Quest.toc")));
            // QuestOld is gone after the update because the new package lists it in removeFolders.
            Assert.False(Directory.Exists(AddOns("QuestOld")));

            // Config.wtf sits outside every add-on folder. It must survive the removal that
            // follows, which shows removal touches only the add-on's own folders.
            Directory.CreateDirectory(Path.Combine(root, "WTF"));
            File.WriteAllText(Path.Combine(root, "WTF", "Config.wtf"), "kept");
            await engine.ChangeAddonAsync(second, true, CancellationToken.None);
            Assert.False(Directory.Exists(AddOns("Quest")));
            Assert.Equal("kept", File.ReadAllText(Path.Combine(root, "WTF", "Config.wtf")));
            main = JObject.Parse(File.ReadAllText(Path.Combine(store, "main-compatibility", "addons-state.json")));
            // After removal the add-on's entry is dropped, which leaves the addons object empty.
            Assert.Empty((JObject)main["addons"]);
        }

        [Fact]
        public async Task AddonDroppedFromTheCatalogueCanOnlyBeRemoved()
        {
            var package = Catalog(Tuple.Create("map", Zip("Map/Map.toc"), new[] { "Map" }, new string[0]))[0];
            await engine.ChangeAddonAsync(package, false, CancellationToken.None);
            // Given an empty catalogue, RetiredAddons returns the installed add-on that the
            // catalogue no longer lists.
            var retired = engine.RetiredAddons(new AddonPackage[0]).Single();
            Assert.True(retired.Retired);
            // A retired package can't be installed again; passing false raises
            // InvalidDataException, while passing true, the removal, goes through.
            await Assert.ThrowsAsync<InvalidDataException>(() => engine.ChangeAddonAsync(retired, false, CancellationToken.None));
            await engine.ChangeAddonAsync(retired, true, CancellationToken.None);
            Assert.Empty(engine.RetiredAddons(new AddonPackage[0]));
            // A Map folder created by hand has no entry in the state file, so the package now
            // reports the manually-installed status, and the engine refuses to remove the folder
            // with an IOException.
            Directory.CreateDirectory(AddOns("Map"));
            Assert.Equal(UiText.Get("Установлен вручную"), engine.AddonStatus(package));
            await Assert.ThrowsAsync<IOException>(() => engine.ChangeAddonAsync(package, true, CancellationToken.None));
        }

        [Fact]
        public async Task FoldersOfAnotherAddonAreNotTouched()
        {
            // Add-on a already owns Lib, and add-on b's archive also brings a Lib folder.
            var packages = Catalog(Tuple.Create("a", Zip("Lib/Lib.toc"), new[] { "Lib" }, new string[0]), Tuple.Create("b", Zip("B/B.toc", "Lib/Lib.toc"), new[] { "B", "Lib" }, new string[0]));
            await engine.ChangeAddonAsync(packages[0], false, CancellationToken.None);
            // The conflict is detected before anything is written: the exception carries the
            // expected message and folder B never appears.
            var error = await Assert.ThrowsAsync<InvalidDataException>(() => engine.ChangeAddonAsync(packages[1], false, CancellationToken.None));
            Assert.Equal("Addon ownership conflict", error.Message);
            Assert.False(Directory.Exists(AddOns("B")));
        }

        [Fact]
        public void CatalogueAndArchivesAreChecked()
        {
            var signed = cdn.Sign(new JObject { ["addons"] = new JArray() });
            // The catalogue is signed by one TestCdn but checked with the public key of another,
            // so the signature check fails.
            Assert.Throws<InvalidDataException>(() => AddonCatalog.Load(signed, new TestCdn().PublicKey));
            var folder = TestCdn.Folder();
            var archive = Path.Combine(folder, "a.zip");
            var package = new AddonPackage { Folders = new[] { "A" }, RemoveFolders = new string[0] };
            File.WriteAllBytes(archive, Zip("A-1/A/A.toc"));
            // Sixty-four zeros is a well-formed hex hash that does not match the archive, so
            // extraction is refused before any folder is used.
            Assert.Throws<InvalidDataException>(() => AddonArchive.Extract(archive, new string('0', 64), package, Path.Combine(folder, "x1"), CancellationToken.None));
            // Extract returns, for each expected folder, where that folder was found after
            // extraction; here "A" maps to x2/A-1/A because of the A-1 wrapper.
            Assert.Equal(Path.Combine(folder, "x2", "A-1", "A"), AddonArchive.Extract(archive, TestCdn.Hash(File.ReadAllBytes(archive)), package, Path.Combine(folder, "x2"), CancellationToken.None)["A"]);
            File.WriteAllBytes(archive, Zip("B/B.toc"));
            // An archive that lacks the expected folder A is refused.
            Assert.Throws<InvalidDataException>(() => AddonArchive.Extract(archive, TestCdn.Hash(File.ReadAllBytes(archive)), package, Path.Combine(folder, "x3"), CancellationToken.None));
            // An entry whose path climbs out with ".." makes extraction fail, and no file appears
            // beside the extraction folder.
            File.WriteAllBytes(archive, Zip("A/A.toc", "../escaped.lua"));
            Assert.Throws<InvalidDataException>(() => AddonArchive.Extract(archive, TestCdn.Hash(File.ReadAllBytes(archive)), package, Path.Combine(folder, "x4"), CancellationToken.None));
            Assert.False(File.Exists(Path.Combine(folder, "escaped.lua")));
        }
    }
}
