/*
 * Reads a signed game manifest into a version, the files with their size and hash, and the paths
 * to retire. Load checks every field through Rules. It then refuses the manifest if any path, file
 * or retired, repeats without regard to case, or if a path is also a folder of another path.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace BrabeRex.Lite
{
    public sealed class GameFile
    {
        public string Path { get; set; }
        public long Size { get; set; }
        public string Sha256 { get; set; }
        /// <summary>
        /// The file's path on downloads.example where it differs from Path, else null.
        /// </summary>
        public string DownloadPath { get; set; }
    }

    public sealed class GameManifest
    {
        public string Version { get; private set; }
        public IReadOnlyList<GameFile> Files { get; private set; }
        public IReadOnlyList<string> Retired { get; private set; }

        public static GameManifest Load(string signed, string keyXml)
        {
            var value = SignedJson.Read(signed, keyXml);
            var files = value["files"] as JArray;
            var retired = value["retired"] as JArray;
            if (files == null || retired == null)
            {
                throw new InvalidDataException("Invalid manifest");
            }
            // Size may be at most 1L << 40 bytes. A missing or JSON-null "downloadPath" gives
            // null; any other value must be a valid relative path.
            var result = new GameManifest
            {
                Version = Rules.Text(value["version"]),
                Files = files.Select(file => new GameFile
                {
                    Path = Rules.Relative(Rules.Text(file["path"])),
                    Size = Rules.Integer(file["size"], 1L << 40),
                    Sha256 = Rules.Hash(file["sha256"]),
                    DownloadPath = file["downloadPath"] == null || file["downloadPath"].Type == JTokenType.Null ? null : Rules.Relative(Rules.Text(file["downloadPath"])),
                }).ToList().AsReadOnly(),
                Retired = retired.Select(path => Rules.Relative(Rules.Text(path))).ToList().AsReadOnly(),
            };
            // Files and retired paths are checked together. "Data/x" with "data/X" throws as
            // listed twice, and "a/b" with "a/b/c.txt" throws because "a/b" is also a folder.
            Rules.NoConflicts(result.Files.Select(file => file.Path).Concat(result.Retired));
            return result;
        }
    }
}
