/*
 * Starts the local app and decides what each launch does from its command-line arguments. Some
 * arguments run a diagnostic that writes a text report to a file and returns an exit code. A
 * `.luftcnc` file argument is handed to the bundled generation helper. Otherwise the launch takes
 * an install lock, makes sure a WebView2 runtime can be found, and allows one instance per Windows
 * user through a named mutex. It then serves the `web` folder on the fixed loopback port and runs
 * the desktop window, or only a message loop. The static path properties and `NativeArchitecture`
 * are shared by the loader setup, the reports and the launch path.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

static class LocalLauncher
{
    internal const string AppName = "NORRALIO lokalno";
    internal static readonly Version CurrentVersion = new Version(1, 6, 3);
    /// <summary>
    /// The port number is also written literally into `AppOrigin` and the mutex name, so all three
    /// must change together.
    /// </summary>
    internal const int Port = 43127;
    internal const string AppOrigin = "http://127.0.0.1:43127";
    internal const string AppUrl = AppOrigin + "/narocila";
    internal const string PretokOrigin =
        "https://flow-prototype.example";
    internal const string UpdatesOrigin = "https://posodobitve.cyrenex.si";
    /// <summary>
    /// Set once `ConfigureLoader` has chosen the loader folder, so later runtime probes skip that
    /// step.
    /// </summary>
    static bool loaderConfigured;

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool IsWow64Process2(IntPtr process, out ushort processMachine, out ushort nativeMachine);

    /// <summary>
    /// Resolved next to the executable and passed to `LoopbackHost` as the folder it serves;
    /// `--check` looks here for `index.html`.
    /// </summary>
    internal static string WebDirectory
    {
        get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "web"); }
    }

    internal static string RefreshStorePath
    {
        get
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Cyrenex",
                "NORRALIODirectAuth",
                "refresh.dpapi");
        }
    }

    internal static string GenerationDirectory
    {
        get
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Cyrenex",
                "GenerationDirect");
        }
    }

    internal static string HelperPath
    {
        get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NORRALIO-Generation.exe"); }
    }

    internal static string UpdateDirectory
    {
        get
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Cyrenex",
                "NORRALIOUpdates");
        }
    }

    internal static string ProfileDirectory
    {
        get
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Cyrenex",
                "NORRALIOWebView2Browser");
        }
    }

    internal static string RuntimeSetupPath
    {
        get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MicrosoftEdgeWebview2Setup.exe"); }
    }

    /// <summary>
    /// Picks the `runtimes/win-*` folder name. `IsWow64Process2` reports 0 as the process machine
    /// when the process is not emulated, so the native machine is used then. An x86 process under
    /// WOW64 on x64 therefore gets "x86", matching the bitness it can actually load. For unknown
    /// machine values, or where the API is absent, the pointer size decides.
    /// </summary>
    internal static string NativeArchitecture()
    {
        try
        {
            ushort processMachine;
            ushort nativeMachine;
            if (IsWow64Process2(Process.GetCurrentProcess().Handle, out processMachine, out nativeMachine))
            {
                var machine = processMachine == 0 ? nativeMachine : processMachine;
                if (machine == 0xaa64) return "arm64";
                if (machine == 0x8664) return "x64";
                if (machine == 0x014c) return "x86";
            }
        }
        catch (EntryPointNotFoundException)
        {
            // Pre-Windows-10 platforms lack this API.
        }
        return IntPtr.Size == 8 ? "x64" : "x86";
    }

    /// <summary>
    /// The loader folder has to be chosen before the first WebView2 environment call, which is why
    /// `RuntimeVersion` calls this first. Example: on an arm64 process the folder is
    /// `runtimes/win-arm64/native` under the base directory.
    /// </summary>
    internal static void ConfigureLoader()
    {
        if (loaderConfigured) return;
        CoreWebView2Environment.SetLoaderDllFolderPath(Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory,
            "runtimes",
            "win-" + NativeArchitecture(),
            "native"));
        loaderConfigured = true;
    }

    /// <summary>
    /// Returns null instead of throwing in three cases: no stable runtime is installed, the loader
    /// DLL is missing, or the DLL has the wrong architecture. Callers can treat null simply as "not
    /// available".
    /// </summary>
    internal static string RuntimeVersion()
    {
        try
        {
            ConfigureLoader();
            var options = new CoreWebView2EnvironmentOptions();
            options.ReleaseChannels = CoreWebView2ReleaseChannels.Stable;
            return CoreWebView2Environment.GetAvailableBrowserVersionString(null, options);
        }
        catch (WebView2RuntimeNotFoundException) { return null; }
        catch (DllNotFoundException) { return null; }
        catch (BadImageFormatException) { return null; }
    }

    /// <summary>
    /// Builds one quoted command-line argument. Values containing a quote or a line break are
    /// rejected, because they could split or extend the argument. Trailing backslashes are trimmed
    /// because a backslash before the closing quote would escape it. Example: `C:\jobs\` becomes
    /// `"C:\jobs"`.
    /// </summary>
    internal static string Quote(string value)
    {
        if (value.IndexOf('"') >= 0 || value.IndexOf('\r') >= 0 || value.IndexOf('\n') >= 0)
            throw new ArgumentException("Neveljavna pot aplikacije.");
        return "\"" + value.TrimEnd('\\') + "\"";
    }

    /// <summary>
    /// Starts the helper directly, with no shell, and does not wait for it. A null job starts it
    /// with no arguments. Otherwise the job path is made absolute, so a relative path still works
    /// from the helper's own working directory.
    /// </summary>
    internal static void OpenGeneration(string job)
    {
        if (!File.Exists(HelperPath))
            throw new FileNotFoundException("Manjka NORRALIO-Generation.exe. Znova namesti aplikacijo.");
        Process.Start(new ProcessStartInfo(
            HelperPath,
            job == null ? "" : "--open-job " + Quote(Path.GetFullPath(job))) { UseShellExecute = false });
    }

    /// <summary>
    /// Returns true when a runtime is already usable, and false only when the user declines the
    /// install. It throws when no bundled installer exists, or when the runtime is still missing
    /// after the silent install has finished.
    /// </summary>
    static bool EnsureRuntime()
    {
        if (RuntimeVersion() != null) return true;
        if (!File.Exists(RuntimeSetupPath))
            throw new FileNotFoundException("Potreben je Microsoft Edge WebView2 Runtime. " +
                "Namesti ga z uradne strani https://developer.microsoft.com/microsoft-edge/webview2/ " +
                "in ponovno odpri NORRALIO.");

        var answer = MessageBox.Show(
            "Za prikaz NORRALIO je potreben Microsoft Edge WebView2 Runtime.\n\n" +
            "Namestim Microsoftovo komponento zdaj? Za prenos je potrebna internetna povezava.",
            AppName,
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Information);
        if (answer != DialogResult.Yes) return false;

        // Blocks until the installer exits, so the recheck below sees the result of the install.
        using (var setup = Process.Start(new ProcessStartInfo(
            RuntimeSetupPath,
            "/silent /install") { UseShellExecute = false }))
            setup.WaitForExit();
        if (RuntimeVersion() == null)
            throw new InvalidOperationException("WebView2 se še ni namestil. Preveri internetno povezavo in znova odpri NORRALIO.");
        return true;
    }

    /// <summary>
    /// Produces `key=value` lines separated by CRLF. Most values are fixed descriptions, but
    /// `web_ready`, `helper_ready`, `runtime` and `loader_architecture` are probed live on each
    /// call.
    /// </summary>
    internal static string CheckReport()
    {
        return "app=" + AppName + "\r\n" +
            "version=" + CurrentVersion + "\r\n" +
            "url=" + AppUrl + "\r\n" +
            "pretok_origin=" + PretokOrigin + "\r\n" +
            "updates_origin=" + UpdatesOrigin + "\r\n" +
            "bind=127.0.0.1\r\n" +
            "port=" + Port + "\r\n" +
            "web=" + WebDirectory + "\r\n" +
            "web_ready=" + File.Exists(Path.Combine(WebDirectory, "index.html")) + "\r\n" +
            "helper_ready=" + File.Exists(HelperPath) + "\r\n" +
            "runtime=" + (RuntimeVersion() ?? "missing") + "\r\n" +
            "loader_architecture=" + NativeArchitecture() + "\r\n" +
            "profile=" + ProfileDirectory + "\r\n" +
            "pretok_sync=native_direct_https_api\r\n" +
            "remote_webviews=0\r\n" +
            "generation=native_one_click\r\n" +
            "generation_default_target=none\r\n" +
            "no_overwrite=true\r\n" +
            "refresh_storage=DPAPI_CurrentUser\r\n" +
            "cookies_read_or_copied=false\r\n" +
            "security_bypass_flags=false\r\n" +
            "updates=automatic_check_download_confirmed_restart\r\n" +
            "update_interval_minutes=" + NativeUpdateSchedule.PollMinutes + "\r\n" +
            "update_triggers=startup_focus_network_restored\r\n" +
            "update_trigger_throttle_seconds=" + NativeUpdateSchedule.TriggerThrottleSeconds + "\r\n" +
            "update_manifest=" + NativeUpdateManifest.ManifestUrl + "\r\n" +
            "update_integrity=HTTPS_SHA256\r\n" +
            "update_job_interruption=false\r\n";
    }

    /// <summary>
    /// Accepts a UI test folder only in a build-output layout. The executable's folder must be
    /// named `build`, its parent must carry the exact release folder name, and that folder must sit
    /// under `outputs`.
    /// </summary>
    static string UiTestRoot(string requested)
    {
        var build = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        var parent = build.Parent;
        if (build.Name != "build" || parent == null || parent.Name != "norralio-live-release-2026-11-04" ||
            parent.Parent == null || parent.Parent.Name != "outputs")
            throw new ArgumentException("Preizkus je dovoljen samo iz lokalne mape gradnje.");

        var root = CncPackage.LocalPath(requested);
        var checks = Path.Combine(parent.FullName, "checks");
        // The requested folder must sit directly in the release folder's `checks` directory. Its
        // name must be `ui-test-` followed by 1 to 60 letters, digits, `_` or `-`. Example:
        // `checks/ui-test-login_2` passes, while `checks/sub/ui-test-a` fails the parent
        // comparison.
        if (!string.Equals(Path.GetDirectoryName(root), checks, StringComparison.OrdinalIgnoreCase) ||
            !Regex.IsMatch(Path.GetFileName(root), @"\Aui-test-[a-zA-Z0-9_-]{1,60}\z"))
            throw new ArgumentException("Uporabi novo mapo checks/ui-test-... v tej gradnji.");
        // An existing folder is allowed only when it is empty, so an earlier run's files are never
        // mixed into a new test.
        if (Directory.Exists(root) && Directory.GetFileSystemEntries(root).Length != 0)
            throw new ArgumentException("Preizkusna mapa mora biti nova oziroma prazna.");
        Directory.CreateDirectory(root);
        Directory.CreateDirectory(Path.Combine(root, "output"));
        File.WriteAllText(Path.Combine(root, "TEST-ONLY.txt"), "Isolated NORRALIO UI test. Own browser/auth/Generation settings. Only this directory's output folder is allowed for PM. No existing user settings or CNC destination are loaded.", new System.Text.UTF8Encoding(false));
        return root;
    }

    [STAThread]
    static int Main(string[] args)
    {
        // Only affects whether error dialogs are shown. Example: `--check out.txt` runs silently,
        // but a `.luftcnc` path argument does not, so its failures still appear in a message box.
        bool silent = args.Length > 0 && args[0].StartsWith("--", StringComparison.Ordinal);
        try
        {
            // Runs before every mode, diagnostics included.
            DirectNetwork.Configure();
            if (args.Length == 1 && args[0] == "--runtime-check") return RuntimeVersion() != null ? 0 : 2;
            if (args.Length == 3 && args[0] == "--update-package-check")
            {
                // The size limit is checked before `ReadAllBytes`, so an oversized manifest is
                // never loaded into memory and simply fails with 1.
                if (new FileInfo(args[1]).Length > NativeUpdateManifest.MaximumManifestBytes) return 1;
                var manifest = NativeUpdateManifest.Parse(File.ReadAllBytes(args[1]));
                return NativeUpdateClient.VerifyInstaller(args[2], manifest) ? 0 : 1;
            }
            if (args.Length == 2 && args[0] == "--connection-check")
            {
                var result = DirectConnectionCheck.Run().GetAwaiter().GetResult();
                File.WriteAllText(Path.GetFullPath(args[1]), result.Report, new System.Text.UTF8Encoding(false));
                return result.Passed ? 0 : 1;
            }
            if (args.Length == 2 && args[0] == "--api-check")
            {
                using (var direct = new DirectHttp())
                {
                    var reply = direct.Send(new DirectRequest { Operation = DirectOperation.Read }, CancellationToken.None).GetAwaiter().GetResult();
                    // A 401 counts as a pass. The read is sent with no credentials, so the
                    // expected answer from a reachable API is a rejection as unauthenticated.
                    var passed = reply.Status == 401;
                    File.WriteAllText(Path.GetFullPath(args[1]), (passed ? "PASS" : "FAIL") + " native direct API readiness\r\n" +
                        "http_status=" + reply.Status + "\r\n" +
                        "body=json\r\n" +
                        "remote_webviews=0\r\n" +
                        "Anonymous GET only; no credentials, existing profile, login or mutation used.\r\n",
                        new System.Text.UTF8Encoding(false));
                    return passed ? 0 : 1;
                }
            }
            if (args.Length == 2 && args[0] == "--check")
            {
                File.WriteAllText(Path.GetFullPath(args[1]), CheckReport(), new System.Text.UTF8Encoding(false));
                // The report is written even on failure. The exit code is 0 only when
                // `index.html`, the helper and the runtime are all present, and 2 otherwise.
                return File.Exists(Path.Combine(WebDirectory, "index.html")) && File.Exists(HelperPath) && RuntimeVersion() != null ? 0 : 2;
            }
            if (args.Length == 2 && args[0] == "--self-test")
            {
                string message;
                // Every suite runs even if an earlier one fails, so the combined report always
                // holds all results. The exit code is 0 only when every suite passes.
                int result = LocalHostSelfTests.Run(out message);
                string lockMessage;
                int lockResult = NativeBridgeSelfTests.Run(out lockMessage);
                var direct = DirectConnectionSelfTests.Run().GetAwaiter().GetResult();
                var generation = NativeGenerationSelfTests.Run();
                var network = DirectNetworkSelfTests.Run();
                var updates = NativeUpdatesSelfTests.Run().GetAwaiter().GetResult();
                var installer = InstallTransactionSelfTests.Run();
                File.WriteAllText(Path.GetFullPath(args[1]), message + "\r\n" + lockMessage + "\r\n" + direct.Report + "\r\n" + generation.Report + "\r\n" + network.Report + "\r\n" + updates.Report + "\r\n" + installer.Report, new System.Text.UTF8Encoding(false));
                return result == 0 && lockResult == 0 && direct.Passed && generation.Passed && network.Passed && updates.Passed && installer.Passed ? 0 : 1;
            }
            if (args.Length == 1 && string.Equals(Path.GetExtension(args[0]), ".luftcnc", StringComparison.OrdinalIgnoreCase))
            {
                OpenGeneration(args[0]);
                return 0;
            }

            bool serveOnly = args.Length == 1 && args[0] == "--serve-only";
            bool webViewSmoke = args.Length == 2 && args[0] == "--webview-smoke";
            bool uiTest = args.Length == 2 && args[0] == "--ui-test";
            // From here on, any argument other than the three launch modes is an error, which the
            // catch below reports with exit code 1.
            if (args.Length != 0 && !serveOnly && !webViewSmoke && !uiTest)
                throw new ArgumentException("Nepodprta možnost zagona.");
            using (var runtimeLock = InstallRuntimeLock.Acquire(false, null))
            {
            Application.EnableVisualStyles();
            // `--serve-only` skips the runtime entirely. Smoke and UI test runs only check for the
            // runtime and never install it. A normal launch may prompt for an install, and returns
            // 2 if the user declines.
            if (!serveOnly && (webViewSmoke || uiTest ? RuntimeVersion() == null : !EnsureRuntime())) return 2;

            bool created;
            // The name includes the port and the current user's SID. As a result, only a second
            // launch by the same user in the same session is refused. The mutex is requested as
            // initially owned, so `created` tells whether this process holds it.
            using (var mutex = new Mutex(
                true,
                @"Local\Cyrenex.NORRALIOLocal.43127." + System.Security.Principal.WindowsIdentity.GetCurrent().User.Value,
                out created))
            {
                if (!created)
                {
                    if (!silent) MessageBox.Show(
                        "NORRALIO lokalno že teče. Odpri njegovo okno v opravilni vrstici.\n\n" +
                        "Pred ponovnim zagonom zapri prejšnje okno NORRALIO.",
                        AppName,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    // The return happens before the `try`, so `ReleaseMutex` runs only in the
                    // instance that owns the mutex.
                    return 3;
                }
                try
                {
                    using (var host = new LoopbackHost(WebDirectory, Port))
                    {
                        host.Start();
                        // Without a window, `Application.Run()` keeps the loopback host alive
                        // until the message loop is ended.
                        if (serveOnly) Application.Run();
                        else using (var window = new DesktopWindow(webViewSmoke ? Path.GetFullPath(args[1]) : null, uiTest ? UiTestRoot(args[1]) : null))
                        {
                            Application.Run(window);
                            // Smoke runs pass on the window's own result, while other window runs
                            // end with 0 after the window closes.
                            if (webViewSmoke) return window.SmokeExitCode;
                        }
                    }
                }
                finally
                {
                    mutex.ReleaseMutex();
                }
            }
            return 0;
            }
        }
        catch (Exception error)
        {
            if (!silent)
                MessageBox.Show(
                    "Aplikacije ni mogoče odpreti.\n\n" + error.Message,
                    AppName,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            // For these modes the report file is still written, so a caller reading it finds an
            // explicit failure instead of a missing file.
            if (args.Length == 2 && args[0] == "--connection-check")
                File.WriteAllText(Path.GetFullPath(args[1]), "FAIL connection diagnostic could not complete. No authentication used.\r\n", new System.Text.UTF8Encoding(false));
            else if (args.Length == 2 && (args[0] == "--webview-smoke" || args[0] == "--api-check"))
                File.WriteAllText(Path.GetFullPath(args[1]),
                    "FAIL native diagnostic: " + error.GetType().Name + " " + error.Message,
                    new System.Text.UTF8Encoding(false));
            // Every exception ends with 1. Exit code 2 means the runtime is missing or was
            // declined, and 3 means another instance is already running.
            return 1;
        }
    }
}
