/*
 * Commits a staged install by swapping directories. The stage must be a sibling named after the
 * target, and its JSON manifest must list files whose SHA-256 hashes match. Files from the old
 * install are copied into the stage first. Commit runs all checks, copying and moves under the
 * writer lock and keeps the old directory as a uniquely named backup.
 */
using System;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
internal static class InstallTransaction {
 /// <summary>
 /// Returns uppercase hex without dashes, so callers compare it case-insensitively with manifest
 /// values.
 /// </summary>
 private static string Hash(string file) { using(FileStream f=File.OpenRead(file)) using(SHA256 h=SHA256.Create()) return BitConverter.ToString(h.ComputeHash(f)).Replace("-",""); }
 internal static void ValidateStage(string stage) {
  string manifest=Path.Combine(stage,"install-payload.json"); CheckNoLinks(manifest,false); if(!File.Exists(manifest)||new FileInfo(manifest).Length>2097152) throw new InvalidDataException("Manjka opis namestitvenega paketa.");
  var jsonSerializer=new JavaScriptSerializer{MaxJsonLength=2097152,RecursionLimit=8};
  // Decoding throws on invalid UTF-8 bytes. A root that is not a JSON object yields null and is
  // rejected next.
  var root=jsonSerializer.DeserializeObject(File.ReadAllText(manifest,new UTF8Encoding(false,true))) as Dictionary<string,object>;
  if(root==null||!root.TryGetValue("schemaVersion",out object schema)||!(schema is int)||(int)schema!=1||!root.TryGetValue("files",out object filesValue)) throw new InvalidDataException("Neveljaven namestitveni opis.");
  object[] files=filesValue as object[]; if(files==null||files.Length<3||files.Length>5000) throw new InvalidDataException("Neveljavno število namestitvenih datotek.");
  // Paths must be relative, use forward slashes only, have at most 240 characters and be unique
  // ignoring case. No segment may be empty, . or .., end in a dot or space, or hold invalid name
  // characters: "web/index.html" passes, while "web//a" and "../x" fail. Each staged file must
  // exist outside links and hash to its listed value.
  var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase); foreach(object raw in files){ var item=raw as Dictionary<string,object>; if(item==null||!item.TryGetValue("path",out object pathValue)||!(pathValue is string)||!item.TryGetValue("sha256",out object hashValue)||!(hashValue is string)) throw new InvalidDataException("Neveljavna namestitvena datoteka."); string path=(string)pathValue; if(path.Length==0||path.Length>240||path.IndexOf(':')>=0||path.IndexOf('\\')>=0||Path.IsPathRooted(path)||!seen.Add(path)) throw new InvalidDataException("Neveljavna pot namestitve."); foreach(string part in path.Split('/')) if(part==""||part=="."||part==".."||part.EndsWith(".",StringComparison.Ordinal)||part.EndsWith(" ",StringComparison.Ordinal)||part.IndexOfAny(Path.GetInvalidFileNameChars())>=0) throw new InvalidDataException("Neveljavna pot namestitve."); if(!Regex.IsMatch((string)hashValue,"\\A[A-Fa-f0-9]{64}\\z")) throw new InvalidDataException("Neveljavna kontrolna vsota namestitve."); string p=Path.Combine(stage,path.Replace('/',Path.DirectorySeparatorChar)); CheckNoLinks(p,false); if(!File.Exists(p)||!string.Equals(Hash(p),(string)hashValue,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Namestitveni paket ni popoln ali se je spremenil."); }
  if(!seen.Contains("NORRALIO.exe")||!seen.Contains("NORRALIO.exe.config")||!seen.Contains("web/index.html")) throw new InvalidDataException("V namestitvi manjka aplikacija.");
 }
 /// <summary>
 /// Walks from the directory itself, or a file's parent, up to the root, skipping ancestors that
 /// don't exist yet.
 /// </summary>
 internal static void CheckNoLinks(string absolute,bool directory){ if(File.Exists(absolute)&&(File.GetAttributes(absolute)&FileAttributes.ReparsePoint)!=0) throw new IOException("Povezave v namestitvi niso dovoljene."); for(DirectoryInfo d=new DirectoryInfo(directory?absolute:Path.GetDirectoryName(absolute));d!=null;d=d.Parent) if(d.Exists&&(d.Attributes&FileAttributes.ReparsePoint)!=0) throw new IOException("Povezave v poti namestitve niso dovoljene."); }
 /// <summary>
 /// The trailing separator keeps a target of C:\App from matching a process under C:\App2.
 /// InvalidOperationException, raised for example when a process has exited, is ignored. An
 /// unreadable module becomes an IOException, and the IOException for a match passes through
 /// uncaught.
 /// </summary>
 internal static void NoRunningApps(string target){ string prefix=target.TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar; foreach(string name in new[]{"NORRALIO","NORRALIO-Generation"}) foreach(Process p in Process.GetProcessesByName(name)) using(p){ try{ if(Path.GetFullPath(p.MainModule.FileName).StartsWith(prefix,StringComparison.OrdinalIgnoreCase)) throw new IOException("Zapri NORRALIO in pomožno okno Generation, nato ponovi posodobitev."); }catch(InvalidOperationException){}catch(Win32Exception){throw new IOException("Ni mogoče preveriti odprtega NORRALIO-a. Zapri NORRALIO in pomožno okno Generation.");} } }
 /// <summary>
 /// Recursively copies each file the stage lacks and never overwrites staged ones, so extra files
 /// from the old install survive the swap. Reparse-point entries are skipped, and new
 /// subdirectories are link-checked before creation.
 /// </summary>
 private static void PreserveUnowned(string from,string to){ if(!Directory.Exists(from))return; foreach(string f in Directory.GetFiles(from)) if((File.GetAttributes(f)&FileAttributes.ReparsePoint)==0){string t=Path.Combine(to,Path.GetFileName(f));if(!File.Exists(t))File.Copy(f,t,false);} foreach(string d in Directory.GetDirectories(from)) if((File.GetAttributes(d)&FileAttributes.ReparsePoint)==0){string t=Path.Combine(to,Path.GetFileName(d));CheckNoLinks(t,true);Directory.CreateDirectory(t);PreserveUnowned(d,t);} }
 internal static string Commit(string stagePath,string targetPath,string lockPath=null,Action<string,string> move=null,Action<string> checkProcesses=null) {
  string stage=Path.GetFullPath(stagePath).TrimEnd(Path.DirectorySeparatorChar),target=Path.GetFullPath(targetPath).TrimEnd(Path.DirectorySeparatorChar),parent=Path.GetDirectoryName(target);
  // For a target of C:\Apps\X, the stage must be a non-UNC sibling such as C:\Apps\X.stage-1. The
  // parent match ignores case, but the name prefix match does not.
  if(string.IsNullOrEmpty(parent)||stage.StartsWith("\\\\")||target.StartsWith("\\\\")||!string.Equals(Path.GetDirectoryName(stage),parent,StringComparison.OrdinalIgnoreCase)||!Path.GetFileName(stage).StartsWith(Path.GetFileName(target)+".stage-",StringComparison.Ordinal))throw new IOException("Neveljavna pripravljalna mapa namestitve.");
  // Validation repeats after the copy so the moved stage still matches the manifest. On failure,
  // the backup is restored only if the old directory was moved and the target is now empty.
  CheckNoLinks(target,true);CheckNoLinks(stage,true);string backup=target+".previous-"+Guid.NewGuid().ToString("N");bool movedOld=false;var moveDirectory=move??new Action<string,string>(Directory.Move);using(InstallRuntimeLock.Acquire(true,lockPath)){(checkProcesses??new Action<string>(NoRunningApps))(target);ValidateStage(stage);PreserveUnowned(target,stage);ValidateStage(stage);try{if(Directory.Exists(target)){moveDirectory(target,backup);movedOld=true;}moveDirectory(stage,target);}catch{if(movedOld&&!Directory.Exists(target))moveDirectory(backup,target);throw;}}
  // Returns null when no previous install existed; otherwise returns the backup path, which is
  // left in place.
  return movedOld?backup:null;
 }
}
