/*
 * Replaces an installed directory with a staged sibling in one guarded swap. Commit checks the
 * stage's name and location and rejects reparse points on either path. Then, under an exclusive
 * runtime lock, it checks for running processes, verifies the manifest hashes, copies in files
 * only the old install has, and verifies again. Last it renames the old directory out and the
 * stage in, renaming back if the second rename fails. The self-tests run these paths inside a
 * throwaway temporary directory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

static class InstallTransaction {
    /// <summary>
    /// Produces the uppercase, dash-free hex SHA-256 of the file's bytes, which is compared
    /// case-insensitively against each manifest hash.
    /// </summary>
    static string Hash(string file){
        using(var stream=File.OpenRead(file)) using(var sha=SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","");
    }
    /// <summary>
    /// Accepts a stage only if install-payload.json, at most 2 MiB, has schemaVersion 1 and a files
    /// array of 3 to 5000 entries, each with a unique relative path and a file whose hash matches.
    /// Files that the manifest does not list are not examined.
    /// </summary>
    internal static void ValidateStage(string stage) {
        string manifestPath=Path.Combine(stage,"install-payload.json");
        CheckNoLinks(manifestPath,false);
        if(!File.Exists(manifestPath) || new FileInfo(manifestPath).Length>2*1024*1024)throw new InvalidDataException("Manjka opis namestitvenega paketa.");
        // The serializer yields dictionaries for objects, object arrays for arrays and int for
        // small integers, so a schemaVersion of "1" or 1.5 fails the int test below.
        var serializer=new JavaScriptSerializer{MaxJsonLength=2*1024*1024,RecursionLimit=8};
        var root=serializer.DeserializeObject(File.ReadAllText(manifestPath,new UTF8Encoding(false,true))) as Dictionary<string,object>;
        object raw, version;
        if(root==null || !root.TryGetValue("schemaVersion",out version) || !(version is int) || (int)version!=1 || !root.TryGetValue("files",out raw))throw new InvalidDataException("Neveljaven namestitveni opis.");
        var files=raw as object[]; if(files==null || files.Length<3 || files.Length>5000)throw new InvalidDataException("Neveljavno število namestitvenih datotek.");
        var paths=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach(object item in files){
            var entry=item as Dictionary<string,object>; object p,h;
            if(entry==null || !entry.TryGetValue("path",out p) || !(p is string) || !entry.TryGetValue("sha256",out h) || !(h is string))throw new InvalidDataException("Neveljavna namestitvena datoteka.");
            // Paths must use forward slashes only, and the set ignores case. Listing both
            // web/index.html and Web/Index.html therefore fails as a duplicate, as both would name
            // one file on Windows.
            string path=(string)p; if(path.Length==0 || path.Length>240 || path.IndexOf(':')>=0 || path.IndexOf('\\')>=0 || Path.IsPathRooted(path) || !paths.Add(path))throw new InvalidDataException("Neveljavna pot namestitve.");
            // Each segment is checked separately, so a/../b fails on its .. part and a//b on its
            // empty part. Trailing dots and spaces are refused because Windows drops them, which
            // would let two listed names reach one file.
            foreach(string part in path.Split('/'))if(part=="" || part=="." || part==".." || part.EndsWith(".",StringComparison.Ordinal) || part.EndsWith(" ",StringComparison.Ordinal) || part.IndexOfAny(Path.GetInvalidFileNameChars())>=0)throw new InvalidDataException("Neveljavna pot namestitve.");
            if(!Regex.IsMatch((string)h,"\\A[A-Fa-f0-9]{64}\\z"))throw new InvalidDataException("Neveljavna kontrolna vsota namestitve.");
            string file=Path.Combine(stage,path.Replace('/',Path.DirectorySeparatorChar)); CheckNoLinks(file,false);
            if(!File.Exists(file) || !string.Equals(Hash(file),(string)h,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Namestitveni paket ni popoln ali se je spremenil.");
        }
        if(!paths.Contains("NORRALIO.exe")||!paths.Contains("NORRALIO.exe.config")||!paths.Contains("web/index.html"))throw new InvalidDataException("V namestitvi manjka aplikacija.");
    }
    /// <summary>
    /// Throws if the path is a reparse-point file, then walks up to the root from the directory
    /// (the path itself when directory is true, else its parent), throwing at any existing
    /// reparse-point directory. Missing directories are skipped, so a target that does not exist
    /// yet passes.
    /// </summary>
    internal static void CheckNoLinks(string absolute, bool directory) {
        if(File.Exists(absolute) && (File.GetAttributes(absolute)&FileAttributes.ReparsePoint)!=0)throw new IOException("Povezave v namestitvi niso dovoljene.");
        for(var d=new DirectoryInfo(directory?absolute:Path.GetDirectoryName(absolute));d!=null;d=d.Parent)if(d.Exists && (d.Attributes&FileAttributes.ReparsePoint)!=0)throw new IOException("Povezave v poti namestitve niso dovoljene.");
    }
    internal static void NoRunningApps(string target){
        // The trailing separator limits the match to paths inside the target: for target
        // C:\Apps\NORRALIO, a process in C:\Apps\NORRALIO2 does not match.
        string prefix=target.TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
        foreach(string name in new[]{"NORRALIO","NORRALIO-Generation"}) foreach(Process p in Process.GetProcessesByName(name))using(p)try{
            // An InvalidOperationException, such as for a process that has exited, skips that
            // process. A Win32Exception from reading its module path becomes an IOException, so a
            // process that cannot be inspected also blocks the install.
            if(Path.GetFullPath(p.MainModule.FileName).StartsWith(prefix,StringComparison.OrdinalIgnoreCase))throw new IOException("Zapri NORRALIO in pomožno okno Generation, nato ponovi posodobitev.");
        }catch(InvalidOperationException){}catch(System.ComponentModel.Win32Exception){throw new IOException("Ni mogoče preveriti odprtega NORRALIO-a. Zapri NORRALIO in pomožno okno Generation.");}
    }
    /// <summary>
    /// Recursively copies into the stage each file and directory of the current install whose name
    /// the stage lacks, skipping reparse points. Existing destinations are never overwritten, so
    /// staged files win while files such as user-note.txt carry over.
    /// </summary>
    private static void PreserveUnowned(string from,string to){
        if(!Directory.Exists(from))return;
        foreach(string file in Directory.GetFiles(from)){if((File.GetAttributes(file)&FileAttributes.ReparsePoint)!=0)continue;string dest=Path.Combine(to,Path.GetFileName(file));if(!File.Exists(dest))File.Copy(file,dest,false);}
        foreach(string dir in Directory.GetDirectories(from)){if((File.GetAttributes(dir)&FileAttributes.ReparsePoint)!=0)continue;string dest=Path.Combine(to,Path.GetFileName(dir));CheckNoLinks(dest,true);Directory.CreateDirectory(dest);PreserveUnowned(dir,dest);}
    }
    /// <summary>
    /// Returns the renamed old directory, left on disk, or null on a first install. The move and
    /// checkProcesses parameters default to Directory.Move and NoRunningApps and can be swapped, as
    /// the self-tests do.
    /// </summary>
    internal static string Commit(string stagePath,string targetPath,string lockPath=null,Action<string,string> move=null,Action<string> checkProcesses=null){
        string stage=Path.GetFullPath(stagePath).TrimEnd(Path.DirectorySeparatorChar);
        string target=Path.GetFullPath(targetPath).TrimEnd(Path.DirectorySeparatorChar);
        string parent=Path.GetDirectoryName(target);
        if(string.IsNullOrEmpty(parent)||stage.StartsWith(@"\\")||target.StartsWith(@"\\")||!string.Equals(Path.GetDirectoryName(stage),parent,StringComparison.OrdinalIgnoreCase)||
           !Path.GetFileName(stage).StartsWith(Path.GetFileName(target)+".stage-",StringComparison.Ordinal)) throw new IOException("Neveljavna pripravljalna mapa namestitve.");
        CheckNoLinks(target,true); CheckNoLinks(stage,true);
        string previous=target+".previous-"+Guid.NewGuid().ToString("N");
        bool hadCurrent=false;
        var rename=move ?? Directory.Move;
        // The exclusive lock covers the checks and both renames. In the self-tests, any shared
        // holder makes this acquire throw IOException, so nothing moves.
        using(InstallRuntimeLock.Acquire(true,lockPath)){
            (checkProcesses ?? NoRunningApps)(target);
            // A corrupt or incomplete stage throws InvalidDataException here, before anything is
            // copied into it or renamed.
            ValidateStage(stage);
            PreserveUnowned(target,stage);
            ValidateStage(stage); // user-cache preservation must not weaken app identity
            // If the first rename fails, hadCurrent is still false and nothing needs undoing. If
            // the second fails, previous is renamed back; the self-test sees this as three moves:
            // out, failed in, restore. The exception is rethrown and the stage stays where it was.
            try{
                if(Directory.Exists(target)){rename(target,previous);hadCurrent=true;}
                rename(stage,target);
            }catch{ if(hadCurrent && !Directory.Exists(target))rename(previous,target); throw; }
        }
        return hadCurrent?previous:null;
    }
}

/// <summary>
/// Exercises the runtime lock and Commit in a unique temporary directory, appending PASS or FAIL
/// lines and reporting Passed only when nothing failed.
/// </summary>
static class InstallTransactionSelfTests {
    internal static DirectTestResult Run() {
        int count=0,failures=0;var report=new StringBuilder("Transactional installer tests; isolated temporary roots, no installation.\r\n");
        Action<bool,string> check=(value,name)=>{count++;if(!value)failures++;report.Append(value?"PASS ":"FAIL ").Append(name).Append("\r\n");};
        string temp=Path.Combine(Path.GetTempPath(),"norralio-install-tests-"+Guid.NewGuid().ToString("N")); Directory.CreateDirectory(temp);
        string gate=Path.Combine(temp,"gate","runtime.lock");
        Action<string>noLive=delegate(string target){};
        // An unexpected exception counts as one failure. The finally block deletes the temporary
        // root only if it lies under the system temp path and carries the test prefix, and throws
        // otherwise.
        try{
            using(var shared=InstallRuntimeLock.Acquire(false,gate)){
            using(InstallRuntimeLock.Acquire(false,gate))check(true,"app and helper share runtime lock");
            bool writeWhileActive=false; try{using(InstallRuntimeLock.Acquire(true,gate)){}}catch(IOException){writeWhileActive=true;}
            check(writeWhileActive,"active app or helper blocks installer writer");
            }
            using(var exclusive=InstallRuntimeLock.Acquire(true,gate)){
            bool appWhileWriting=false; try{using(InstallRuntimeLock.Acquire(false,gate)){}}catch(IOException){appWhileWriting=true;}
            check(appWhileWriting,"installer writer blocks new app/helper start");
            }
        string target=Path.Combine(temp,"NORRALIO"), firstStage=target+".stage-good";
        Payload(target,"old"); Payload(firstStage,"new"); File.WriteAllText(Path.Combine(target,"user-note.txt"),"keep");
        string previous=InstallTransaction.Commit(firstStage,target,gate,null,noLive);
        check(File.ReadAllText(Path.Combine(target,"NORRALIO.exe"))=="new:NORRALIO.exe","complete payload becomes current");
        check(File.ReadAllText(Path.Combine(previous,"NORRALIO.exe"))=="old:NORRALIO.exe","previous payload retained for recovery");
        check(File.ReadAllText(Path.Combine(target,"user-note.txt"))=="keep","unowned user file retained in current install");
        check(!Directory.Exists(firstStage),"successful stage moved, not copied over live files");
        string failingStage=target+".stage-fail"; Payload(failingStage,"failed");
        // Failing on the second call, the stage-to-target rename, forces Commit's rollback to make
        // a third move restoring the previous directory.
        int moves=0; Action<string,string>injectedMove=delegate(string from,string to){moves++;if(moves==2)throw new IOException("injected second rename failure");Directory.Move(from,to);};
        bool failed=false; try{InstallTransaction.Commit(failingStage,target,gate,injectedMove,noLive);}catch(IOException){failed=true;}
        check(failed && moves==3 && File.ReadAllText(Path.Combine(target,"NORRALIO.exe"))=="new:NORRALIO.exe","failed commit restores original directory atomically");
        check(Directory.Exists(failingStage),"failed stage remains available for diagnosis");
        // Overwriting web/index.html after the manifest was written breaks its hash, so
        // ValidateStage throws before any rename.
        string corruptStage=target+".stage-corrupt"; Payload(corruptStage,"bad"); File.WriteAllText(Path.Combine(corruptStage,"web","index.html"),"tampered");
        bool corruptRejected=false; try{InstallTransaction.Commit(corruptStage,target,gate,null,noLive);}catch(InvalidDataException){corruptRejected=true;}
        check(corruptRejected && File.ReadAllText(Path.Combine(target,"NORRALIO.exe"))=="new:NORRALIO.exe","bad staged hash leaves installed payload untouched");
        string heldStage=target+".stage-held"; Payload(heldStage,"held");
        // A shared lock held here makes Commit's exclusive acquire fail, leaving the stage and the
        // target as they were.
        using(var held=InstallRuntimeLock.Acquire(false,gate)){
        bool liveRejected=false; try{InstallTransaction.Commit(heldStage,target,gate,null,noLive);}catch(IOException){liveRejected=true;}
        check(liveRejected && Directory.Exists(heldStage) && File.ReadAllText(Path.Combine(target,"NORRALIO.exe"))=="new:NORRALIO.exe","live runtime lock leaves both directories unchanged");
        }
        bool legacyGuardRejected=false;
        try{ InstallTransaction.Commit(heldStage,target,gate,null,delegate(string t){throw new IOException("legacy app running");}); }catch(IOException){legacyGuardRejected=true;}
        check(legacyGuardRejected && File.ReadAllText(Path.Combine(target,"NORRALIO.exe"))=="new:NORRALIO.exe","legacy process guard precedes any replacement");
        bool unownedRejected=false;
        try{InstallTransaction.Commit(Path.Combine(temp,"unrelated"),target,gate,null,noLive);}catch(IOException){unownedRejected=true;}
        check(unownedRejected,"unowned stage path rejected");
        string first=Path.Combine(temp,"First"), firstStage2=first+".stage-first"; Payload(firstStage2,"initial");
        check(InstallTransaction.Commit(firstStage2,first,gate,null,noLive)==null && File.ReadAllText(Path.Combine(first,"NORRALIO.exe"))=="initial:NORRALIO.exe","initial installation uses same staging validation");
        string lockedStage=target+".stage-locked"; Payload(lockedStage,"locked");
        // Opening NORRALIO.exe with FileShare.None stops the target directory from being renamed,
        // so the first rename fails and nothing moves.
        using(FileStream open=new FileStream(Path.Combine(target,"NORRALIO.exe"),FileMode.Open,FileAccess.Read,FileShare.None)){
            bool busyRejected=false;try{InstallTransaction.Commit(lockedStage,target,gate,null,noLive);}catch(IOException){busyRejected=true;}
            check(busyRejected && Directory.Exists(target) && Directory.Exists(lockedStage),"locked payload cannot be replaced and stage is retained");
        }
        }catch(Exception ex){failures++;report.Append("FAIL unexpected ").Append(ex.GetType().Name).Append(": ").Append(ex.Message).Append("\r\n");}
        finally{ string root=Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar; if(!Path.GetFullPath(temp).StartsWith(root,StringComparison.OrdinalIgnoreCase)||!Path.GetFileName(temp).StartsWith("norralio-install-tests-",StringComparison.Ordinal))throw new InvalidOperationException("Unexpected test cleanup root"); Directory.Delete(temp,true); }
        report.Append(count).Append(" transaction tests; ").Append(failures).Append(" failures. No real install, user cache or CNC access.\r\n");
        return new DirectTestResult{Passed=failures==0,Report=report.ToString()};
    }
    private static string Digest(byte[] bytes){using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-","");}
    /// <summary>
    /// Builds a minimal valid stage: the three required files, each containing label:name so that
    /// installs can be told apart, plus a schemaVersion 1 manifest with their hashes.
    /// </summary>
    private static void Payload(string root,string label){
        Directory.CreateDirectory(Path.Combine(root,"web"));
        var files=new List<Dictionary<string,object>>();
        foreach(string name in new[]{"NORRALIO.exe","NORRALIO.exe.config","web/index.html"}){byte[] bytes=Encoding.UTF8.GetBytes(label+":"+name);File.WriteAllBytes(Path.Combine(root,name.Replace('/',Path.DirectorySeparatorChar)),bytes);files.Add(new Dictionary<string,object>{{"path",name},{"sha256",Digest(bytes)}});}
        File.WriteAllText(Path.Combine(root,"install-payload.json"),new JavaScriptSerializer().Serialize(new{schemaVersion=1,files=files}),new UTF8Encoding(false));
    }
}
