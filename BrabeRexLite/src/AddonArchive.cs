using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;

namespace BrabeRex.Lite
{
    public static class AddonArchive
    {
        /// <summary>
        /// Checks the archive's SHA-256, extracts the zip into folder and returns, for each of
        /// package.Folders, the extracted folder that holds its "name.toc" at any depth, so
        /// "X-1.2/X/X.toc" and "X/X.toc" both give X. Every entry name must pass Rules.Relative and
        /// land inside folder.
        /// </summary>
        public static Dictionary<string, string> Extract(string archive, string sha256, AddonPackage package, string folder, CancellationToken token)
        {
            if (FileInspection.HashAsync(archive, token).GetAwaiter().GetResult() != sha256)
            {
                throw new InvalidDataException("Addon archive hash mismatch");
            }
            Directory.CreateDirectory(folder);
            using (var zip = ZipFile.OpenRead(archive))
            {
                foreach (var entry in zip.Entries)
                {
                    token.ThrowIfCancellationRequested();
                    var target = FileInspection.Resolve(folder, entry.FullName.TrimEnd('/'));
                    if (entry.FullName.EndsWith("/", StringComparison.Ordinal))
                    {
                        Directory.CreateDirectory(target);
                        continue;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    entry.ExtractToFile(target);
                }
            }
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var name in package.Folders)
            {
                // The shallowest match wins, so a library that ships its own copy of the toc
                // deeper down does not replace the package folder.
                var toc = Directory.GetFiles(folder, name + ".toc", SearchOption.AllDirectories).OrderBy(path => path.Count(c => c == Path.DirectorySeparatorChar)).FirstOrDefault();
                if (toc == null)
                {
                    throw new InvalidDataException("Addon archive lacks folder " + name);
                }
                result.Add(name, Path.GetDirectoryName(toc));
            }
            return result;
        }
    }
}
