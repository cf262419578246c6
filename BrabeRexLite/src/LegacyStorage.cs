using System;
using System.IO;
using System.Threading;

namespace BrabeRex.Lite
{
    /// <summary>
    /// An older Lite kept its service data inside the game folder, in .braberex-lite/. Move
    /// carries it into the store, so its staged downloads and hash cache are used, not fetched
    /// again.
    /// </summary>
    public static class LegacyStorage
    {
        /// <summary>
        /// Where the store already holds an item, the store's copy stays unless overwrite is set.
        /// The emptied folder is removed; with no such folder nothing happens.
        /// </summary>
        public static void Move(string root, string store, CancellationToken token, Action<string> progress, bool overwrite)
        {
            var legacy = FileInspection.Resolve(root, ".braberex-lite");
            if (Directory.Exists(legacy))
            {
                MoveFolder(legacy, store, token, progress, overwrite);
            }
        }

        /// <summary>
        /// Folders are merged item by item rather than moved whole, which also works when the game
        /// and the store lie on different drives.
        /// </summary>
        private static void MoveFolder(string source, string target, CancellationToken token, Action<string> progress, bool overwrite)
        {
            Directory.CreateDirectory(target);
            foreach (var entry in Directory.GetFileSystemEntries(source))
            {
                token.ThrowIfCancellationRequested();
                var name = Path.GetFileName(entry);
                var item = FileInspection.Resolve(source, name);
                var destination = FileInspection.Resolve(target, name);
                if (Directory.Exists(item))
                {
                    MoveFolder(item, destination, token, progress, overwrite);
                    continue;
                }
                if (File.Exists(destination) && !overwrite)
                {
                    File.Delete(item);
                    continue;
                }
                progress(UiText.Get("Перенос старых служебных данных: ") + name);
                if (File.Exists(destination))
                {
                    File.Delete(destination);
                }
                File.Move(item, destination);
            }
            Directory.Delete(source);
        }
    }
}
