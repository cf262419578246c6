/*
 * Chooses between two client locales, checks that an English manifest fits that locale, and
 * rewrites the client's config and realmlist files before launch. Select prefers a supported saved
 * preference, then a locale archive found in the client, then the interface language.
 * PrepareLaunch resolves both files under the root and updates the locale line through
 * UpdateConfig. Each file goes through Write, which leaves identical files untouched and swaps new
 * content in through a temporary file. Both reading and writing use the same ByteEncoding for the
 * text-to-bytes conversion.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;

namespace BrabeRex.Lite
{
    public static class GameLanguage
    {
        private const string English = "enGB";
        private const string Russian = "ruRU";
        private static readonly Encoding ByteEncoding = Encoding.GetEncoding(28591);
        /// <summary>
        /// Multiline makes ^ and $ work per line. The lookahead stops before an optional \r, so
        /// line endings stay intact, and group 1 holds an optional leading prefix that the
        /// replacement writes back.
        /// </summary>
        private static readonly Regex LocaleSetting = new Regex(
            "^(\\u00ef\\u00bb\\u00bf)?[\\t ]*SET[\\t ]+locale[\\t ]+[^\\r\\n]*(?=\\r?$)",
            RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.CultureInvariant
        );

        public static bool IsSupported(string language)
        {
            return language == Russian || language == English;
        }

        /// <summary>
        /// Russian is probed first, so a client holding both locale archives gets ruRU.
        /// </summary>
        public static string Select(string preference, string root, bool russianInterface)
        {
            if (IsSupported(preference))
            {
                return preference;
            }
            if (!string.IsNullOrWhiteSpace(root))
            {
                foreach (var locale in new[] { Russian, English })
                {
                    if (File.Exists(Path.Combine(root, "Data", locale, "locale-" + locale + ".MPQ")))
                    {
                        return locale;
                    }
                }
            }
            return russianInterface ? Russian : English;
        }

        /// <summary>
        /// Only enGB gets its own manifest; every other value, including null, uses the shared one.
        /// </summary>
        public static string ManifestUrl(string language)
        {
            return "https://launcher.braberex.ru" +
                (language == English ? "/manifest-shared-enGB.json" : "/manifest-shared.json");
        }

        /// <summary>
        /// Only English is checked. It needs all ten listed archives and no file under Data/ruRU/,
        /// and it allows Data/ruRU/ retirements only for patch-ruRU-C, D or F.
        /// </summary>
        public static void CheckProfile(GameManifest manifest, string language)
        {
            if (language != English)
            {
                return;
            }
            var paths = new HashSet<string>(
                manifest.Files.Select(file => file.Path),
                StringComparer.OrdinalIgnoreCase
            );
            var required = new[] { "Data/enGB/locale-enGB.MPQ", "Data/enGB/patch-enGB-3.MPQ" }
                .Concat(new[] { "A", "B", "E", "G" }.Select(letter => "Data/enGB/patch-enGB-" + letter + ".mpq"))
                .Concat(new[] { "C", "D", "F", "Z" }.Select(letter => "Data/patch-" + letter + ".mpq"));
            bool valid = required.All(paths.Contains)
                && !paths.Any(path => path.StartsWith("Data/ruRU/", StringComparison.OrdinalIgnoreCase))
                && !manifest.Retired.Any(path =>
                    path.StartsWith("Data/ruRU/", StringComparison.OrdinalIgnoreCase)
                    && !Regex.IsMatch(path, "^Data/ruRU/patch-ruRU-[CDF]\\.mpq$",
                        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
                );
            if (!valid)
            {
                throw new InvalidDataException(UiText.Get("Получен неверный манифест английского клиента"));
            }
        }

        public static string UpdateConfig(string config, string language)
        {
            if (!IsSupported(language))
            {
                throw new ArgumentException("language");
            }
            string line = "SET locale \"" + language + "\"";
            // Every matching line is replaced, so duplicate locale lines all receive the new
            // value.
            if (LocaleSetting.IsMatch(config))
            {
                return LocaleSetting.Replace(
                    config,
                    match => match.Groups[1].Value + line
                );
            }
            // The appended line uses CRLF if the text has any CRLF, else LF. A separator is added
            // first only when the last line is unterminated: "A" with enGB gives "A\nSET locale
            // \"enGB\"\n", and empty text gives just the line plus LF.
            string end = config.Contains("\r\n") ? "\r\n" : "\n";
            return config + (config.Length > 0 && !config.EndsWith("\n", StringComparison.Ordinal) ? end : "") + line + end;
        }

        public static void PrepareLaunch(string root, string language)
        {
            if (!IsSupported(language))
            {
                throw new ArgumentException("language");
            }
            string configPath = FileInspection.Resolve(root, "WTF/Config.wtf");
            string realmlistPath = FileInspection.Resolve(root, "Data/" + language + "/realmlist.wtf");
            string current = File.Exists(configPath) ? ByteEncoding.GetString(File.ReadAllBytes(configPath)) : "";
            string updated = UpdateConfig(current, language);
            // The realmlist is passed to Write on every launch; Write skips it when the bytes
            // already match.
            Write(realmlistPath, "set realmlist logon.braberex.ru\n");
            if (current != updated)
            {
                Write(configPath, updated);
            }
        }

        private static void Write(string path, string text)
        {
            byte[] value = ByteEncoding.GetBytes(text);
            // An identical file is left unwritten, so an unchanged config is never rewritten.
            if (File.Exists(path) && File.ReadAllBytes(path).SequenceEqual(value))
            {
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The temporary name is unique and sits in the target's folder, and CreateNew refuses
            // an existing file. The finally block removes the temporary file whenever it was not
            // moved into place.
            string temp = Path.Combine(Path.GetDirectoryName(path), "." + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write))
                {
                    stream.Write(value, 0, value.Length);
                }
                if (File.Exists(path))
                {
                    File.Replace(temp, path, null);
                }
                else
                {
                    File.Move(temp, path);
                }
            }
            finally
            {
                if (File.Exists(temp))
                {
                    File.Delete(temp);
                }
            }
        }
    }
}
