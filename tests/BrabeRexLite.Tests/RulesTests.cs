/*
 * Exercises the rules the launcher applies before touching disk or network. These cover
 * relative-path validation and conflict detection, the gate on realmlist writes, signed-document
 * checks, strict JSON parsing, CDN URL rewriting and patch-retirement planning. Every refusal
 * surfaces as InvalidDataException, except parse errors, which surface as JsonException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrabeRex.Lite.Tests
{
    public class RulesTests
    {
        /// <summary>
        /// Each case is one way a path could escape or misname a file: empty, rooted, an empty or
        /// dot segment, a parent step, a backslash, a drive, a wildcard, a control character.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("/Wow.exe")]
        [InlineData("Data//x.mpq")]
        [InlineData("Data/./x.mpq")]
        [InlineData("Data/../../x.mpq")]
        [InlineData("Data\\x.mpq")]
        [InlineData("C:/x.mpq")]
        [InlineData("Data/x?.mpq")]
        [InlineData("Data/x\u0001.mpq")]
        public void PathsThatCouldLeaveTheRootAreRefused(string path)
        {
            Assert.Throws<InvalidDataException>(() => Rules.Relative(path));
        }

        [Fact]
        public void ConflictingPathsAreRefused()
        {
            // Spaces and locale folders are legal and the path comes back exactly as given.
            Assert.Equal("Data/ruRU/x y.mpq", Rules.Relative("Data/ruRU/x y.mpq"));
            // A file "ab.mpq" beside a folder "ab" does not conflict, because only exact segments
            // are compared.
            Rules.NoConflicts(new[] { "Data/a.mpq", "Data/ab/c.mpq", "Data/ab.mpq" });
            // Names differing only in case are one file on a case-insensitive disk.
            Assert.Throws<InvalidDataException>(() => Rules.NoConflicts(new[] { "Data/a.mpq", "DATA/A.MPQ" }));
            // "Data/A" would be both a file and, by case, the folder holding "Data/a/b/c.mpq".
            Assert.Throws<InvalidDataException>(() => Rules.NoConflicts(new[] { "Data/a/b/c.mpq", "Data/A" }));
            Assert.Throws<InvalidDataException>(() => Rules.Folder(new JValue("A/B")));
        }

        [Fact]
        public void RealmlistIsWrittenOnlyByTheGameTransactionWithAReplacement()
        {
            string root = TestCdn.Folder(), store = TestCdn.Folder(), replacement = Path.Combine(store, "realmlist");
            var text = System.Text.Encoding.ASCII.GetBytes("set realmlist logon.example\n");
            File.WriteAllBytes(replacement, text);
            var change = new FileChange { Path = "Data/ruRU/realmlist.wtf", Replacement = replacement, Sha256 = TestCdn.Hash(text) };
            // Without the final constructor flag, even a realmlist change with a matching
            // replacement and hash is refused.
            Assert.Throws<InvalidDataException>(() => new FileTransaction(root, store, () => { }).Apply(new[] { change }, CancellationToken.None));
            // With the flag, a realmlist change is still refused when it carries no replacement
            // file.
            Assert.Throws<InvalidDataException>(() => new FileTransaction(root, store, () => { }, null, true).Apply(new[] { new FileChange { Path = "Data/ruRU/realmlist.wtf" } }, CancellationToken.None));
            // The enGB realmlist path is refused even with a valid replacement and hash.
            Assert.Throws<InvalidDataException>(() => new FileTransaction(root, store, () => { }, null, true).Apply(new[] { new FileChange { Path = "Data/enGB/realmlist.wtf", Replacement = replacement, Sha256 = change.Sha256 } }, CancellationToken.None));
            // These paths cover user settings, addons, backups and the transaction's own journal,
            // in either folder spelling and in lower case.
            foreach (var path in new[] { "wtf/Config.wtf", "Interface/AddOns/X/X.toc", "WTF_backups/a", ".braberex/transaction/journal.json", ".braberex-transaction/journal.json" })
                Assert.True(Rules.Protected(path), path);
            // All conditions met, so the replacement's bytes land under the root.
            new FileTransaction(root, store, () => { }, null, true).Apply(new[] { change }, CancellationToken.None);
            Assert.Equal("set realmlist logon.example\n", File.ReadAllText(Path.Combine(root, "Data/ruRU/realmlist.wtf")));
        }

        [Fact]
        public void SignedDocumentsAreCheckedBeforeUse()
        {
            var cdn = new TestCdn();
            var document = new JObject { ["version"] = "1", ["files"] = new JArray(new JObject { ["path"] = "Wow.exe", ["size"] = 1, ["sha256"] = new string('a', 64) }), ["retired"] = new JArray() };
            var signed = cdn.Sign(document);
            Assert.Equal("Wow.exe", GameManifest.Load(signed, cdn.PublicKey).Files[0].Path);
            // A fresh TestCdn has its own key, so a valid signature under another key must fail.
            Assert.Throws<InvalidDataException>(() => GameManifest.Load(signed, new TestCdn().PublicKey));
            var tampered = JObject.Parse(signed);
            // The signature is kept but the payload is swapped, so the signature no longer covers
            // it.
            tampered["payload"] = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(document.ToString().Replace("Wow.exe", "Evil.exe")));
            Assert.Throws<InvalidDataException>(() => GameManifest.Load(tampered.ToString(), cdn.PublicKey));
            // A document with no signature at all is refused.
            Assert.Throws<InvalidDataException>(() => GameManifest.Load("{\"payload\": \"" + tampered["payload"] + "\"}", cdn.PublicKey));
            // Correctly signed, but a retired path equal by case to a listed file is contradictory
            // and refused.
            document["retired"] = new JArray("WOW.EXE");
            Assert.Throws<InvalidDataException>(() => GameManifest.Load(cdn.Sign(document), cdn.PublicKey));
        }

        [Fact]
        public void ParseRefusesDuplicatesAndKeepsDates()
        {
            // Parse rejects duplicate keys, trailing content and a non-object root. It also leaves
            // ISO date strings as strings instead of converting them to dates as Newtonsoft does
            // by default.
            Assert.ThrowsAny<JsonException>(() => SignedJson.Parse("{\"a\": 1, \"a\": 2}"));
            Assert.ThrowsAny<JsonException>(() => SignedJson.Parse("{\"a\": 1} {}"));
            Assert.ThrowsAny<JsonException>(() => SignedJson.Parse("[1]"));
            Assert.Equal(JTokenType.String, SignedJson.Parse("{\"at\": \"2026-01-01T00:00:00Z\"}")["at"].Type);
        }

        [Fact]
        public void CdnSettingSendsRequestsToThisMachine()
        {
            const string url = "https://downloads.example/Data/a%20b.mpq";
            // Without an override, the URL must be https, absolute, free of user info and on the
            // expected host.
            Assert.Equal(url, Rules.Cdn(url, false).AbsoluteUri);
            foreach (var refused in new[] { "http://downloads.example/a", "https://user@downloads.example/a", "https://evil.example/a", "Data/a" })
                Assert.Throws<InvalidDataException>(() => Rules.Cdn(refused, false));
            Environment.SetEnvironmentVariable("BRABEREX_CDN", "http://127.0.0.1:8080/");
            try { Assert.Equal("http://127.0.0.1:8080/downloads.example/Data/a%20b.mpq", Rules.Cdn(url, false).AbsoluteUri); }
            finally { Environment.SetEnvironmentVariable("BRABEREX_CDN", null); }
        }

        [Fact]
        public void PatchPlanRetiresOnlyPresentFiles()
        {
            var cdn = new TestCdn();
            var manifest = GameManifest.Load(cdn.Sign(new JObject { ["version"] = "1", ["files"] = new JArray(new JObject { ["path"] = "Data/patch-C.mpq", ["size"] = 1, ["sha256"] = new string('a', 64) }), ["retired"] = new JArray("Data/ruRU/patch-ruRU-C.mpq", "Data/ruRU/patch-ruRU-D.mpq") }), cdn.PublicKey);
            // Only the C patch is present on disk, in different case. The plan retires it using
            // the manifest's spelling and skips the absent D patch.
            var plan = PatchPlan.Create(manifest, new[] { "data/ruru/PATCH-ruRU-C.mpq" });
            Assert.Equal(new[] { "Data/ruRU/patch-ruRU-C.mpq" }, plan.Retire);
            // Retirement waits until every manifest file is reported verified. The names are
            // matched without regard to case.
            Assert.False(plan.ReplacementsVerified(new HashSet<string>()));
            Assert.True(plan.ReplacementsVerified(new HashSet<string> { "DATA/patch-c.mpq" }));
        }
    }
}
