/*
 * Applies a batch of file writes and deletions under a client root, using a journal in a separate
 * store folder so an interruption can be undone or finished. Apply copies every original and
 * replacement into a per-batch folder with hash checks, writes journal.json with committed false,
 * and replaces the targets one by one. It then marks the journal committed, writes the receipt to
 * state.json and deletes the journal. Recover validates a leftover journal and every target before
 * restoring backups in reverse order for an uncommitted batch. The guard callback runs before each
 * file-changing step.
 */
using System; using System.IO; using System.Text; using System.Linq; using System.Threading; using System.Threading.Tasks; using System.Net.Http; using System.Security.Cryptography; using System.Collections.Generic; using System.Text.RegularExpressions; using Newtonsoft.Json; using Newtonsoft.Json.Linq;
namespace BrabeRex.Lite {
public sealed class FileTransaction {
    private readonly string root; private readonly string store; private readonly Action guard; private readonly Action<string> checkpoint; private readonly bool gameRealmlist;
    /// <summary>
    /// The store may not be the root or lie inside it, so backups and the journal never sit among
    /// the files being changed.
    /// </summary>
    public FileTransaction(string root,string store,Action guard,Action<string> checkpoint=null,bool gameRealmlist=false){this.root=Path.GetFullPath(root);this.store=Path.GetFullPath(store);this.guard=guard??throw new ArgumentNullException("guard");this.checkpoint=checkpoint;this.gameRealmlist=gameRealmlist;if(this.store.StartsWith(this.root.TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)||this.store.Equals(this.root,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Transaction storage must be outside client");}
    private string Journal{get{return FileInspection.Resolve(store,"journal.json");}}
    private static string Hash(string path){return FileInspection.HashAsync(path,CancellationToken.None).GetAwaiter().GetResult();}
    /// <summary>
    /// Flush(true) forces the copy to disk before the caller verifies or journals it. Cancellation
    /// is checked after each 64 KiB chunk and before the flush.
    /// </summary>
    private static void Copy(string source,string target,CancellationToken token=default(CancellationToken)){Directory.CreateDirectory(Path.GetDirectoryName(target));using(var input=new FileStream(source,FileMode.Open,FileAccess.Read,FileShare.Read))using(var output=new FileStream(target,FileMode.Create,FileAccess.Write,FileShare.None)){var b=new byte[65536];int n;while((n=input.Read(b,0,b.Length))!=0){token.ThrowIfCancellationRequested();output.Write(b,0,n);}token.ThrowIfCancellationRequested();output.Flush(true);}}
    /// <summary>
    /// journal.json is only ever replaced by a journal.tmp that was fully written and flushed
    /// first.
    /// </summary>
    private void Save(JObject journal){string tmp=FileInspection.Resolve(store,"journal.tmp");using(var s=new FileStream(tmp,FileMode.Create,FileAccess.Write,FileShare.None)){var b=new UTF8Encoding(false).GetBytes(journal.ToString(Formatting.None));s.Write(b,0,b.Length);s.Flush(true);}if(File.Exists(Journal))File.Replace(tmp,Journal,null);else File.Move(tmp,Journal);}
    /// <summary>
    /// A leftover journal blocks a new batch until Recover runs. Each entry records the old and new
    /// SHA-256, where null means absent or delete, plus slot names in a new 32-hex folder: the
    /// third change uses id/2.old and id/2.new. The original is hashed, copied, and then both
    /// copies are hashed again, so a file that changes during backup throws. Protected paths throw,
    /// except ruRU realmlist.wtf when gameRealmlist is set and a replacement is given.
    /// </summary>
    public void Apply(IEnumerable<FileChange> changes,CancellationToken token,JObject receipt=null){guard();Directory.CreateDirectory(store);if(File.Exists(Journal))throw new InvalidDataException("Recovery required before update");var list=changes.ToList();if(list.Count==0||list.Count>100000)throw new InvalidDataException("Invalid transaction size");Rules.NoConflicts(list.Select(x=>Rules.Relative(x.Path)));var entries=new JArray();string id=Guid.NewGuid().ToString("N");Directory.CreateDirectory(FileInspection.Resolve(store,id));int index=0;foreach(var change in list){token.ThrowIfCancellationRequested();if(Rules.Protected(change.Path)&&(!gameRealmlist||change.Replacement==null||!change.Path.Equals("Data/ruRU/realmlist.wtf",StringComparison.OrdinalIgnoreCase)))throw new InvalidDataException("Protected transaction target");string target=FileInspection.Resolve(root,change.Path);if(Directory.Exists(target))throw new InvalidDataException("File target is directory");var entry=new JObject{["path"]=change.Path,["old"]=JValue.CreateNull(),["new"]=JValue.CreateNull(),["backup"]=id+"/"+(index)+".old",["prepared"]=id+"/"+(index++)+".new"};if(File.Exists(target)){string old=FileInspection.HashAsync(target,token).GetAwaiter().GetResult();Copy(target,FileInspection.Resolve(store,(string)entry["backup"]),token);if(FileInspection.HashAsync(FileInspection.Resolve(store,(string)entry["backup"]),token).GetAwaiter().GetResult()!=old||FileInspection.HashAsync(target,token).GetAwaiter().GetResult()!=old)throw new IOException("Original changed during backup");entry["old"]=old;}if(change.Replacement!=null){Rules.Hash(new JValue(change.Sha256));string prepared=FileInspection.Resolve(store,(string)entry["prepared"]);Copy(change.Replacement,prepared,token);if(FileInspection.HashAsync(prepared,token).GetAwaiter().GetResult()!=change.Sha256)throw new InvalidDataException("Replacement hash mismatch");entry["new"]=change.Sha256;}entries.Add(entry);}
// Nothing under the root has changed before this save. A failure earlier leaves only store files
// and no journal.
var journal=new JObject{["schema"]=1,["root"]=root,["id"]=id,["committed"]=false,["entries"]=entries,["receipt"]=receipt};token.ThrowIfCancellationRequested();guard();Save(journal);checkpoint?.Invoke("journal");
// Each target must still match its recorded old hash just before replacement, so an outside change
// stops the batch with the journal kept for Recover.
foreach(JObject entry in entries){token.ThrowIfCancellationRequested();guard();if(!Matches(FileInspection.Resolve(root,(string)entry["path"]),(string)entry["old"]))throw new IOException("Target changed before commit");WriteTarget(entry,"new","prepared",id);checkpoint?.Invoke("applied:"+(string)entry["path"]);}
// committed is saved before the receipt is written. An interruption after this point lets Recover
// keep the new files and rewrite state.json.
guard();journal["committed"]=true;Save(journal);checkpoint?.Invoke("committed");SaveReceipt(journal);File.Delete(Journal);}
    private void SaveReceipt(JObject journal){if(journal["receipt"]==null||journal["receipt"].Type==JTokenType.Null)return;if(!(journal["receipt"] is JObject))throw new InvalidDataException("Invalid transaction receipt");string target=FileInspection.Resolve(store,"state.json");string tmp=FileInspection.Resolve(store,"state.tmp");using(var s=new FileStream(tmp,FileMode.Create,FileAccess.Write,FileShare.None)){var b=new UTF8Encoding(false).GetBytes(journal["receipt"].ToString(Formatting.None));s.Write(b,0,b.Length);s.Flush(true);}if(File.Exists(target))File.Replace(tmp,target,null);else File.Move(tmp,target);}
    /// <summary>
    /// A null hash requires the path to be absent; otherwise the file must exist with that hash. A
    /// directory never matches.
    /// </summary>
    private static bool Matches(string path,string hash){return !Directory.Exists(path)&&(hash==null?!File.Exists(path):File.Exists(path)&&Hash(path)==hash);}
    /// <summary>
    /// The temporary copy is made next to the target, named path + ".braberex-lite-" + id, and it
    /// is verified before it replaces the target. With no recorded hash the target is deleted
    /// instead, which is how Recover removes a file that Apply created.
    /// </summary>
    private void WriteTarget(JObject entry,string hashField,string sourceField,string id){string target=FileInspection.Resolve(root,(string)entry["path"]);string temp=((string)entry["path"])+".braberex-lite-"+id;string fullTemp=FileInspection.Resolve(root,temp);string value=(string)entry[hashField];if(value!=null){string source=FileInspection.Resolve(store,(string)entry[sourceField]);if(!Matches(source,value))throw new InvalidDataException("Recovery copy is damaged");Copy(source,fullTemp);if(!Matches(fullTemp,value))throw new IOException("Target copy failed verification");guard();if(File.Exists(target))File.Replace(fullTemp,target,null);else File.Move(fullTemp,target);}else{guard();if(File.Exists(target))File.Delete(target);}if(File.Exists(fullTemp))File.Delete(fullTemp);}
    /// <summary>
    /// All checks run on every entry before any file is touched. Slot names must follow entry
    /// order, so entry 0 must use id/0.old and id/0.new. A committed target must match new. An
    /// uncommitted target may match old or new, and its backup must still match old.
    /// </summary>
    public void Recover(){guard();if(!File.Exists(Journal))return;if(new FileInfo(Journal).Length>33554432L)throw new InvalidDataException("Journal too large");JObject journal=SignedJson.Parse(File.ReadAllText(Journal));if(Rules.Integer(journal["schema"],1)!=1||Rules.Text(journal["root"])!=root||journal["committed"]==null||journal["committed"].Type!=JTokenType.Boolean)throw new InvalidDataException("Invalid journal identity");string id=Rules.Text(journal["id"]);if(!Regex.IsMatch(id,"^[a-f0-9]{32}$"))throw new InvalidDataException("Invalid journal id");var entries=journal["entries"] as JArray;if(entries==null||entries.Count==0||entries.Count>100000)throw new InvalidDataException("Invalid entries");Rules.NoConflicts(entries.Select(x=>Rules.Relative(Rules.Text(x["path"]))));int index=0;foreach(JToken token in entries){JObject entry=token as JObject;if(entry==null||Rules.Protected(Rules.Text(entry["path"]))&&(!gameRealmlist||!(entry["new"]!=null&&entry["new"].Type==JTokenType.String)||!Rules.Text(entry["path"]).Equals("Data/ruRU/realmlist.wtf",StringComparison.OrdinalIgnoreCase)))throw new InvalidDataException("Invalid journal path");foreach(string field in new[]{"old","new"}){if(entry[field]==null)throw new InvalidDataException("Missing journal hash");if(entry[field].Type!=JTokenType.Null)Rules.Hash(entry[field]);}if(Rules.Text(entry["backup"])!=id+"/"+index+".old"||Rules.Text(entry["prepared"])!=id+"/"+index+++".new")throw new InvalidDataException("Invalid recovery location");string active=FileInspection.Resolve(root,(string)entry["path"]);if((bool)journal["committed"]&&!Matches(active,(string)entry["new"]))throw new InvalidDataException("Committed target changed; recovery stopped");if(!Matches(active,(string)entry["old"])&&!Matches(active,(string)entry["new"]))throw new InvalidDataException("Target changed after interruption; originals retained");if(!(bool)journal["committed"]&&(string)entry["old"]!=null&&!Matches(FileInspection.Resolve(store,(string)entry["backup"]),(string)entry["old"]))throw new InvalidDataException("Backup damaged; recovery stopped");}
// Restoring in reverse undoes the latest replacements first. Targets already matching old are
// still rewritten from their backup.
if(!(bool)journal["committed"])foreach(JObject entry in entries.Reverse()){WriteTarget(entry,"old","backup",id);checkpoint?.Invoke("restored:"+(string)entry["path"]);}
// A committed batch only needs its receipt rewritten, because the client files already hold the
// new content.
if((bool)journal["committed"])SaveReceipt(journal);File.Delete(Journal);}
}
}
