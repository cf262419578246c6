/*
 * Turns a signed add-on catalogue into a read-only list of AddonPackage entries. Load gets the
 * parsed document from SignedJson.Read with the given key and walks its "addons" array. Every
 * field of every entry goes through a Rules check, so one bad entry throws InvalidDataException
 * and rejects the whole catalogue. Folders checks both folder lists the same way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace BrabeRex.Lite
{
    public sealed class AddonPackage
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Version { get; set; }
        public long Revision { get; set; }
        /// <summary>
        /// SHA-256 of the archive.
        /// </summary>
        public string Sha256 { get; set; }
        public Uri Archive { get; set; }
        /// <summary>
        /// The folders the package installs under Interface/AddOns.
        /// </summary>
        public string[] Folders { get; set; }
        /// <summary>
        /// Folders an update removes, such as the old names of renamed folders.
        /// </summary>
        public string[] RemoveFolders { get; set; }
        /// <summary>
        /// Set only by ClientEngine.RetiredAddons for installed add-ons the catalogue dropped.
        /// </summary>
        public bool Retired { get; set; }
    }

    public static class AddonCatalog
    {
        public static IReadOnlyList<AddonPackage> Load(string signed, string keyXml)
        {
            // A missing or non-array "addons" value leaves addons null and is refused.
            var addons = SignedJson.Read(signed, keyXml)["addons"] as JArray;
            if (addons == null)
            {
                throw new InvalidDataException("Invalid addon catalogue");
            }
            // Ids are compared ordinally, so "Foo" and "foo" both pass, while a second "Foo"
            // throws before any list is returned.
            var ids = new HashSet<string>(StringComparer.Ordinal);
            var result = new List<AddonPackage>();
            foreach (var entry in addons)
            {
                var id = Rules.Text(entry["id"]);
                if (!ids.Add(id))
                {
                    throw new InvalidDataException("Addon listed twice: " + id);
                }
                // Revision is capped at int.MaxValue though it is stored as a long. Both "folders"
                // and "removeFolders" must be present as arrays, even when empty.
                result.Add(new AddonPackage
                {
                    Id = id,
                    Title = Rules.Text(entry["title"]),
                    Version = Rules.Text(entry["version"]),
                    Revision = Rules.Integer(entry["revision"], int.MaxValue),
                    Sha256 = Rules.Hash(entry["sha256"]),
                    Archive = Rules.Cdn(Rules.Text(entry["url"]), false),
                    Folders = Folders(entry["folders"]),
                    RemoveFolders = Folders(entry["removeFolders"]),
                });
            }
            return result.AsReadOnly();
        }

        /// <summary>
        /// An empty array passes and gives an empty list. Each name must be a single segment, so
        /// "MyAddon" passes and "MyAddon/Libs" throws.
        /// </summary>
        private static string[] Folders(JToken value)
        {
            var folders = value as JArray;
            if (folders == null)
            {
                throw new InvalidDataException("Invalid addon folders");
            }
            return folders.Select(Rules.Folder).ToArray();
        }
    }
}
