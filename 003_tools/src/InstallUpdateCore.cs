/*
 * Replaces an installed application folder with a prepared sibling stage folder, guarded by a lock
 * file. `Commit` checks that the stage sits next to the target under the expected name and that
 * neither path contains reparse points. Under the exclusive writer lock it refuses to run while
 * the apps run from the target. It validates the stage against its manifest, copies files that
 * exist only in the old install into the stage, and validates again. It then renames the target
 * aside and the stage into place, returning the renamed-aside path or null.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

internal static class InstallRuntimeLock {
    /// <summary>
    /// The default lock lives under the per-user local application data folder.
    /// </summary>
    internal static string DefaultPath { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Cyrenex", "NORRALIOInstall", "runtime.lock"); } }
    internal static FileStream Acquire(bool writer, string customPath = null) {
        string path = Path.GetFullPath(customPath ?? DefaultPath);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // After the folder is created, every ancestor is checked, so a junction or symlink
        // anywhere up the chain rejects the lock location.
        for (DirectoryInfo parent = new DirectoryInfo(Path.GetDirectoryName(path)); parent != null; parent = parent.Parent) { if ((parent.Attributes & FileAttributes.ReparsePoint) != 0) { throw new IOException("Neveljavna mapa zaklepa posodobitve."); } }
        if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) { throw new IOException("Neveljaven zaklep posodobitve."); }
        // A writer opens ReadWrite with `FileShare.None`, so it fails while any other handle is
        // open. Readers open with `FileShare.Read`, so several readers coexist but exclude a
        // writer. The lock lasts as long as the returned stream stays open.
        return new FileStream(path, FileMode.OpenOrCreate, writer ? FileAccess.ReadWrite : FileAccess.Read, writer ? FileShare.None : FileShare.Read);
    }
}

internal static class InstallTransaction {
    private static string Hash(string file) { using (FileStream stream = File.OpenRead(file)) using (SHA256 sha = SHA256.Create()) { return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", ""); } }
    internal static void ValidateStage(string stage) {
        string manifest = Path.Combine(stage, "install-payload.json"); CheckNoLinks(manifest, false);
        // The manifest is capped at 2 MiB and read with a strict UTF-8 decoder that throws on
        // invalid bytes.
        if (!File.Exists(manifest) || new FileInfo(manifest).Length > 2097152) { throw new InvalidDataException("Manjka opis namestitvenega paketa."); }
        JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 2097152, RecursionLimit = 8 };
        Dictionary<string, object> payload = serializer.DeserializeObject(File.ReadAllText(manifest, new System.Text.UTF8Encoding(false, true))) as Dictionary<string, object>;
        // `schemaVersion` must deserialize as the integer 1, and a `files` key must be present.
        object version, value; if (payload == null || !payload.TryGetValue("schemaVersion", out version) || !(version is int) || (int)version != 1 || !payload.TryGetValue("files", out value)) { throw new InvalidDataException("Neveljaven namestitveni opis."); }
        object[] files = value as object[]; if (files == null || files.Length < 3 || files.Length > 5000) { throw new InvalidDataException("Neveljavno število namestitvenih datotek."); }
        HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (object raw in files) {
            Dictionary<string, object> entry = raw as Dictionary<string, object>; object pathObject, hashObject;
            if (entry == null || !entry.TryGetValue("path", out pathObject) || !(pathObject is string) || !entry.TryGetValue("sha256", out hashObject) || !(hashObject is string)) { throw new InvalidDataException("Neveljavna namestitvena datoteka."); }
            // Paths use forward slashes only and may not contain a colon or be rooted. Duplicates
            // are detected ignoring case, so `A.txt` and `a.txt` count as the same file.
            string rel = (string)pathObject; if (rel.Length == 0 || rel.Length > 240 || rel.IndexOf(':') >= 0 || rel.IndexOf('\\') >= 0 || Path.IsPathRooted(rel) || !seen.Add(rel)) { throw new InvalidDataException("Neveljavna pot namestitve."); }
            // Each segment must be a real name: not empty, `.` or `..`, and not ending in a dot or
            // space, which Windows drops from names and could make two entries collide.
            foreach (string part in rel.Split('/')) { if (part == "" || part == "." || part == ".." || part.EndsWith(".", StringComparison.Ordinal) || part.EndsWith(" ", StringComparison.Ordinal) || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) { throw new InvalidDataException("Neveljavna pot namestitve."); } }
            if (!Regex.IsMatch((string)hashObject, @"\A[A-Fa-f0-9]{64}\z")) { throw new InvalidDataException("Neveljavna kontrolna vsota namestitve."); }
            // Only files listed in the manifest are hashed; other files in the stage are not
            // checked here.
            string source = Path.Combine(stage, rel.Replace('/', Path.DirectorySeparatorChar)); CheckNoLinks(source, false);
            if (!File.Exists(source) || !string.Equals(Hash(source), (string)hashObject, StringComparison.OrdinalIgnoreCase)) { throw new InvalidDataException("Namestitveni paket ni popoln ali se je spremenil."); }
        }
        if (!seen.Contains("NORRALIO.exe") || !seen.Contains("NORRALIO.exe.config") || !seen.Contains("web/index.html")) { throw new InvalidDataException("V namestitvi manjka aplikacija."); }
    }
    /// <summary>
    /// Checks the file itself if it exists, then every existing ancestor directory; ancestors that
    /// do not exist yet are skipped. `directory` says whether `absolute` is itself the folder to
    /// start from.
    /// </summary>
    internal static void CheckNoLinks(string absolute, bool directory) {
        if (File.Exists(absolute) && (File.GetAttributes(absolute) & FileAttributes.ReparsePoint) != 0) { throw new IOException("Povezave v namestitvi niso dovoljene."); }
        for (DirectoryInfo d = new DirectoryInfo(directory ? absolute : Path.GetDirectoryName(absolute)); d != null; d = d.Parent) { if (d.Exists && (d.Attributes & FileAttributes.ReparsePoint) != 0) { throw new IOException("Povezave v poti namestitve niso dovoljene."); } }
    }
    internal static void NoRunningApps(string target) {
        // The trailing separator keeps a target such as `C:\App` from matching a process under
        // `C:\App2`.
        string prefix = target.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        foreach (string name in new[] { "NORRALIO", "NORRALIO-Generation" }) {
            foreach (Process process in Process.GetProcessesByName(name)) {
                using (process) { try { if (Path.GetFullPath(process.MainModule.FileName).StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) { throw new IOException("Zapri NORRALIO in pomožno okno Generation, nato ponovi posodobitev."); } }
                    catch (InvalidOperationException) { } catch (Win32Exception) { throw new IOException("Ni mogoče preveriti odprtega NORRALIO-a. Zapri NORRALIO in pomožno okno Generation."); } }
            }
        }
    }
    /// <summary>
    /// Recursively copies into the stage every file and folder of the old install that the stage
    /// lacks. Staged files are never overwritten and reparse points are skipped, so leftover files
    /// not in the package survive the swap.
    /// </summary>
    private static void PreserveUnowned(string from, string to) {
        if (!Directory.Exists(from)) { return; }
        foreach (string file in Directory.GetFiles(from)) { if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) == 0) { string name = Path.Combine(to, Path.GetFileName(file)); if (!File.Exists(name)) { File.Copy(file, name, false); } } }
        foreach (string directory in Directory.GetDirectories(from)) { if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) == 0) { string name = Path.Combine(to, Path.GetFileName(directory)); CheckNoLinks(name, true); Directory.CreateDirectory(name); PreserveUnowned(directory, name); } }
    }
    /// <summary>
    /// `move` and `checkProcesses` can be replaced for testing; they default to `Directory.Move`
    /// and `NoRunningApps`.
    /// </summary>
    internal static string Commit(string stagePath, string targetPath, string lockPath = null, Action<string, string> move = null, Action<string> checkProcesses = null) {
        string stage = Path.GetFullPath(stagePath).TrimEnd(Path.DirectorySeparatorChar), target = Path.GetFullPath(targetPath).TrimEnd(Path.DirectorySeparatorChar), parent = Path.GetDirectoryName(target);
        // The stage must be a sibling of the target named `<target name>.stage-…`, for example
        // `C:\Apps\Tool` with `C:\Apps\Tool.stage-1`. UNC paths and targets without a parent
        // folder are refused.
        if (string.IsNullOrEmpty(parent) || stage.StartsWith(@"\\") || target.StartsWith(@"\\") || !string.Equals(Path.GetDirectoryName(stage), parent, StringComparison.OrdinalIgnoreCase) || !Path.GetFileName(stage).StartsWith(Path.GetFileName(target) + ".stage-", StringComparison.Ordinal)) { throw new IOException("Neveljavna pripravljalna mapa namestitve."); }
        CheckNoLinks(target, true); CheckNoLinks(stage, true);
        // A fresh GUID keeps the renamed-aside folder from colliding with an earlier one.
        string previous = target + ".previous-" + Guid.NewGuid().ToString("N"); bool movedPrevious = false;
        Action<string, string> moveDirectory = move ?? Directory.Move;
        using (InstallRuntimeLock.Acquire(true, lockPath)) {
            (checkProcesses ?? NoRunningApps)(target); ValidateStage(stage); PreserveUnowned(target, stage); ValidateStage(stage);
            // If the target was moved aside but the stage move failed, the old folder is moved
            // back when the target is still missing, and the original error is rethrown.
            try { if (Directory.Exists(target)) { moveDirectory(target, previous); movedPrevious = true; } moveDirectory(stage, target); }
            catch { if (movedPrevious && !Directory.Exists(target)) { moveDirectory(previous, target); } throw; }
        }
        // The old install is left for the caller to keep or delete; the result is null when no
        // target existed.
        return movedPrevious ? previous : null;
    }
}
