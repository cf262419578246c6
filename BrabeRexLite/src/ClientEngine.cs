/*
 * Installs, checks, launches and maintains a game client folder (Root), keeping its own state,
 * downloads and backups in a per-folder Store. Game updates compare each manifest file against the
 * disk using a cached size, write-time and hash record, download mismatches into Store/downloads
 * by content hash, and apply them through a FileTransaction that keeps backups so a failure can be
 * rolled back. Add-on changes use a similar transaction limited to Interface/AddOns, plus a JSON
 * ownership state that is mirrored into the main launcher's addons-state.json. The update, add-on,
 * launch and WTF-restore methods take a ClientLease on Store and call Recover first, which rolls
 * back interrupted transactions and refuses to continue while the main launcher has unfinished
 * work.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BrabeRex.Lite
{
    public sealed class ClientEngine
    {
        /// <summary>
        /// Defaults to a no-op in the constructor, so every call site can invoke it without a null
        /// check.
        /// </summary>
        readonly Action<string> progress;
        /// <summary>
        /// Factory called once per download session; each DownloadClient it returns is disposed by
        /// a using block after that session.
        /// </summary>
        readonly Func<DownloadClient> downloader;
        /// <summary>
        /// Null unless a storage override was given, in which case MainStore points at
        /// Store/main-compatibility instead of the shared location.
        /// </summary>
        readonly string mainOverride;
        public string Root { get; private set; }
        public string Store { get; private set; }
        /// <summary>
        /// The main launcher's folder for this client is named by the lowercase hex SHA-256 of the
        /// lowercased Root. For a Root of C:\Games\X, the hashed text is "c:\games\x". Store's own
        /// identity hashes the uppercased Root instead, so the two folder names differ.
        /// </summary>
        string MainStore
        {
            get
            {
                if (mainOverride != null) return mainOverride;
                string directory;
                using (var sha = System.Security.Cryptography.SHA256.Create())
                    directory = BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(Root.ToLowerInvariant()))).Replace("-", "").ToLowerInvariant();
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "brabeRex Launcher", "clients", directory);
            }
        }
        public ClientEngine(string root, Action<string> progress, string storageOverride = null, Func<DownloadClient> downloader = null)
        {
            // GetFullPath resolves a relative root against the current directory and normalises
            // separators before the checks below.
            var cleanRoot = Path.GetFullPath(root);
            // Rejects a drive root: for "D:\" both sides trim to "D:", so a whole drive cannot
            // become the game folder that transactions would back up and replace.
            if (cleanRoot.TrimEnd(Path.DirectorySeparatorChar).Equals(Path.GetPathRoot(cleanRoot).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(UiText.Get("Выберите отдельную папку игры."));
            // The trailing separator is removed so that the prefix checks and the identity hash
            // always see one form of the same folder.
            Root = cleanRoot.TrimEnd(Path.DirectorySeparatorChar);
            var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            // Rejects the Windows folder and anything under it. Appending the separator before
            // StartsWith keeps a sibling such as C:\WindowsGames from matching C:\Windows.
            if (!string.IsNullOrEmpty(windows) && (Root.Equals(windows, StringComparison.OrdinalIgnoreCase) || Root.StartsWith(windows.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))) throw new InvalidDataException(UiText.Get("Системная папка Windows не подходит для игры."));
            string identity;
            // Hashing the uppercased root gives the same Store for the same folder typed in any
            // letter case.
            using (var sha = System.Security.Cryptography.SHA256.Create())
                identity = BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(Root.ToUpperInvariant()))).Replace("-", "").ToLowerInvariant();
            // A storage override replaces the whole per-client location, and the identity hash is
            // then unused.
            Store = storageOverride ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "brabeRex Launcher Lite", "clients", identity);
            this.progress = progress ?? (_ => { });
            this.downloader = downloader ?? (() => new DownloadClient());
            // With an override, the main-launcher state also lives inside Store, so nothing
            // outside the override is read or written.
            mainOverride = storageOverride == null ? null : Path.Combine(Store, "main-compatibility");
        }

        /// <summary>
        /// A fresh transaction object is built on each access. It works on Root itself and keeps
        /// backups under Store/game, and it checks for running processes through
        /// ClientLease.CheckProcesses.
        /// </summary>
        FileTransaction GameTransaction { get { return new FileTransaction(Root, Path.Combine(Store, "game"), ClientLease.CheckProcesses, null, true); } }
        /// <summary>
        /// Scoped to the Interface/AddOns folder with backups under Store/addons, so add-on changes
        /// use paths relative to that folder.
        /// </summary>
        FileTransaction AddonTransaction { get { return new FileTransaction(FileInspection.Resolve(Root, "Interface/AddOns"), Path.Combine(Store, "addons"), ClientLease.CheckProcesses, null, false); } }
        /// <summary>
        /// Order matters here: running processes are checked first, then each of the three
        /// transaction scopes is rolled back, then main-launcher journals are checked, and add-on
        /// state is synced last so it reflects files that are already consistent.
        /// </summary>
        public void Recover()
        {
            ClientLease.CheckProcesses();
            GameTransaction.Recover();
            AddonTransaction.Recover();
            // The WTF scope is recovered here because RestoreWtf applies its changes through a
            // transaction with the same Store/wtf-restore backup folder.
            new FileTransaction(FileInspection.Resolve(Root, "WTF"), Path.Combine(Store, "wtf-restore"), ClientLease.CheckProcesses, null, false).Recover();
            // Either journal inside the game folder means the main launcher was interrupted
            // mid-update. The method throws instead of touching those files.
            foreach (var old in new[] { ".braberex-transaction/journal.json", ".braberex/transaction/journal.json" })
                if (File.Exists(FileInspection.Resolve(Root, old))) throw new IOException(UiText.Get("Обнаружено незавершённое обновление основного лаунчера. Сначала завершите восстановление в нём."));
            var main = MainStore;
            // Pending transfer descriptors (*.json in the main store's transfers folder) also
            // block every lease-holding operation until the main launcher finishes them.
            if (File.Exists(FileInspection.Resolve(main, "transaction/journal.json")) ||
                (Directory.Exists(FileInspection.Resolve(main, "transfers")) && Directory.EnumerateFiles(Path.Combine(main, "transfers"), "*.json").Any()))
                throw new IOException(UiText.Get("Основной лаунчер должен сначала завершить восстановление или перенос файлов."));
            // Runs only after every rollback and check above has passed.
            SynchronizeAddonState();
        }
        /// <summary>
        /// A missing file yields an empty JObject, which callers treat as "no state yet". Files
        /// over 16 MiB are refused before being read into memory.
        /// </summary>
        static JObject ReadObject(string path)
        {
            if (!File.Exists(path)) return new JObject();
            if (new FileInfo(path).Length > 16 * 1024 * 1024) throw new InvalidDataException("State exceeds limit");
            return SignedJson.Parse(File.ReadAllText(path));
        }
        /// <summary>
        /// Writes to a .tmp sibling and flushes it to disk before swapping it in, so a reader sees
        /// either the whole old file or the whole new one. The Resolve calls only check both paths,
        /// and their results are discarded.
        /// </summary>
        static void SaveObject(string path, JObject value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            FileInspection.Resolve(Path.GetDirectoryName(path), Path.GetFileName(path));
            var temporary = path + ".tmp";
            FileInspection.Resolve(Path.GetDirectoryName(temporary), Path.GetFileName(temporary));
            using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
            { var bytes = System.Text.Encoding.UTF8.GetBytes(value.ToString(Formatting.None)); stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
            // File.Replace requires the destination to exist, so a first save uses Move instead.
            if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path);
        }
        /// <summary>
        /// Requires the requested bytes plus 64 MiB of headroom: a 1 GiB file needs 1.0625 GiB
        /// free. If the drive reports not ready, the check is skipped.
        /// </summary>
        static void CheckSpace(string path, long bytes)
        {
            var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path)));
            if (drive.IsReady && drive.AvailableFreeSpace < bytes + 64L * 1024 * 1024) throw new IOException(UiText.Get("Недостаточно свободного места для загрузки и безопасной установки."));
        }
        /// <summary>
        /// On any exception, cancellation included, the transaction is rolled back and then the
        /// original exception is rethrown.
        /// </summary>
        static void ApplySafely(FileTransaction transaction, IEnumerable<FileChange> changes, CancellationToken token, JObject receipt = null)
        {
            try { transaction.Apply(changes, token, receipt); }
            catch { transaction.Recover(); throw; }
        }
        /// <summary>
        /// Maps each new Data/patch-C, -D or -F.mpq path to the retired ruRU archive with the same
        /// letter, but only when the manifest retires that archive. The retired dictionary returns
        /// the manifest's own spelling: a Retired entry "data/ruRU/patch-ruRU-D.mpq" gives
        /// result["Data/patch-D.mpq"] = "data/ruRU/patch-ruRU-D.mpq". Retired entries that differ
        /// only in letter case make ToDictionary throw.
        /// </summary>
        static Dictionary<string, string> SharedPatchSources(GameManifest manifest)
        {
            var retired = manifest.Retired.ToDictionary(path => path, path => path, StringComparer.OrdinalIgnoreCase);
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var letter in new[] { "C", "D", "F" })
            {
                var patch = "Data/patch-" + letter + ".mpq"; string source;
                if (retired.TryGetValue("Data/ruRU/patch-ruRU-" + letter + ".mpq", out source)) result.Add(patch, source);
            }
            return result;
        }
        /// <summary>
        /// An unreadable or malformed cache is treated as empty, which only forces full hashing.
        /// Other exceptions, including the size-limit InvalidDataException, propagate.
        /// </summary>
        JObject ReadHashCache(string cachePath)
        {
            try { return ReadObject(cachePath); }
            catch (Exception error) when (error is IOException || error is JsonException) { return new JObject(); }
        }
        /// <summary>
        /// A size mismatch or a missing file fails at once. A cached record is trusted only if its
        /// hash, size and write-time ticks all match. Otherwise, or when cached is null, the file
        /// is hashed in full and progress is reported against the expected size.
        /// </summary>
        async Task<bool> MatchesGameFileAsync(FileInfo info, GameFile file, JObject cached, string stage, CancellationToken token)
        {
            if (!info.Exists || info.Length != file.Size) return false;
            if (cached != null && (string)cached["hash"] == file.Sha256 && (long?)cached["size"] == info.Length && (string)cached["ticks"] == info.LastWriteTimeUtc.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture)) return true;
            return await FileInspection.HashAsync(info.FullName, token, n => progress(stage + " — " + n + " / " + file.Size)).ConfigureAwait(false) == file.Sha256;
        }
        /// <summary>
        /// Read-only pass with no lease. It sets NeedsUpdate and estimates DownloadBytes using the
        /// same matching rules as UpdateGameAsync.
        /// </summary>
        public async Task<GameInspection> InspectGameAsync(GameManifest manifest, CancellationToken token)
        {
            var result = new GameInspection();
            var sources = SharedPatchSources(manifest);
            // Files with equal content share one staged download, so each hash is counted only
            // once.
            var counted = new HashSet<string>(StringComparer.Ordinal);
            var cache = ReadHashCache(FileInspection.Resolve(Store, "hash-cache.json"));
            int inspected = 0;
            foreach (var file in manifest.Files)
            {
                token.ThrowIfCancellationRequested();
                var stage = UiText.Get("Проверка ") + ++inspected + "/" + manifest.Files.Count + ": " + file.Path;
                var target = new FileInfo(FileInspection.Resolve(Root, file.Path));
                if (await MatchesGameFileAsync(target, file, cache[file.Path] as JObject, stage, token).ConfigureAwait(false)) continue;
                result.NeedsUpdate = true; string retiredPath;
                // A missing patch file whose retired ruRU source matches will be moved into place
                // rather than downloaded, so it adds no bytes. NeedsUpdate is still set, because
                // the move has not happened yet.
                bool installedFromSibling = !target.Exists && !Directory.Exists(target.FullName) && sources.TryGetValue(file.Path, out retiredPath) &&
                    await MatchesGameFileAsync(new FileInfo(FileInspection.Resolve(Root, retiredPath)), file, null, stage, token).ConfigureAwait(false);
                if (installedFromSibling) continue;
                if (counted.Add(file.Sha256))
                {
                    var staged = new FileInfo(FileInspection.Resolve(Store, "downloads/" + file.Sha256));
                    if (!await MatchesGameFileAsync(staged, file, null, stage, token).ConfigureAwait(false))
                    {
                        var part = new FileInfo(FileInspection.Resolve(Store, "downloads/" + file.Sha256 + ".part"));
                        // Resumable downloads: with a 100 MB file and a 40 MB .part file, 60 MB is
                        // added. A .part file at or above full size counts as nothing downloaded.
                        long existing = part.Exists && part.Length < file.Size ? part.Length : 0;
                        result.DownloadBytes += file.Size - existing;
                    }
                }
            }
            // Retired files still on disk must be deleted, so their presence alone requires an
            // update.
            result.NeedsUpdate |= manifest.Retired.Any(path => File.Exists(FileInspection.Resolve(Root, path)));
            return result;
        }
        /// <summary>
        /// Moves a verified retired patch archive to its new path instead of downloading it again.
        /// This happens outside any transaction and never overwrites an existing file or directory.
        /// </summary>
        async Task ReuseSharedPatchesAsync(GameManifest manifest, CancellationToken token)
        {
            var sources = SharedPatchSources(manifest);
            foreach (var file in manifest.Files)
            {
                string retiredPath;
                if (!sources.TryGetValue(file.Path, out retiredPath)) continue;
                token.ThrowIfCancellationRequested();
                var source = FileInspection.Resolve(Root, retiredPath);
                var target = FileInspection.Resolve(Root, file.Path);
                if (File.Exists(target) || Directory.Exists(target)) continue;
                var original = new FileInfo(source);
                if (!original.Exists || original.Length != file.Size) continue;
                // The write time is captured before the slow hash and compared again afterwards,
                // so a file that changed during hashing is not moved on the strength of a stale
                // hash.
                var modified = original.LastWriteTimeUtc;
                progress(UiText.Get("Проверка архива перед переносом: ") + retiredPath);
                if (await FileInspection.HashAsync(source, token, n => progress(UiText.Get("Проверка архива: ") + retiredPath + " — " + n + " / " + file.Size)).ConfigureAwait(false) != file.Sha256) continue;
                token.ThrowIfCancellationRequested();
                ClientLease.CheckProcesses(); original.Refresh();
                if (!original.Exists || original.Length != file.Size || original.LastWriteTimeUtc != modified) continue;
                // A failed move is ignored only when the target appeared or the source vanished
                // meanwhile; any other IOException propagates.
                try { File.Move(source, target); }
                catch (IOException) when (File.Exists(target) || !File.Exists(source)) { }
            }
        }
        /// <summary>
        /// Recovery, legacy migration and patch reuse run before inspection so that the file checks
        /// see the final layout. When full is true, the hash cache is ignored and every file is
        /// hashed.
        /// </summary>
        public async Task UpdateGameAsync(GameManifest manifest, bool full, CancellationToken token)
        {
            using (new ClientLease(Store))
            {
                progress(UiText.Get("Восстановление незавершённых операций…"));
                Recover();
                LegacyStorage.Move(Root, Store, token, progress, false);
                await ReuseSharedPatchesAsync(manifest, token).ConfigureAwait(false);
                var changes = new List<FileChange>();
                var cachePath = FileInspection.Resolve(Store, "hash-cache.json");
                var oldCache = ReadHashCache(cachePath);
                // The new cache is built from scratch, so entries for files dropped from the
                // manifest disappear when it is saved.
                var cache = new JObject();
                int inspected = 0;
                using (var download = downloader())
                    foreach (var file in manifest.Files)
                    {
                        token.ThrowIfCancellationRequested(); ClientLease.CheckProcesses();
                        var target = FileInspection.Resolve(Root, file.Path);
                        var stage = UiText.Get("Проверка ") + ++inspected + "/" + manifest.Files.Count + ": " + file.Path;
                        progress(stage);
                        var info = new FileInfo(target);
                        if (!await MatchesGameFileAsync(info, file, full ? null : oldCache[file.Path] as JObject, stage, token).ConfigureAwait(false))
                        {
                            progress(UiText.Get("Подготовка загрузки: ") + file.Path);
                            // Staged downloads are named by content hash, so identical files share
                            // one download and an already staged file is reused.
                            string staged = FileInspection.Resolve(Store, "downloads/" + file.Sha256);
                            if (!File.Exists(staged)) CheckSpace(Store, file.Size);
                            // Each segment of DownloadPath, or of Path when it is null, is escaped
                            // separately, so the slashes stay as separators.
                            var source = "https://downloads.example/" + string.Join("/", (file.DownloadPath ?? file.Path).Split('/').Select(Uri.EscapeDataString));
                            await download.FetchAsync(Rules.Cdn(source, false), staged, file.Size, file.Sha256, token,
                                n => progress(UiText.Get("Скачивание: ") + file.Path + " — " + n + " / " + file.Size)).ConfigureAwait(false);
                            // The change carries the staged file and its expected hash so that the
                            // transaction can replace the target.
                            changes.Add(new FileChange { Path = file.Path, Replacement = staged, Sha256 = file.Sha256 });
                        }
                        else { info.Refresh(); cache[file.Path] = new JObject { ["hash"] = file.Sha256, ["size"] = info.Length, ["ticks"] = info.LastWriteTimeUtc.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture) }; }
                    }
                foreach (var old in manifest.Retired)
                    if (File.Exists(FileInspection.Resolve(Root, old))) changes.Add(new FileChange { Path = old });
                if (changes.Count > 0)
                {
                    // old sums the existing targets and the staged files that become backups, and
                    // incoming is the largest single staged file. With existing files of 8 and 25
                    // MB replaced by 10 and 30 MB, old is 73 and incoming is 30. On one drive,
                    // Store must then hold 103 MB plus headroom; otherwise Store needs 73 and Root
                    // needs 30.
                    long old = 0, incoming = 0;
                    foreach (var change in changes)
                    {
                        var target = FileInspection.Resolve(Root, change.Path);
                        if (File.Exists(target)) old = checked(old + new FileInfo(target).Length);
                        if (change.Replacement != null)
                        {
                            long size = new FileInfo(change.Replacement).Length;
                            old = checked(old + size);
                            incoming = Math.Max(incoming, size);
                        }
                    }
                    bool sameRoot = Path.GetPathRoot(Store).Equals(Path.GetPathRoot(Root), StringComparison.OrdinalIgnoreCase);
                    CheckSpace(Store, checked(old + (sameRoot ? incoming : 0)));
                    if (!sameRoot) CheckSpace(Root, incoming);
                    progress(UiText.Get("Сохранение резервных копий и применение обновления…"));
                    ApplySafely(GameTransaction, changes, token);
                }
                // Files replaced by the transaction get cache records from their new on-disk
                // state, using the manifest hash without hashing again.
                foreach (var file in manifest.Files)
                    if (cache[file.Path] == null)
                    {
                        var info = new FileInfo(FileInspection.Resolve(Root, file.Path));
                        cache[file.Path] = new JObject { ["hash"] = file.Sha256, ["size"] = info.Length, ["ticks"] = info.LastWriteTimeUtc.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture) };
                    }
                // The list runs from the deepest directory to the shallowest, so a child is
                // removed before its parent. Directory.Delete is not recursive, so a directory
                // that still has content stays, and that error is ignored.
                foreach (var old in new[] { "eraWXL/Extensions/eraEquipment", "eraWXL/Extensions", "eraWXL", "eraVolFog" })
                {
                    var relative = "Data/ruRU/" + old;
                    if (!manifest.Retired.Any(path => path.StartsWith(relative + "/", StringComparison.OrdinalIgnoreCase))) continue;
                    var container = FileInspection.Resolve(Root, relative);
                    try { Directory.Delete(container); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                }
                // Reached only after the transaction has succeeded; an earlier exception leaves
                // the previous cache file in place.
                SaveObject(cachePath, cache);
                progress(UiText.Get("Игра обновлена. Версия ") + manifest.Version);
            }
        }
        /// <summary>
        /// Returns the Lite state file while it holds changes not yet synced. Otherwise it
        /// translates the main launcher's version-1 state into Lite field names, skipping entries
        /// without a folders array and checking each folder with Rules.Folder.
        /// </summary>
        public JObject AddonState()
        {
            var own = FileInspection.Resolve(Store, "addons/state.json");
            // Once synced, the main store is read instead, so changes made by the main launcher
            // become visible.
            if (File.Exists(own) && !AddonStateSynced(own)) return ReadObject(own);
            var mainFile = FileInspection.Resolve(MainStore, "addons-state.json");
            var mainState = ReadObject(mainFile);
            var result = new JObject(); var addons = mainState["addons"] as JObject;
            // An empty or missing main file is accepted and yields empty state; a non-empty file
            // must have version 1 and an addons object.
            if (mainState.Count > 0 && ((long?)mainState["version"] != 1 || addons == null)) throw new InvalidDataException("Invalid main addon state");
            if (addons != null) foreach (var entry in addons.Properties())
            {
                var folders = entry.Value["folders"] as JArray; if (folders == null) continue;
                foreach (var folder in folders) Rules.Folder(folder);
                result[entry.Name] = new JObject { ["hash"] = entry.Value["archiveSha256"], ["version"] = entry.Value["packageVersion"], ["revision"] = entry.Value["revision"], ["folders"] = folders.DeepClone(), ["installedAt"] = entry.Value["installedAt"], ["sourceUrl"] = entry.Value["sourceUrl"] };
            }
            return result;
        }
        /// <summary>
        /// Counts as synced when addon-sync.json records the SHA-256 of the current Lite state
        /// file. A missing marker reads as a null hash, which never matches.
        /// </summary>
        bool AddonStateSynced(string own) { return (string)ReadObject(FileInspection.Resolve(Store, "addon-sync.json"))["hash"] == FileInspection.HashAsync(own, CancellationToken.None, null).GetAwaiter().GetResult(); }
        /// <summary>
        /// Merges Lite state into the main file, then records the Lite file's hash as synced. If
        /// the process stops between the two saves, the next call repeats the merge, which gives
        /// the same result because entries are overwritten and removals are repeated.
        /// </summary>
        void SynchronizeAddonState()
        {
            var own = FileInspection.Resolve(Store, "addons/state.json");
            if (!File.Exists(own)) return;
            if (AddonStateSynced(own)) return;
            var state = ReadObject(own);
            var mainFile = FileInspection.Resolve(MainStore, "addons-state.json");
            var main = ReadObject(mainFile);
            // With no main state yet, an empty version-1 document is started.
            if (main.Count == 0) main = new JObject { ["version"] = 1, ["addons"] = new JObject() };
            var addons = main["addons"] as JObject;
            if ((long?)main["version"] != 1 || addons == null) throw new InvalidDataException("Invalid main addon state; synchronization stopped");
            foreach (var entry in state.Properties())
            {
                if ((bool?)entry.Value["removed"] == true) { addons.Remove(entry.Name); continue; }
                // Unlike AddonState, an entry without a folders array stops synchronisation
                // instead of being skipped.
                var folders = entry.Value["folders"] as JArray; if (folders == null) throw new InvalidDataException("Invalid Lite addon folders");
                foreach (var folder in folders) Rules.Folder(folder);
                addons[entry.Name] = new JObject { ["installedAt"] = entry.Value["installedAt"], ["sourceUrl"] = entry.Value["sourceUrl"], ["packageVersion"] = entry.Value["version"], ["archiveSha256"] = entry.Value["hash"], ["revision"] = entry.Value["revision"], ["folders"] = folders.DeepClone() };
            }
            SaveObject(mainFile, main);
            SaveObject(FileInspection.Resolve(Store, "addon-sync.json"), new JObject { ["hash"] = FileInspection.HashAsync(own, CancellationToken.None, null).GetAwaiter().GetResult() });
        }
        /// <summary>
        /// A removed record counts as no record. Folders that exist with no record are reported as
        /// installed manually, and a record whose folders are missing or whose hash differs from
        /// the catalog is reported as needing an update.
        /// </summary>
        public string AddonStatus(AddonPackage package)
        {
            var record = AddonState()[package.Id] as JObject; if ((bool?)record?["removed"] == true) record = null;
            bool exists = package.Folders.All(f => Directory.Exists(FileInspection.Resolve(Root, "Interface/AddOns/" + f)));
            if (record != null) return !exists || (string)record["hash"] != package.Sha256 ? UiText.Get("Есть обновление") : UiText.Get("Установлен");
            return exists ? UiText.Get("Установлен вручную") : UiText.Get("Не установлен");
        }
        /// <summary>
        /// Recorded add-ons that are no longer in the catalog, not removed and not empty are
        /// offered as removal-only packages with no extra folders to remove.
        /// </summary>
        public IReadOnlyList<AddonPackage> RetiredAddons(IEnumerable<AddonPackage> current)
        {
            var known = new HashSet<string>(current.Select(p => p.Id), StringComparer.Ordinal);
            var result = new List<AddonPackage>();
            foreach (var entry in AddonState().Properties())
            {
                if (known.Contains(entry.Name) || (bool?)entry.Value["removed"] == true) continue;
                var folders = entry.Value["folders"] as JArray;
                if (folders == null || folders.Count == 0) continue;
                result.Add(new AddonPackage
                {
                    Id = entry.Name, Title = entry.Name + UiText.Get(" (убран из каталога)"), Retired = true,
                    Version = (string)entry.Value["version"] ?? "—",
                    Folders = folders.Select(Rules.Folder).ToArray(), RemoveFolders = new string[0]
                });
            }
            return result.AsReadOnly();
        }
        /// <summary>
        /// Lazily lists the files under relative as '/'-joined paths that start with relative,
        /// files before subfolders, checking each path with Resolve before yielding it. A missing
        /// directory yields nothing. Callers that delete while iterating materialise the list
        /// first.
        /// </summary>
        static IEnumerable<string> SafeFiles(string root, string relative, CancellationToken token)
        {
            var directory = FileInspection.Resolve(root, relative);
            if (!Directory.Exists(directory)) yield break;
            foreach (var file in Directory.GetFiles(directory)) { token.ThrowIfCancellationRequested(); var path = relative + "/" + Path.GetFileName(file); FileInspection.Resolve(root, path); yield return path; }
            foreach (var folder in Directory.GetDirectories(directory)) foreach (var path in SafeFiles(root, relative + "/" + Path.GetFileName(folder), token)) yield return path;
        }
        /// <summary>
        /// Retired packages can only be uninstalled. The transaction receives a full set of file
        /// changes for every folder this add-on touches: first a deletion for each existing file,
        /// then overrides from the extracted archive.
        /// </summary>
        public async Task ChangeAddonAsync(AddonPackage package, bool uninstall, CancellationToken token)
        {
            if (package.Retired && !uninstall) throw new InvalidDataException(UiText.Get("Этот аддон убран из каталога; доступно только удаление."));
            using (new ClientLease(Store))
            {
                Recover();
                LegacyStorage.Move(Root, Store, token, progress, false);
                var addonRoot = FileInspection.Resolve(Root, "Interface/AddOns"); Directory.CreateDirectory(addonRoot);
                var state = AddonState();
                var owned = state[package.Id] as JObject; if ((bool?)owned?["removed"] == true) owned = null;
                // Only add-ons with a live Lite ownership record can be removed, so add-ons
                // installed by hand are left alone.
                if (uninstall && owned == null) throw new IOException(UiText.Get("Удалять можно только аддон, установленный через Lite. Настройки WTF не затрагиваются."));
                // The set joins the package folders, its RemoveFolders and the previously owned
                // folders, so an update also clears folders that an older version owned but the
                // new one no longer uses.
                var folders = new HashSet<string>(package.Folders.Concat(package.RemoveFolders), StringComparer.OrdinalIgnoreCase);
                if (owned != null) { var ownedFolders = owned["folders"] as JArray; if (ownedFolders == null) throw new InvalidDataException("Invalid addon ownership state"); foreach (var f in ownedFolders) folders.Add(Rules.Folder(f)); }
                // If another record claims any of these folders, the change stops before any file
                // is touched. Removed records have empty folder arrays and never conflict.
                foreach (var other in state.Properties().Where(p => p.Name != package.Id))
                {
                    var otherFolders = other.Value["folders"] as JArray; if (otherFolders == null) throw new InvalidDataException("Invalid addon ownership state");
                    if (otherFolders.Select(Rules.Folder).Any(f => folders.Contains(f))) throw new InvalidDataException("Addon ownership conflict");
                }
                var changes = new Dictionary<string, FileChange>(StringComparer.OrdinalIgnoreCase);
                foreach (var folder in folders) foreach (var file in SafeFiles(addonRoot, folder, token)) changes.Add(file, new FileChange { Path = file });
                string extract = null;
                try
                {
                    if (!uninstall)
                    {
                        progress(UiText.Get("Скачивание аддона: ") + package.Title);
                        var archive = FileInspection.Resolve(Store, "downloads/" + package.Sha256 + ".zip");
                        using (var download = downloader())
                        {
                            long size = await download.SizeAsync(package.Archive, 512L * 1024 * 1024, token).ConfigureAwait(false);
                            await download.FetchAsync(package.Archive, archive, size, package.Sha256, token, n => progress(package.Title + " — " + n + " / " + size)).ConfigureAwait(false);
                        }
                        // Extraction goes to a new GUID-named folder under x/ next to Store, so
                        // concurrent or earlier attempts never share a folder.
                        var mappings = AddonArchive.Extract(archive, package.Sha256, package, extract = FileInspection.Resolve(Path.GetDirectoryName(Store), "x/" + Guid.NewGuid().ToString("N")), token);
                        foreach (var mapping in mappings)
                            foreach (var extracted in SafeFiles(Path.GetDirectoryName(mapping.Value), Path.GetFileName(mapping.Value), token))
                            {
                                var source = FileInspection.Resolve(Path.GetDirectoryName(mapping.Value), extracted);
                                // The first segment of the extracted path is the archive folder
                                // name, and it is replaced by the mapping key: with extracted
                                // "Pkg/a/b.lua" and key "Abc", the target becomes "Abc/a/b.lua".
                                var relative = mapping.Key + extracted.Substring(extracted.IndexOf('/'));
                                var sourceHash = await FileInspection.HashAsync(source, token, null).ConfigureAwait(false);
                                var target = FileInspection.Resolve(addonRoot, relative);
                                bool sameExistingFile = File.Exists(target) && await FileInspection.HashAsync(target, token, null).ConfigureAwait(false) == sourceHash;
                                // An identical existing file is dropped from the changes: it is
                                // neither deleted nor rewritten, which keeps the backup smaller.
                                if (sameExistingFile) changes.Remove(relative); else
                                    changes[relative] = new FileChange { Path = relative, Replacement = source, Sha256 = sourceHash };
                            }
                        state[package.Id] = new JObject { ["hash"] = package.Sha256, ["version"] = package.Version, ["sourceUrl"] = package.Archive.AbsoluteUri, ["revision"] = package.Revision, ["folders"] = new JArray(package.Folders), ["installedAt"] = DateTime.UtcNow.ToString("O") };
                    }
                    else state[package.Id] = new JObject { ["removed"] = true, ["folders"] = new JArray() };
                    progress(UiText.Get("Применение аддона с резервной копией…"));
                    token.ThrowIfCancellationRequested(); ClientLease.CheckProcesses();
                    // The state is passed to the transaction as its receipt, so it is saved
                    // together with the files. With no file changes it is written directly.
                    if (changes.Count > 0) ApplySafely(AddonTransaction, changes.Values, token, state); else SaveObject(FileInspection.Resolve(Store, "addons/state.json"), state);
                }
                // The extracted copy is not needed once the change is applied or has failed.
                finally { if (extract != null && Directory.Exists(extract)) Directory.Delete(extract, true); }
                // Syncing after the apply lets the main launcher see the new ownership. Pruning
                // then removes directories left empty by the deletions.
                SynchronizeAddonState();
                foreach (var folder in folders) PruneEmpty(addonRoot, folder);
                progress(uninstall ? UiText.Get("Аддон удалён. Настройки WTF сохранены.") : UiText.Get("Аддон установлен: ") + package.Title);
            }
        }
        /// <summary>
        /// Depth-first: subfolders are pruned before their parent is tested, so a chain of empty
        /// folders is removed completely.
        /// </summary>
        static void PruneEmpty(string root, string relative)
        {
            var path = FileInspection.Resolve(root, relative); if (!Directory.Exists(path)) return;
            foreach (var dir in Directory.GetDirectories(path)) PruneEmpty(root, relative + "/" + Path.GetFileName(dir));
            if (!Directory.EnumerateFileSystemEntries(path).Any()) Directory.Delete(path);
        }
        /// <summary>
        /// Deletes only the files under Cache; the directories themselves are kept.
        /// </summary>
        public void ClearGameCache(CancellationToken token)
        {
            using (new ClientLease(Store))
            {
                var cache = FileInspection.Resolve(Root, "Cache");
                if (!Directory.Exists(cache)) return;
                progress(UiText.Get("Очистка Cache перед запуском…"));
                foreach (var relative in SafeFiles(Root, "Cache", token).ToList()) { token.ThrowIfCancellationRequested(); File.Delete(FileInspection.Resolve(Root, relative)); }
                progress(UiText.Get("Cache очищен."));
            }
        }
        /// <summary>
        /// When an update is needed, the inspection is returned without launching, and callers must
        /// check NeedsUpdate. A supplied launch delegate replaces Launch entirely, so Launch's
        /// lease and recovery do not run in that case.
        /// </summary>
        public async Task<GameInspection> PlayAsync(GameManifest manifest, CancellationToken token, Action launch = null, bool clearCache = true, string language = null)
        {
            var inspection = await InspectGameAsync(manifest, token).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            if (inspection.NeedsUpdate) return inspection;
            ClientLease.CheckProcesses();
            if (clearCache) ClearGameCache(token);
            token.ThrowIfCancellationRequested();
            if (launch != null) launch(); else Launch(language);
            return inspection;
        }
        /// <summary>
        /// The lease is held only while the process starts; the game process is not waited on.
        /// </summary>
        public void Launch(string language = null)
        {
            using (new ClientLease(Store))
            {
                Recover(); var wow = FileInspection.Resolve(Root, "Wow.exe"); if (!File.Exists(wow)) throw new IOException(UiText.Get("Сначала установите или обновите игру."));
                if (language != null) GameLanguage.PrepareLaunch(Root, language);
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(wow) { WorkingDirectory = Root, UseShellExecute = false });
            }
        }
        /// <summary>
        /// Makes the WTF folder match one snapshot from WTF_backups exactly, through a transaction
        /// so the current settings are backed up first.
        /// </summary>
        public void RestoreWtf(string snapshot, CancellationToken token)
        {
            using (new ClientLease(Store))
            {
                Recover(); var backups = FileInspection.Resolve(Root, "WTF_backups"); var clean = Path.GetFullPath(snapshot);
                // The separator appended to backups rejects both WTF_backups itself and sibling
                // folders whose names begin with it.
                if (!clean.StartsWith(backups + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException(UiText.Get("Выберите снимок внутри WTF_backups."));
                // ...\WTF_backups\snap1 gives "snap1" and is accepted, while
                // ...\WTF_backups\snap1\Account gives "snap1/Account" and is rejected below.
                var snapshotName = clean.Substring(backups.Length + 1).Replace(Path.DirectorySeparatorChar, '/'); Rules.Relative(snapshotName);
                if (snapshotName.IndexOf('/') >= 0) throw new InvalidDataException(UiText.Get("Выберите целую папку снимка."));
                var changes = new Dictionary<string, FileChange>(StringComparer.OrdinalIgnoreCase);
                var currentWtf = FileInspection.Resolve(Root, "WTF");
                // Substring(4) removes the "WTF/" prefix, because the transaction is rooted at
                // WTF. Every current file starts as a deletion.
                foreach (var file in SafeFiles(Root, "WTF", token)) changes.Add(file.Substring(4), new FileChange { Path = file.Substring(4) });
                var prefix = "WTF_backups/" + snapshotName + "/";
                foreach (var file in SafeFiles(Root, prefix.TrimEnd('/'), token))
                {
                    var source = FileInspection.Resolve(Root, file); var target = file.Substring(prefix.Length);
                    // Snapshot files override those deletions, so any file found only in the
                    // current WTF is removed.
                    changes[target] = new FileChange { Path = target, Replacement = source, Sha256 = FileInspection.HashAsync(source, token, null).GetAwaiter().GetResult() };
                }
                // A snapshot with no files would only delete settings, so it is refused.
                if (!changes.Values.Any(c => c.Replacement != null)) throw new InvalidDataException(UiText.Get("Снимок пуст; восстановление остановлено."));
                // Backups go to Store/wtf-restore, the same folder that Recover rolls back.
                ApplySafely(new FileTransaction(currentWtf, Path.Combine(Store, "wtf-restore"), ClientLease.CheckProcesses, null, false), changes.Values, token);
                progress(UiText.Get("Настройки WTF восстановлены."));
            }
        }
    }
}
