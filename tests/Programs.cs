/*
 * Locates the repository root two levels above the test output and runs external programs with
 * quoted arguments and a 120-second limit. It also hands out GUID-named scratch folders under a
 * single per-run temp folder, which is deleted when the process exits.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

// Runs the built programs as the shop runs them: mono <program>.exe <arguments>.
static class Programs
{
    internal static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", ".."));
    internal static readonly string Build = Path.Combine(Root, "outputs", "norralio-live-release-2026-11-04", "build");
    static readonly string Scratch = Path.Combine(Path.GetTempPath(), "norralio-tests-" + Guid.NewGuid().ToString("N"));

    static Programs()
    {
        AppDomain.CurrentDomain.ProcessExit += delegate { if (Directory.Exists(Scratch)) Directory.Delete(Scratch, true); };
    }

    internal static int Run(string file, params string[] arguments)
    {
        // Each argument is wrapped in double quotes so that a path with spaces stays one argument.
        var start = new ProcessStartInfo(file, string.Join(" ", arguments.Select(argument => "\"" + argument + "\""))) { UseShellExecute = false };
        using (var process = Process.Start(start))
        {
            // After 120000 ms the process is killed, and the TimeoutException names the file and
            // the first argument.
            if (!process.WaitForExit(120000)) { process.Kill(); throw new TimeoutException(file + " " + arguments[0]); }
            return process.ExitCode;
        }
    }

    internal static int Mono(string program, params string[] arguments)
    {
        // The program path under Build becomes the first argument to mono.
        return Run("mono", new[] { Path.Combine(Build, program) }.Concat(arguments).ToArray());
    }

    internal static string Temporary()
    {
        string folder = Path.Combine(Scratch, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }
}
