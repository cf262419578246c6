using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace BrabeRex.Lite
{
    /// <summary>
    /// Checks every path, hash and URL before it reaches the disk or the network. Each refusal is
    /// an InvalidDataException.
    /// </summary>
    public static class Rules
    {
        private static readonly string[] Hosts = { "launcher.braberex.ru", "launcher.example", "downloads.example" };
        /// <summary>
        /// Folders that belong to the player or to a launcher's journal, relative to a transaction
        /// root and compared without regard to case.
        /// </summary>
        private static readonly string[] ProtectedFolders = { "WTF", "WTF_backups", "Interface/AddOns", ".braberex-transaction", ".braberex" };
        private static readonly char[] Forbidden = "<>:\"|?*".ToCharArray();

        /// <summary>
        /// A relative path with "/" separators. Empty, "." and ".." segments, backslashes, a
        /// rooted path and characters that Windows forbids in names are refused.
        /// </summary>
        public static string Relative(string path)
        {
            if (string.IsNullOrEmpty(path) || path.IndexOf('\\') >= 0 || Path.IsPathRooted(path))
            {
                throw new InvalidDataException("Invalid relative path: " + path);
            }
            foreach (var segment in path.Split('/'))
            {
                if (segment.Length == 0 || segment == "." || segment == ".." || segment.IndexOfAny(Forbidden) >= 0 || segment.Any(char.IsControl))
                {
                    throw new InvalidDataException("Invalid relative path: " + path);
                }
            }
            return path;
        }

        public static string Text(JToken value)
        {
            if (value == null || value.Type != JTokenType.String)
            {
                throw new InvalidDataException("Text expected");
            }
            return (string)value;
        }

        public static long Integer(JToken value, long maximum)
        {
            // Integers beyond the range of long are kept as BigInteger and refused here.
            var number = value as JValue;
            if (number == null || number.Type != JTokenType.Integer || !(number.Value is long) || (long)number.Value < 0 || (long)number.Value > maximum)
            {
                throw new InvalidDataException("Integer out of range");
            }
            return (long)number.Value;
        }

        /// <summary>
        /// Lower-case hex SHA-256, the form FileInspection.HashAsync returns.
        /// </summary>
        public static string Hash(JToken value)
        {
            var hash = Text(value);
            if (!Regex.IsMatch(hash, "^[0-9a-f]{64}$"))
            {
                throw new InvalidDataException("Invalid SHA-256");
            }
            return hash;
        }

        /// <summary>
        /// Refuses a path given twice, compared without regard to case as Windows does, and a path
        /// that is also a folder of another path.
        /// </summary>
        public static void NoConflicts(IEnumerable<string> paths)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var list = paths.ToList();
            foreach (var path in list)
            {
                if (!seen.Add(path))
                {
                    throw new InvalidDataException("Path listed twice: " + path);
                }
            }
            foreach (var path in list)
            {
                for (int end = path.LastIndexOf('/'); end > 0; end = path.LastIndexOf('/', end - 1))
                {
                    if (seen.Contains(path.Substring(0, end)))
                    {
                        throw new InvalidDataException("Path is also a folder: " + path.Substring(0, end));
                    }
                }
            }
        }

        /// <summary>
        /// Every realmlist.wtf, the player's own folders and the launchers' journal folders.
        /// </summary>
        public static bool Protected(string path)
        {
            var name = path.Substring(path.LastIndexOf('/') + 1);
            return name.Equals("realmlist.wtf", StringComparison.OrdinalIgnoreCase) ||
                ProtectedFolders.Any(folder => path.Equals(folder, StringComparison.OrdinalIgnoreCase) || path.StartsWith(folder + "/", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// One add-on folder name under Interface/AddOns: a single path segment.
        /// </summary>
        public static string Folder(JToken value)
        {
            var name = Relative(Text(value));
            if (name.IndexOf('/') >= 0)
            {
                throw new InvalidDataException("Invalid addon folder: " + name);
            }
            return name;
        }

        /// <summary>
        /// An https URL without user info on one of the launcher's hosts; plain http only where
        /// allowHttp is set. When BRABEREX_CDN holds a base URL, the checked URL comes back as
        /// that base followed by HOST/PATH, so every request goes to that server instead.
        /// </summary>
        public static Uri Cdn(string url, bool allowHttp)
        {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || !(uri.Scheme == Uri.UriSchemeHttps || allowHttp && uri.Scheme == Uri.UriSchemeHttp) ||
                uri.UserInfo.Length != 0 || !Hosts.Contains(uri.Host))
            {
                throw new InvalidDataException("URL not allowed: " + url);
            }
            var cdn = Environment.GetEnvironmentVariable("BRABEREX_CDN");
            return string.IsNullOrEmpty(cdn) ? uri : new Uri(cdn.TrimEnd('/') + "/" + uri.Host + uri.PathAndQuery);
        }
    }
}
