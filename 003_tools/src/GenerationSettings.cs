using System;
using System.IO;
using System.Text;

static class GenerationSettings
{
    static string ConfigPath
    {
        get
        {
            var root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(root, "Cyrenex", "Generation", "target.txt");
        }
    }

    internal static string Load() { return LoadAt(ConfigPath); }
    internal static void Save(string target) { SaveAt(ConfigPath, target); }

    // Never throws: a missing/garbled config degrades to the
    // same default a fresh user gets.
    internal static string LoadAt(string path)
    {
        try
        {
            var info = new FileInfo(path);
            // An oversized file counts as garbled and is not read. A missing file makes
            // FileInfo.Length throw, which also ends in the default.
            if (info.Length > 4096) return ProgramTransfer.DefaultTarget;
            return ProgramTransfer.NormalizeTargetPath(File.ReadAllText(path, Encoding.UTF8).Trim());
        }
        catch { return ProgramTransfer.DefaultTarget; }
    }

    internal static void SaveAt(string path, string target)
    {
        // Normalize before persisting: the shop operator sees exactly what will
        // be used, and a stray space never becomes part of the saved path.
        var mapped = ProgramTransfer.NormalizeTargetPath(target);
        // The settings folder is created on first save. Errors are not caught here; the caller
        // reports them.
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, mapped, new UTF8Encoding(false));
    }
}
