/*
 * Tests ClientEngine's game side against a TestCdn. The constructor publishes a signed manifest of
 * three files, each with its size and hash: Wow.exe, a shared patch and a ruRU locale archive. The
 * manifest also lists two retired paths. The tests cover inspection, resumable updates, launch,
 * WTF restore, moving legacy service data, transaction recovery and store leases, checking files
 * under each test's own root and store.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrabeRex.Lite.Tests
{
    public class GameTests
    {
        readonly TestCdn cdn = new TestCdn();
        readonly string root = TestCdn.Folder(), store = TestCdn.Folder();
        /// <summary>
        /// The real Wow.exe built beside the tests is published, because the launch test starts it
        /// and then expects it to append a line to launches.txt.
        /// </summary>
        readonly byte[] wow = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Wow.exe"));
        readonly byte[] patch = Encoding.ASCII.GetBytes("shared patch C");
        readonly byte[] locale = Encoding.ASCII.GetBytes("ruRU locale");
        readonly GameManifest manifest;
        readonly ClientEngine engine;

        public GameTests()
        {
            var files = new JArray();
            foreach (var file in new[] { Tuple.Create("Wow.exe", wow), Tuple.Create("Data/patch-C.mpq", patch), Tuple.Create("Data/ruRU/locale-ruRU.MPQ", locale) })
            {
                files.Add(new JObject { ["path"] = file.Item1, ["size"] = file.Item2.Length, ["sha256"] = TestCdn.Hash(file.Item2) });
                // Each manifest path is served at downloads.example plus that path, which is the
                // form the Requests entries take in the assertions.
                cdn.Files["https://downloads.example/" + file.Item1] = file.Item2;
            }
            // The retired list names the old ruRU patch and old.mpq. Both are files that an update
            // is expected to move or delete.
            manifest = GameManifest.Load(cdn.Sign(new JObject { ["version"] = "3.3.5", ["files"] = files, ["retired"] = new JArray("Data/ruRU/patch-ruRU-C.mpq", "Data/ruRU/old.mpq") }), cdn.PublicKey);
            engine = new ClientEngine(root, null, store, () => new DownloadClient(cdn));
        }

        void Write(string relative, byte[] data)
        {
            var path = Path.Combine(root, relative);
            // Parent folders are created first, so a test can write nested paths such as Data/ruRU
            // directly.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, data);
        }

        [Fact]
        public async Task CheckCountsWhatIsLeftToDownload()
        {
            // The retired ruRU patch holds exactly the bytes of the new shared patch, so it can be
            // reused instead of downloaded.
            Write("Data/ruRU/patch-ruRU-C.mpq", patch);
            Directory.CreateDirectory(Path.Combine(store, "downloads"));
            // A part file is named by the file's SHA-256 in the store's downloads folder; here it
            // holds the first 100 bytes of Wow.exe.
            File.WriteAllBytes(Path.Combine(store, "downloads", TestCdn.Hash(wow) + ".part"), wow.Take(100).ToArray());
            var inspection = await engine.InspectGameAsync(manifest, CancellationToken.None);
            Assert.True(inspection.NeedsUpdate);
            // The retired twin of patch-C is moved in, and a hundred bytes of Wow.exe are resumed.
            Assert.Equal(wow.Length - 100 + locale.Length, inspection.DownloadBytes);
        }

        [Fact]
        public async Task InstallResumesMovesTheRetiredPatchAndDeletesRetiredFiles()
        {
            Write("Data/ruRU/patch-ruRU-C.mpq", patch);
            Write("Data/ruRU/old.mpq", new byte[] { 1 });
            Directory.CreateDirectory(Path.Combine(store, "downloads"));
            File.WriteAllBytes(Path.Combine(store, "downloads", TestCdn.Hash(wow) + ".part"), wow.Take(100).ToArray());
            await engine.UpdateGameAsync(manifest, false, CancellationToken.None);
            Assert.Equal(wow, File.ReadAllBytes(Path.Combine(root, "Wow.exe")));
            Assert.Equal(patch, File.ReadAllBytes(Path.Combine(root, "Data/patch-C.mpq")));
            Assert.False(File.Exists(Path.Combine(root, "Data/ruRU/patch-ruRU-C.mpq")));
            Assert.False(File.Exists(Path.Combine(root, "Data/ruRU/old.mpq")));
            // The patch is never requested because it is taken from the retired twin, and Wow.exe
            // resumes at byte 100.
            Assert.Equal(new[] { "GET https://downloads.example/Wow.exe from 100", "GET https://downloads.example/Data/ruRU/locale-ruRU.MPQ" }, cdn.Requests);
            // The hash cache holds one entry for each of the three manifest files.
            Assert.Equal(3, JObject.Parse(File.ReadAllText(Path.Combine(store, "hash-cache.json"))).Count);
            Assert.False((await engine.InspectGameAsync(manifest, CancellationToken.None)).NeedsUpdate);
        }

        [Fact]
        public async Task FullCheckHashesFilesTheCacheTrusts()
        {
            // Whole seconds, since Mono sets write times no finer than that.
            var path = Path.Combine(root, "Data/patch-C.mpq");
            var written = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            await engine.UpdateGameAsync(manifest, false, CancellationToken.None);
            // The quick updates trust a file whose cached size and write time still match. The
            // second update runs after the file is backdated, so that it sees the backdated time.
            File.SetLastWriteTimeUtc(path, written);
            await engine.UpdateGameAsync(manifest, false, CancellationToken.None);
            // "shared patch X" has the same 14-byte length as the real patch, and the write time
            // is reset to the same value, so size and time both still match.
            File.WriteAllBytes(path, Encoding.ASCII.GetBytes("shared patch X"));
            File.SetLastWriteTimeUtc(path, written);
            await engine.UpdateGameAsync(manifest, false, CancellationToken.None);
            // The altered file survives a quick update because only its size and time are
            // compared; the full update at the next step hashes it and downloads the patch again.
            Assert.NotEqual(patch, File.ReadAllBytes(path));
            await engine.UpdateGameAsync(manifest, true, CancellationToken.None);
            Assert.Equal(patch, File.ReadAllBytes(path));
        }

        [Fact]
        public async Task PlayClearsCacheSetsTheLanguageAndStartsTheGame()
        {
            // Before anything is installed, PlayAsync reports that an update is needed and starts
            // no game, so no launches.txt appears.
            Assert.True((await engine.PlayAsync(manifest, CancellationToken.None, null, true, "ruRU")).NeedsUpdate);
            Assert.False(File.Exists(Path.Combine(root, "launches.txt")));
            await engine.UpdateGameAsync(manifest, false, CancellationToken.None);
            Write("Cache/WDB/creaturecache.wdb", new byte[] { 1 });
            // The existing Config.wtf selects enGB; after play only the locale line is expected to
            // change, to ruRU, with the other lines and CRLF endings kept.
            Write("WTF/Config.wtf", Encoding.ASCII.GetBytes("SET gxResolution \"800x600\"\r\nSET locale \"enGB\"\r\n"));
            await engine.PlayAsync(manifest, CancellationToken.None, null, true, "ruRU");
            var launches = Path.Combine(root, "launches.txt");
            // The loop waits up to 300 × 100 ms = 30 s for launches.txt to appear and for no Wow
            // process to remain, since the game runs on its own.
            for (int i = 0; i < 300 && (!File.Exists(launches) || Process.GetProcessesByName("Wow").Length > 0); i++) Thread.Sleep(100);
            Assert.False(File.Exists(Path.Combine(root, "Cache/WDB/creaturecache.wdb")));
            Assert.Equal("SET gxResolution \"800x600\"\r\nSET locale \"ruRU\"\r\n", File.ReadAllText(Path.Combine(root, "WTF/Config.wtf")));
            // The launched Wow.exe records the locale from Config.wtf and the realmlist from
            // Data/ruRU/realmlist.wtf, so this line shows the engine wrote both before starting
            // it.
            Assert.EndsWith("locale=ruRU realmlist=set realmlist logon.braberex.ru", File.ReadAllText(launches).Trim());
        }

        [Fact]
        public void RestoreWtfPutsTheSnapshotBackExactly()
        {
            Write("WTF/Config.wtf", new byte[] { 1 });
            Write("WTF/Account/extra.txt", new byte[] { 2 });
            Write("WTF_backups/snapshot/Config.wtf", new byte[] { 3 });
            // Restoring replaces WTF with the snapshot exactly: changed files get the snapshot's
            // bytes, and files missing from the snapshot, such as Account/extra.txt, are deleted.
            engine.RestoreWtf(Path.Combine(root, "WTF_backups", "snapshot"), CancellationToken.None);
            Assert.Equal(new byte[] { 3 }, File.ReadAllBytes(Path.Combine(root, "WTF/Config.wtf")));
            Assert.False(File.Exists(Path.Combine(root, "WTF/Account/extra.txt")));
            // WTF itself can't serve as the snapshot to restore from.
            Assert.Throws<InvalidDataException>(() => engine.RestoreWtf(Path.Combine(root, "WTF"), CancellationToken.None));
        }

        [Fact]
        public async Task LegacyServiceDataIsMovedIntoTheStore()
        {
            // The legacy download sits in .braberex-lite under the game root, named by the locale
            // archive's hash.
            Write(".braberex-lite/downloads/" + TestCdn.Hash(locale), locale);
            Write(".braberex-lite/hash-cache.json", Encoding.ASCII.GetBytes("{}"));
            Directory.CreateDirectory(store);
            // The store already has a hash cache, and that one must win over the legacy copy.
            File.WriteAllText(Path.Combine(store, "hash-cache.json"), "{\"kept\":{}}");
            var moved = new System.Collections.Generic.List<string>();
            LegacyStorage.Move(root, store, CancellationToken.None, moved.Add, false);
            // The callback receives one progress line for each moved download, naming the file by
            // its hash.
            Assert.Equal(new[] { UiText.Get("Перенос старых служебных данных: ") + TestCdn.Hash(locale) }, moved);
            Assert.Equal("{\"kept\":{}}", File.ReadAllText(Path.Combine(store, "hash-cache.json")));
            Assert.False(Directory.Exists(Path.Combine(root, ".braberex-lite")));
            await engine.UpdateGameAsync(manifest, false, CancellationToken.None);
            // After the move the locale archive is taken from the moved download, so the update
            // never requests it from the cdn.
            Assert.DoesNotContain(cdn.Requests, request => request.Contains("locale-ruRU"));
        }

        [Fact]
        public void InterruptedTransactionIsRolledBack()
        {
            Write("Wow.exe", new byte[] { 1 });
            var replacement = Path.Combine(store, "new.exe");
            File.WriteAllBytes(replacement, wow);
            // The stage callback throws once a stage starting with "applied:" is reported. Apply
            // then stops after the new Wow.exe is in place but before the transaction completes.
            var transaction = new FileTransaction(root, Path.Combine(store, "game"), ClientLease.CheckProcesses, stage => { if (stage.StartsWith("applied:")) throw new IOException("power loss"); }, true);
            Assert.Throws<IOException>(() => transaction.Apply(new[] { new FileChange { Path = "Wow.exe", Replacement = replacement, Sha256 = TestCdn.Hash(wow) } }, CancellationToken.None));
            // The failure leaves the replacement in the game root; only Recover, driven by the
            // journal under store/game, puts the old byte back and deletes the journal.
            Assert.Equal(wow, File.ReadAllBytes(Path.Combine(root, "Wow.exe")));
            engine.Recover();
            Assert.Equal(new byte[] { 1 }, File.ReadAllBytes(Path.Combine(root, "Wow.exe")));
            Assert.False(File.Exists(Path.Combine(store, "game", "journal.json")));
        }

        [Fact]
        public async Task MainLauncherJournalStopsEveryChange()
        {
            // A journal under .braberex-transaction in the game root blocks the update with an
            // IOException before any request reaches the cdn.
            Write(".braberex-transaction/journal.json", Encoding.ASCII.GetBytes("{}"));
            var error = await Assert.ThrowsAsync<IOException>(() => engine.UpdateGameAsync(manifest, false, CancellationToken.None));
            Assert.Equal(UiText.Get("Обнаружено незавершённое обновление основного лаунчера. Сначала завершите восстановление в нём."), error.Message);
            Assert.Empty(cdn.Requests);
        }

        [Fact]
        public void SecondLeaseOnAStoreIsRefused()
        {
            // While one lease on the store is held, a second lease and RestoreWtf both fail with
            // IOException. Once the first lease is disposed, a new one can be taken.
            using (new ClientLease(store))
            {
                Assert.Throws<IOException>(() => new ClientLease(store));
                Assert.Throws<IOException>(() => engine.RestoreWtf(Path.Combine(root, "WTF_backups", "x"), CancellationToken.None));
            }
            using (new ClientLease(store)) { }
        }
    }
}
