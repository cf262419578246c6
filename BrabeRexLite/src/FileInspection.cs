/*
 * Provides path and hash helpers used across the launcher, plus the stored launcher settings.
 * Resolve turns a client-relative path into a full path and rejects it if it leaves the root, is
 * too long, or passes through a link. HashAsync gives a file's SHA-256 as lowercase hex.
 * LauncherPreferences reads a small JSON file field by field with defaults. It writes the file
 * through a temporary sibling that replaces the real file or becomes it, and both names are
 * checked by Resolve first.
 */
using System;using System.IO;using System.Linq;using System.Threading;using System.Threading.Tasks;using System.Security.Cryptography;using Newtonsoft.Json;using Newtonsoft.Json.Linq;
namespace BrabeRex.Lite {
public static class FileInspection{
/// <summary>
/// The prefix test adds a trailing separator, so a sibling such as C:\GameX does not pass as inside
/// C:\Game. Full paths of 248 characters or more are rejected. The loop then checks the target and
/// every ancestor up to the drive root for a reparse point, skipping parts that do not exist yet.
/// </summary>
public static string Resolve(string root,string relative){Rules.Relative(relative);string rootFull=Path.GetFullPath(root);string full=Path.GetFullPath(Path.Combine(rootFull,relative.Replace('/',Path.DirectorySeparatorChar)));if(!full.StartsWith(rootFull.TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Path outside client");if(full.Length>=248)throw new InvalidDataException(UiText.Get("Слишком длинный путь для Windows 7 (")+full.Length+UiText.Get(" символов): ")+relative);for(string item=full;item!=null;item=Path.GetDirectoryName(item)){try{if((File.GetAttributes(item)&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("Links/junctions are not allowed");}catch(FileNotFoundException){}catch(DirectoryNotFoundException){}if(item==Path.GetPathRoot(item))break;}return full;}
/// <summary>
/// Reads 64 KiB chunks and reports the running byte total after each one. Cancellation is checked
/// by every read and once more before finishing, and the result is always 64 lowercase hex
/// characters.
/// </summary>
public static async Task<string> HashAsync(string path,CancellationToken token,Action<long> progress=null){using(var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read,65536,true))using(var hash=SHA256.Create()){byte[] buffer=new byte[65536];long total=0;int read;while((read=await stream.ReadAsync(buffer,0,buffer.Length,token).ConfigureAwait(false))!=0){hash.TransformBlock(buffer,0,read,buffer,0);total+=read;progress?.Invoke(total);}token.ThrowIfCancellationRequested();hash.TransformFinalBlock(buffer,0,0);return BitConverter.ToString(hash.Hash).Replace("-","").ToLowerInvariant();}}
}
public sealed class LauncherPreferences{
 public string Language{get;set;}="auto";
 public string GameLocale{get;set;}
 public bool CloseToTray{get;set;}=true;
 public bool MinimizeToTray{get;set;}=true;
 public bool ClearCache{get;set;}=true;
 public bool CheckUpdates{get;set;}=true;
 /// <summary>
 /// A missing file gives all defaults, and a file over 16384 bytes throws. An unrecognized language
 /// or gameLanguage string is ignored and leaves "auto" or null, while the four flags go through
 /// Read.
 /// </summary>
 public static LauncherPreferences Load(string path){if(!File.Exists(path))return new LauncherPreferences();if(new FileInfo(path).Length>16384L)throw new InvalidDataException(UiText.Get("Слишком большой файл настроек."));JObject value=SignedJson.Parse(File.ReadAllText(path));LauncherPreferences result=new LauncherPreferences();JToken language=value["language"];if(language!=null&&language.Type==JTokenType.String&&UiText.IsPreference((string)language))result.Language=(string)language;JToken gameLanguage=value["gameLanguage"];if(gameLanguage!=null&&gameLanguage.Type==JTokenType.String&&GameLanguage.IsSupported((string)gameLanguage))result.GameLocale=(string)gameLanguage;result.CloseToTray=Read(value,"closeToTray",true);result.MinimizeToTray=Read(value,"minimizeToTray",true);result.ClearCache=Read(value,"clearCache",true);result.CheckUpdates=Read(value,"checkUpdates",true);return result;}
 /// <summary>
 /// An absent flag takes the fallback. A flag of any other type, including an explicit JSON null,
 /// throws instead of being ignored.
 /// </summary>
 private static bool Read(JObject value,string name,bool fallback){if(value[name]==null)return fallback;if(value[name].Type!=JTokenType.Boolean)throw new InvalidDataException(UiText.Get("Некорректная настройка: ")+name);return (bool)value[name];}
 public void Save(string path){
  // The Resolve results are discarded. These calls only make Save throw if the file or its
  // temporary sibling would be too long or sit under a link.
  Directory.CreateDirectory(Path.GetDirectoryName(path));FileInspection.Resolve(Path.GetDirectoryName(path),Path.GetFileName(path));
  string temp=path+".tmp";FileInspection.Resolve(Path.GetDirectoryName(path),Path.GetFileName(temp));
  JObject value=new JObject{["language"]=Language,["gameLanguage"]=GameLocale,["closeToTray"]=CloseToTray,["minimizeToTray"]=MinimizeToTray,["clearCache"]=ClearCache,["checkUpdates"]=CheckUpdates};File.WriteAllText(temp,value.ToString());
  // File.Replace swaps in the new content when the file exists; otherwise the temporary file is
  // simply renamed into place.
  if(File.Exists(path))File.Replace(temp,path,null);else File.Move(temp,path);
}}}
