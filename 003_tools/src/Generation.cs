using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

/// <summary>
/// Entry point with three modes: a headless self-test, a headless package check that writes a
/// report file, and the interactive window. Exit code 0 means success. Exit code 1 means a failed
/// check, a failed report write or a busy install. Exit code 2 means unusable arguments. Exit code
/// 3 means the executable is not inside the expected build folder layout.
/// </summary>
internal static class Generation
{
    /// <summary>
    /// The value must match the fixed URI exactly, ignoring case, with at most one trailing slash.
    /// Any query, fragment, path segment or appended text makes it fail, and the self-test checks
    /// this with a set of such variants.
    /// </summary>
    internal static bool IsGenerationUri(string value)
    {
        return String.Equals(value, "norralio-cnc://generation", StringComparison.OrdinalIgnoreCase) ||
            String.Equals(value, "norralio-cnc://generation/", StringComparison.OrdinalIgnoreCase);
    }

    [STAThread]
    private static int Main(string[] args)
    {
        // The self-test runs only when its flag is the sole argument; extra arguments fall through
        // and end in exit code 2.
        if (args.Length == 1 && args[0] == "--self-test")
        {
            return SelfTest();
        }

        if (args.Length == 3 && args[0] == "--validate-job")
        {
            return ValidateJob(args[1], args[2]);
        }

        string jobPath = null;
        // The window opens only with "--open-job <path>", with no arguments, or with the single
        // fixed URI. The last two leave jobPath null. Any other shape returns 2 before any window
        // or lock is touched.
        if (args.Length == 2 && args[0] == "--open-job")
        {
            jobPath = args[1];
        }
        else if (args.Length != 0 && (args.Length != 1 || !IsGenerationUri(args[0])))
        {
            return 2;
        }

        string extension = jobPath == null ? null : Path.GetExtension(jobPath);
        // Path.GetExtension returns only the last extension, compared ignoring case. "job.LUFTCNC"
        // passes, while "job.luftcnc.txt" yields ".txt" and is refused.
        if (jobPath != null && !String.Equals(extension, ".luftcnc", StringComparison.OrdinalIgnoreCase))
        {
            return 2;
        }

        try
        {
            // The lock is held for the whole life of the window and released when Application.Run
            // returns. An IOException from acquiring it, or one escaping the window, lands in the
            // catch below.
            using (InstallRuntimeLock.Acquire(false, null))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new GenerationWindow(jobPath));
                return 0;
            }
        }
        catch (IOException)
        {
            // An IOException is reported as an update in progress or a locked application folder,
            // and the process exits with 1 rather than crashing.
            MessageBox.Show("NORRALIO se trenutno posodablja ali je mapa aplikacije zaklenjena. Počakaj in ponovno odpri Generation.",
                "Generation", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 1;
        }
    }

    /// <summary>
    /// Headless check of one package. It runs only from the expected build folder and writes its
    /// verdict as a new file in the release's checks folder. It returns 0 on PASS and 1 on FAIL or
    /// on any other error. It never stages or transfers the program.
    /// </summary>
    private static int ValidateJob(string packagePath, string reportPath)
    {
        try
        {
            DirectoryInfo buildDir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            DirectoryInfo release = buildDir.Parent;
            // The executable's folder must be named "build", its parent must have the fixed
            // release name, and that folder's parent must be named "outputs". Otherwise the method
            // returns 3 and writes nothing.
            if (buildDir.Name != "build" || release == null || release.Name != "norralio-live-release-2026-11-04" ||
                release.Parent == null || release.Parent.Name != "outputs")
            {
                return 3;
            }

            // A release folder on a UNC share, or on a drive that is not fixed, gives 3. The
            // DriveInfo lookup runs only when the path is not UNC, because of the short-circuit.
            if (release.FullName.StartsWith(@"\\") ||
                new DriveInfo(Path.GetPathRoot(release.FullName)).DriveType != DriveType.Fixed)
            {
                return 3;
            }

            // Each ancestor of the build folder, up to the drive root, is checked. A junction or
            // symbolic link anywhere on that chain ends the check with 3.
            for (DirectoryInfo item = buildDir; item != null; item = item.Parent)
            {
                if ((item.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    return 3;
                }
            }

            // LocalPath demands a drive-letter full path, so a relative report path throws here
            // and the outer catch returns 1.
            string checks = CncPackage.LocalPath(Path.Combine(release.FullName, "checks"));
            string report = CncPackage.LocalPath(reportPath);
            // The report must sit directly in the checks folder; a file in a subfolder of checks
            // is refused. The comparison ignores case.
            if (!String.Equals(Path.GetDirectoryName(report), checks, StringComparison.OrdinalIgnoreCase))
            {
                return 3;
            }
            // The checks folder is created only after the report location has been accepted.
            Directory.CreateDirectory(checks);

            string result;
            int exitCode;
            // Only package problems become a FAIL report; problems writing the report escape to
            // the outer catch.
            try
            {
                CncPackage package = CncPackage.Read(packagePath);
                result = "PASS: norralio-cnc-job-v1 parsed and PM SHA-256 verified\r\n" +
                    "Name: " + package.Name + "\r\nBytes: " + package.ProgramBytes.Length + "\r\n" +
                    package.Summary + "\r\nNo GUI, staging, transfer, registration or CNC access.\r\n";
                exitCode = 0;
            }
            catch (Exception ex)
            {
                result = "FAIL: " + ex.Message + "\r\nNo transfer was attempted.\r\n";
                exitCode = 1;
            }

            // The report is encoded as UTF-8 without a byte-order mark.
            byte[] bytes = new UTF8Encoding(false).GetBytes(result);
            // CreateNew makes an existing report file an IOException. The outer catch then returns
            // 1, so an earlier verdict is never overwritten.
            using (FileStream stream = new FileStream(report, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes, 0, bytes.Length);
            }
            return exitCode;
        }
        catch
        {
            return 1;
        }
    }

    /// <summary>
    /// A plain Exception is used so that SelfTest's catch records the message as a FAIL line.
    /// </summary>
    private static void Require(bool condition, string message)
    {
        if (!condition)
        {
            throw new Exception(message);
        }
    }

    /// <summary>
    /// Passes only when the action throws an IOException; CncPackage.Invalid produces exactly that
    /// type. If the action returns normally, the message is thrown. Any other exception type
    /// propagates unchanged and also fails the run.
    /// </summary>
    private static void Reject(Action action, string message)
    {
        try
        {
            action();
        }
        catch (IOException)
        {
            return;
        }
        throw new Exception(message);
    }

    /// <summary>
    /// Runs every transfer, URI, path and settings check on synthetic files in a fresh folder under
    /// checks. Each PASS line is collected in order and the report is written once at the end. The
    /// first failing Require or Reject aborts the run, and the partial list is written with the
    /// FAIL line.
    /// </summary>
    private static int SelfTest()
    {
        // report stays null until the layout checks pass. An early failure therefore returns 1
        // without writing anywhere.
        string report = null;
        List<string> lines = new List<string>();
        try
        {
            DirectoryInfo buildDir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            DirectoryInfo release = buildDir.Parent;
            if (buildDir.Name != "build" || release == null || release.Name != "norralio-live-release-2026-11-04" ||
                release.Parent == null || release.Parent.Name != "outputs")
            {
                return 3;
            }
            if (release.FullName.StartsWith(@"\\") ||
                new DriveInfo(Path.GetPathRoot(release.FullName)).DriveType != DriveType.Fixed)
            {
                return 3;
            }
            for (DirectoryInfo item = buildDir; item != null; item = item.Parent)
            {
                if ((item.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    return 3;
                }
            }
            string checks = Path.Combine(release.FullName, "checks");
            // Unlike ValidateJob, the checks folder itself is rejected here when it already exists
            // as a reparse point.
            if (Directory.Exists(checks) && (File.GetAttributes(checks) & FileAttributes.ReparsePoint) != 0)
            {
                return 3;
            }
            Directory.CreateDirectory(checks);
            // The report has a fixed name and is rewritten by every run that gets this far.
            report = Path.Combine(checks, "generation-1.6.3-self-test.txt");
            // The "N" format gives 32 hex digits with no dashes, so each run gets its own folder.
            // The folder is not deleted, and its path is listed in the report.
            string runDir = Path.Combine(checks, "generation-test-" + Guid.NewGuid().ToString("N"));
            string sourceDir = Path.Combine(runDir, "source");
            string targetDir = Path.Combine(runDir, "target");
            Directory.CreateDirectory(sourceDir);
            Directory.CreateDirectory(targetDir);

            // These synthetic bytes are the input that the later checks require
            // ProgramTransfer.Select to accept.
            byte[] synthetic = Encoding.ASCII.GetBytes(
                "**03.01**LOCAL SYNTHETIC TRANSFER TEST - NOT A MACHINE PROGRAM\0\r\n");
            string source = Path.Combine(sourceDir, "TEST.PM1");
            File.WriteAllBytes(source, synthetic);
            SelectedProgram selected = ProgramTransfer.Select(source);
            TransferResult created = ProgramTransfer.Send(selected, targetDir);
            // The first send must create the final file, verify it, and leave bytes whose hash
            // equals the one recorded at selection.
            Require(created.Verified && created.FinalCreated && !created.AlreadyPresent &&
                ProgramTransfer.Hash(File.ReadAllBytes(created.Destination)) == selected.Hash,
                "byte copy failed");
            lines.Add("PASS: exact bytes, final read-back and original filename");

            // Sending the same selection again must recognise the identical existing file rather
            // than create a new one.
            TransferResult duplicate = ProgramTransfer.Send(selected, targetDir);
            Require(duplicate.Verified && duplicate.AlreadyPresent && !duplicate.FinalCreated,
                "identical retry failed");
            lines.Add("PASS: identical destination is already sent");

            byte[] other = Encoding.ASCII.GetBytes("**03.01**OTHER SYNTHETIC CONTENT");
            // The destination is replaced with different bytes. The next send must report failure
            // and leave those bytes in place.
            File.WriteAllBytes(created.Destination, other);
            TransferResult conflict = ProgramTransfer.Send(selected, targetDir);
            Require(!conflict.Verified && !conflict.FinalCreated &&
                ProgramTransfer.Hash(File.ReadAllBytes(created.Destination)) == ProgramTransfer.Hash(other),
                "conflict overwritten");
            lines.Add("PASS: different existing content remains untouched");

            string moveRaceDir = Path.Combine(runDir, "race");
            Directory.CreateDirectory(moveRaceDir);
            // The first hook is handed a path and writes other content into it. The test then
            // requires an unverified, uncreated result, the other content at the destination, and
            // no leftover .luftpart file.
            TransferResult moveRaceResult = ProgramTransfer.SendCore(selected, moveRaceDir,
                delegate(string part) { File.WriteAllBytes(part, other); }, null);
            Require(!moveRaceResult.Verified && !moveRaceResult.FinalCreated &&
                ProgramTransfer.Hash(File.ReadAllBytes(moveRaceResult.Destination)) == ProgramTransfer.Hash(other),
                "move race overwritten");
            Require(Directory.GetFiles(moveRaceDir, "*.luftpart").Length == 0, "race temp not cleaned");
            lines.Add("PASS: destination created immediately before Move is never overwritten");

            string sameRaceDir = Path.Combine(runDir, "same-race");
            Directory.CreateDirectory(sameRaceDir);
            // The same hook with identical bytes must be treated as an already-present, verified
            // copy, and no temporary file may remain.
            TransferResult sameRaceResult = ProgramTransfer.SendCore(selected, sameRaceDir,
                delegate(string part) { File.WriteAllBytes(part, synthetic); }, null);
            Require(sameRaceResult.Verified && sameRaceResult.AlreadyPresent && !sameRaceResult.FinalCreated &&
                Directory.GetFiles(sameRaceDir, "*.luftpart").Length == 0,
                "identical concurrent copy not recognized");
            lines.Add("PASS: identical concurrently created destination is verified, never replaced");

            string failDir = Path.Combine(runDir, "failure");
            Directory.CreateDirectory(failDir);
            // An unrelated .luftpart file is planted first. Cleanup after the injected failure
            // must delete only the sender's own temporary file, leaving exactly this one file,
            // unchanged.
            string unrelated = Path.Combine(failDir, "unrelated.luftpart");
            File.WriteAllBytes(unrelated, other);
            TransferResult writeFailure = ProgramTransfer.SendCore(selected, failDir,
                delegate(string part)
                {
                    throw new IOException("injected pre-commit failure");
                }, null);
            Require(!writeFailure.Verified && !writeFailure.FinalCreated &&
                Directory.GetFiles(failDir).Length == 1 &&
                ProgramTransfer.Hash(File.ReadAllBytes(unrelated)) == ProgramTransfer.Hash(other),
                "pre-commit failure false success or incorrect cleanup");
            lines.Add("PASS: write-stage failure cleans only its temporary, preserves unrelated files and never claims success");

            string uncertainDir = Path.Combine(runDir, "uncertain");
            Directory.CreateDirectory(uncertainDir);
            // The second hook corrupts the destination after it exists. The result must stay
            // unverified while still reporting FinalCreated, and the file must be kept for
            // inspection.
            TransferResult finalFailure = ProgramTransfer.SendCore(selected, uncertainDir, null,
                delegate(string destination) { File.WriteAllBytes(destination, other); });
            Require(!finalFailure.Verified && finalFailure.FinalCreated && File.Exists(finalFailure.Destination),
                "post-commit failure hidden or final deleted");
            lines.Add("PASS: final verification failure explicitly retains final file for inspection");

            // The target folder is never created, so sending into it must fail without claiming
            // success.
            TransferResult missing = ProgramTransfer.Send(selected, Path.Combine(runDir, "not-created"));
            Require(!missing.Verified && !missing.FinalCreated, "missing destination false success");
            lines.Add("PASS: unavailable destination cannot succeed");

            string bad = Path.Combine(sourceDir, "BAD.dxf");
            File.WriteAllBytes(bad, synthetic);
            Reject(delegate { ProgramTransfer.Select(bad); }, "extension accepted");
            bad = Path.Combine(sourceDir, "BAD.PM1");
            File.WriteAllText(bad, "unknown-header");
            Reject(delegate { ProgramTransfer.Select(bad); }, "header accepted");
            bad = Path.Combine(sourceDir, "EMPTY.PM1");
            File.WriteAllBytes(bad, new byte[0]);
            Reject(delegate { ProgramTransfer.Select(bad); }, "empty accepted");
            bad = Path.Combine(sourceDir, "LARGE.PM1");
            // An all-zero file one byte over MaxBytes exercises the size limit alone.
            File.WriteAllBytes(bad, new byte[ProgramTransfer.MaxBytes + 1]);
            Reject(delegate { ProgramTransfer.Select(bad); }, "oversize accepted");
            lines.Add("PASS: wrong extension/header, empty and oversized files rejected");

            // Rewriting the source after selection must make Send refuse it, because the selection
            // carries the hash taken when it was made.
            File.WriteAllBytes(source, other);
            TransferResult changed = ProgramTransfer.Send(selected, targetDir);
            Require(!changed.Verified && !changed.FinalCreated, "changed source accepted");
            lines.Add("PASS: source changed since explicit selection rejected");

            Require(IsGenerationUri("norralio-cnc://generation") && IsGenerationUri("norralio-cnc://generation/"),
                "fixed URI rejected");
            // Each string adds a query, fragment, path, other host, other scheme, flag text or
            // quoted suffix, and each must be refused.
            string[] payloadUris = new string[] { "norralio-cnc://generation?path=x", "norralio-cnc://generation/#x",
                "norralio-cnc://generation/file.PM1", "norralio-cnc://other", "file:///C:/test",
                "--self-test C:/", "norralio-cnc://generation\" --send" };
            foreach (string invalid in payloadUris)
            {
                Require(!IsGenerationUri(invalid), "URI payload accepted");
            }
            lines.Add("PASS: only fixed generation URI accepted; no link-supplied payload");

            // Drive-relative forms ("Y:", "Y:programs") and rooted paths without a drive must
            // throw IOException. A full drive root such as "Y:\" must come back unchanged.
            Reject(delegate { ProgramTransfer.NormalizeTargetPath("Y:"); }, "drive-relative root accepted");
            Reject(delegate { ProgramTransfer.NormalizeTargetPath("Y:programs"); }, "drive-relative path accepted");
            Reject(delegate { ProgramTransfer.NormalizeTargetPath(@"\programs"); }, "current-drive-relative path accepted");
            Require(ProgramTransfer.NormalizeTargetPath(@"Y:\") == @"Y:\", "absolute mapped drive rejected");
            string settingsPath = Path.Combine(runDir, "settings", "target.txt");
            // A UNC target may name an unavailable server. Persistence and reload tests
            // must not perform network IO.
            string configuredTarget = @"\\norralio-invalid-test-server\test-share";
            GenerationSettings.SaveAt(settingsPath, configuredTarget);
            Require(GenerationSettings.LoadAt(settingsPath) == configuredTarget,
                "saved target not restored without target IO");
            // An invalid stored target must make LoadAt return DefaultTarget rather than throw.
            File.WriteAllText(settingsPath, "Y:relative");
            Require(GenerationSettings.LoadAt(settingsPath) == ProgramTransfer.DefaultTarget,
                "invalid saved target did not fall back");
            lines.Add("PASS: full paths only; local config round-trip with an unprobed offline UNC target");

            // Further package checks run in the same folder and append their own lines to the same
            // list.
            CncPackageSelfTests.Run(runDir, lines);

            lines.Add("Test directory: " + runDir);
            lines.Add("No GUI, installation, registration or real share used.");
            // The lines are written as UTF-8 without a byte-order mark, replacing any previous
            // report.
            File.WriteAllLines(report, lines.ToArray(), new UTF8Encoding(false));
            return 0;
        }
        catch (Exception ex)
        {
            if (report != null)
            {
                lines.Add("FAIL: " + ex);
                File.WriteAllLines(report, lines.ToArray(), new UTF8Encoding(false));
            }
            return 1;
        }
    }
}
/// <summary>
/// A parsed, checked job package. It holds the raw JSON, the decoded program bytes, the program
/// name, the computed hash and a readable summary. Read loads and parses a file, Parse performs
/// every check, and Stage or StageAt writes the program and JSON to a fresh local folder.
/// </summary>
internal sealed class CncPackage
{
    /// <summary>
    /// 3145728 bytes is 3 × 1024 × 1024. It caps the file size in Read, the byte array in Parse,
    /// and the reader's string and array quotas.
    /// </summary>
    internal const int MaxPackageBytes = 3145728;
    internal byte[] JsonBytes;
    internal byte[] ProgramBytes;
    internal string Name;
    internal string Sha256;
    internal string Summary;
    /// <summary>
    /// The error is an IOException, so Reject and the GUI-free check treat every validation failure
    /// like any other file error. Every message carries the same prefix.
    /// </summary>
    private static IOException Invalid(string message)
    {
        return new IOException("Neveljaven paket NORRALIO: " + message);
    }

    /// <summary>
    /// Convenience form in which every listed key is required and none is optional.
    /// </summary>
    private static Dictionary<string, System.Xml.XmlElement> ObjectFields(
        System.Xml.XmlElement node, params string[] keys)
    {
        return ObjectFields(node, keys, new string[0]);
    }

    /// <summary>
    /// The platform JSON reader maps an object to an element with type="object" and each member to
    /// a child element named after its key. Any child that is not an element, any key outside both
    /// lists, or any repeated key is refused; then each required key must be present. For example,
    /// {"width":1,"height":2,"depth":3} fails on "depth".
    /// </summary>
    private static Dictionary<string, System.Xml.XmlElement> ObjectFields(
        System.Xml.XmlElement node, string[] required, string[] optional)
    {
        if (node == null || node.GetAttribute("type") != "object") throw Invalid("pričakovan je objekt JSON.");
        Dictionary<string, System.Xml.XmlElement> result = new Dictionary<string, System.Xml.XmlElement>(StringComparer.Ordinal);
        foreach (System.Xml.XmlNode n in node.ChildNodes)
        {
            System.Xml.XmlElement e = n as System.Xml.XmlElement;
            if (e == null || (Array.IndexOf(required, e.Name) < 0 && Array.IndexOf(optional, e.Name) < 0) || result.ContainsKey(e.Name)) throw Invalid("neznano ali ponovljeno polje JSON.");
            result.Add(e.Name, e);
        }
        foreach (string key in required) if (!result.ContainsKey(key)) throw Invalid("manjkajo zahtevani podatki.");
        return result;
    }

    private static string Text(System.Xml.XmlElement node, int max, bool printable)
    {
        return Text(node, max, printable, false);
    }

    /// <summary>
    /// The JSON value must be a string, no longer than max UTF-16 characters. Unless allowEmpty is
    /// set, it may not be empty or only whitespace. With printable set, any control character,
    /// including tab and newline, is refused.
    /// </summary>
    private static string Text(System.Xml.XmlElement node, int max, bool printable, bool allowEmpty)
    {
        if (node.GetAttribute("type") != "string") throw Invalid("pričakovan je besedilni podatek.");
        string text = node.InnerText;
        if ((!allowEmpty && String.IsNullOrWhiteSpace(text)) || text.Length > max) throw Invalid("prazno ali predolgo besedilo.");
        if (printable) foreach (char c in text) if (Char.IsControl(c)) throw Invalid("kontrolni znaki v metapodatkih.");
        return text;
    }

    private static double PositiveNumber(System.Xml.XmlElement node)
    {
        double value;
        // The value must be a JSON number parsed with the invariant culture, so "2.5" and "1e3"
        // work but "2,5" fails. NaN, infinities, zero and negatives are refused, so 0 and -1 both
        // throw.
        if (node.GetAttribute("type") != "number" || node.ChildNodes.Count > 1 ||
            !Double.TryParse(node.InnerText, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out value) ||
            Double.IsNaN(value) || Double.IsInfinity(value) || value <= 0) throw Invalid("pričakovano je pozitivno končno število.");
        return value;
    }

    private static double PositiveInteger(System.Xml.XmlElement node)
    {
        double value = PositiveNumber(node);
        // 9007199254740991 is 2^53 − 1, the largest integer a double holds exactly. 3 passes,
        // while 3.5 or 1e16 throws. The value stays a double.
        if (Math.Floor(value) != value || value > 9007199254740991d) throw Invalid("pričakovano je pozitivno varno celo število.");
        return value;
    }

    private static List<System.Xml.XmlElement> ArrayItems(System.Xml.XmlElement node, int min, int max)
    {
        // The platform maps each array entry to a child element named "item". The count is taken
        // over all child nodes and must lie in [min, max], so min 2 and max 2 demand exactly two.
        if (node.GetAttribute("type") != "array" || node.ChildNodes.Count < min || node.ChildNodes.Count > max) throw Invalid("neveljavna dolžina seznama.");
        List<System.Xml.XmlElement> items = new List<System.Xml.XmlElement>();
        foreach (System.Xml.XmlNode n in node.ChildNodes)
        {
            System.Xml.XmlElement e = n as System.Xml.XmlElement;
            if (e == null || e.Name != "item") throw Invalid("neveljaven seznam JSON.");
            items.Add(e);
        }
        return items;
    }

    private static System.Xml.XmlDictionaryReader Reader(byte[] bytes)
    {
        // Depth 8 matches the prescan in SingleObject. String and array quotas equal the package
        // cap, and element names are limited to 4096 characters in the reader's name table.
        System.Xml.XmlDictionaryReaderQuotas quotas = new System.Xml.XmlDictionaryReaderQuotas();
        quotas.MaxDepth = 8;
        quotas.MaxStringContentLength = MaxPackageBytes;
        quotas.MaxArrayLength = MaxPackageBytes;
        quotas.MaxNameTableCharCount = 4096;
        return System.Runtime.Serialization.Json.JsonReaderWriterFactory.CreateJsonReader(bytes, quotas);
    }

    private static bool White(byte b)
    {
        // These four bytes are JSON whitespace: space, tab, line feed and carriage return.
        return b == 32 || b == 9 || b == 10 || b == 13;
    }

    /// <summary>
    /// Byte-level prescan run before the platform reader. It skips an optional UTF-8 byte-order
    /// mark and leading whitespace, requires '{' first, and counts nesting outside strings. After
    /// the root closes, only whitespace may follow. For example, "{} x" fails on trailing data,
    /// while "[1]" fails for not starting with '{'.
    /// </summary>
    private static void SingleObject(byte[] json)
    {
        int index = json.Length >= 3 && json[0] == 0xef && json[1] == 0xbb && json[2] == 0xbf ? 3 : 0;
        while (index < json.Length && White(json[index])) index++;
        if (index == json.Length || json[index] != '{') throw Invalid("pričakovan je en objekt JSON.");
        int depth = 0;
        bool inString = false;
        bool escaped = false;
        for (; index < json.Length; index++)
        {
            byte b = json[index];
            if (inString)
            {
                // An escaped character is skipped, so a \" inside a string does not end it, and
                // brackets inside strings never change the depth.
                if (escaped) escaped = false;
                else if (b == '\\') escaped = true;
                else if (b == '"') inString = false;
            }
            else if (b == '"') inString = true;
            else if (b == '{' || b == '[')
            {
                // Opening brackets of either kind count together. A ninth nested level throws, so
                // {"a":[{"b":1}]} reaches a depth of only 3.
                if (++depth > 8) throw Invalid("pregloboko gnezdenje JSON.");
            }
            else if (b == '}' || b == ']')
            {
                // A valid root closes at depth zero; every later byte is trailing data.
                if (--depth == 0)
                {
                    for (index++; index < json.Length; index++)
                        if (!White(json[index])) throw Invalid("podatki za koncem dokumenta JSON.");
                    return;
                }
            }
        }
        throw Invalid("nezaključen objekt JSON.");
    }

    /// <summary>
    /// Parsing runs in stages: size bounds, the byte prescan, a node-count pass, the DOM load, and
    /// then top-down checks of every field. A single failing field aborts everything. Reader,
    /// format and encoding errors are rethrown as the same IOException type with a readable
    /// message.
    /// </summary>
    internal static CncPackage Parse(byte[] json)
    {
        if (json == null || json.Length == 0 || json.Length > MaxPackageBytes) throw Invalid("dokument mora imeti največ 3 MB.");
        try
        {
            SingleObject(json);
            int fields = 0;
            using (System.Xml.XmlDictionaryReader reader = Reader(json))
            {
                while (reader.Read()) if (++fields > 8192) throw Invalid("preveč polj JSON.");
            }
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            // With no resolver, loading cannot fetch any external resource.
            doc.XmlResolver = null;
            using (System.Xml.XmlDictionaryReader reader = Reader(json)) doc.Load(reader);
            System.Xml.XmlElement root = doc.DocumentElement;
            // The root needs exactly the four required keys, plus "validation" at most once; any
            // other key is refused.
            Dictionary<string, System.Xml.XmlElement> top = ObjectFields(root,
                new string[] { "schema", "program", "job", "createdAt" }, new string[] { "validation" });
            if (Text(top["schema"], 40, true) != "norralio-cnc-job-v1") throw Invalid("nepodprta različica sheme.");
            Dictionary<string, System.Xml.XmlElement> program = ObjectFields(top["program"], "name", "base64", "sha256");
            string name = Text(program["name"], 12, true);
            // The name must be "L", then seven ASCII letters or digits, then ".PM1" in that exact
            // case. "LAB12345.PM1" is 12 characters, exactly the length limit above.
            if (!Regex.IsMatch(name, @"\AL[A-Za-z0-9]{7}\.PM1\z", RegexOptions.CultureInvariant))
                throw Invalid("ime PM mora biti L + 7 črk/številk + .PM1.");
            string hashText = Text(program["sha256"], 64, true);
            if (!Regex.IsMatch(hashText, @"\A[0-9a-fA-F]{64}\z", RegexOptions.CultureInvariant))
                throw Invalid("SHA-256 mora imeti 64 šestnajstiških znakov.");
            string base64 = Text(program["base64"], 2796204, false);
            byte[] programBytes = Convert.FromBase64String(base64);
            // Reject non-canonical or whitespace-padded base64 even if .NET accepts it.
            if (Convert.ToBase64String(programBytes) != base64) throw Invalid("nekanoničen base64 zapis.");
            // ProgramTransfer applies its own program checks to the name and bytes before hashing;
            // any exception it throws leaves this method.
            ProgramTransfer.Validate(name, programBytes);
            string actual = ProgramTransfer.Hash(programBytes);
            // Case is ignored, so upper-case hex is accepted. The stored Sha256 is the computed
            // value, not the supplied text.
            if (!String.Equals(actual, hashText, StringComparison.OrdinalIgnoreCase)) throw Invalid("SHA-256 se ne ujema z vgrajenim PM.");
            Dictionary<string, System.Xml.XmlElement> job = ObjectFields(top["job"],
                new string[] { "project", "orderId", "version", "sheet", "material", "thickness" },
                new string[] { "items", "plate", "source" });
            string projectName = Text(job["project"], 300, true);
            // orderId alone may be empty; the summary then shows a fixed placeholder instead.
            string orderId = Text(job["orderId"], 100, true, true);
            string revisionName = Text(job["version"], 100, true);
            string sheet = Text(job["sheet"], 100, true);
            string material = Text(job["material"], 100, true);
            double thickness = PositiveNumber(job["thickness"]);
            string createdText = Text(top["createdAt"], 40, true);
            // Accept only ISO-8601 UTC values that the platform parses with explicit Z.
            if (!Regex.IsMatch(createdText,
                @"\A\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2}(\.\d{1,7})?Z\z") ||
                !DateTimeOffset.TryParse(createdText, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out DateTimeOffset createdAt))
            {
                throw Invalid("createdAt mora biti veljaven čas ISO UTC (Z).");
            }
            StringBuilder summary = new StringBuilder();
            summary.Append("Projekt: " + projectName + " | Naročilo: " + (orderId.Length == 0 ? "(samostojni razrez)" : orderId) + " | Revizija: " + revisionName + "\r\n");
            // Numbers use "G" with the invariant culture, so a thickness of 2.5 prints as "2.5" on
            // any machine.
            summary.Append("Plošča: " + sheet + " | Material: " + material + " | Debelina: " + thickness.ToString("G", System.Globalization.CultureInfo.InvariantCulture) + " mm\r\n");
            summary.Append("Ustvarjeno: " + createdText + "\r\nSHA-256: " + actual + "\r\n");
            // The optional source, plate and items sections are validated only when present. A
            // malformed optional section fails the whole package, not just its summary line.
            if (job.ContainsKey("source")) summary.AppendLine("Vir: " + Text(job["source"], 150, true, true));
            if (job.ContainsKey("plate"))
            {
                Dictionary<string, System.Xml.XmlElement> plate = ObjectFields(job["plate"], "width", "height");
                summary.AppendLine("Velikost plošče: " + PositiveNumber(plate["width"]).ToString("G", System.Globalization.CultureInfo.InvariantCulture) + " × " + PositiveNumber(plate["height"]).ToString("G", System.Globalization.CultureInfo.InvariantCulture) + " mm");
            }
            if (job.ContainsKey("items"))
            {
                // Zero to 255 items are allowed. Each must have exactly these five keys: revision
                // and copy positive integers, id and blankId non-empty, label possibly empty.
                List<System.Xml.XmlElement> items = ArrayItems(job["items"], 0, 255);
                summary.AppendLine("Kosi v paketu: " + items.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));
                foreach (System.Xml.XmlElement item in items)
                {
                    Dictionary<string, System.Xml.XmlElement> itemFields = ObjectFields(item, "id", "revision", "copy", "blankId", "label");
                    summary.AppendLine(Text(itemFields["id"], 100, true) + " | r" + PositiveInteger(itemFields["revision"]).ToString("G", System.Globalization.CultureInfo.InvariantCulture) + " | kos " + PositiveInteger(itemFields["copy"]).ToString("G", System.Globalization.CultureInfo.InvariantCulture) + " | " + Text(itemFields["blankId"], 300, true) + " | " + Text(itemFields["label"], 400, true, true));
                }
            }
            if (top.ContainsKey("validation"))
            {
                Dictionary<string, System.Xml.XmlElement> validation = ObjectFields(top["validation"], "mode", "machineTested", "contours", "offsetMm", "sheetMm");
                // The mode must be one fixed string and machineTested a JSON false. Contours may
                // not exceed 255. offsetMm must parse to exactly 0.6, so "0.60" passes while
                // "0.61" fails.
                if (Text(validation["mode"], 30, true) != "first-trial" || validation["machineTested"].GetAttribute("type") != "boolean" || validation["machineTested"].InnerText != "false" || PositiveInteger(validation["contours"]) > 255 || PositiveNumber(validation["offsetMm"]) != 0.6) throw Invalid("nepodprti podatki preverjanja.");
                // sheetMm must hold exactly two positive numbers; their values are checked but not
                // shown.
                List<System.Xml.XmlElement> sheetMm = ArrayItems(validation["sheetMm"], 2, 2);
                PositiveNumber(sheetMm[0]); PositiveNumber(sheetMm[1]);
                summary.AppendLine("Status priprave: prvi preizkus; brez fizičnega preverjanja na CNC.");
            }
            // The input array is cloned, so later changes to the caller's buffer cannot alter what
            // StageAt writes.
            return new CncPackage { JsonBytes = (byte[])json.Clone(), ProgramBytes = programBytes, Name = name, Sha256 = actual, Summary = summary.ToString() };
        }
        catch (System.Xml.XmlException ex)
        {
            throw Invalid("JSON ni veljaven. " + ex.Message);
        }
        catch (FormatException)
        {
            throw Invalid("base64 ali številčni zapis ni veljaven.");
        }
        catch (ArgumentException)
        {
            throw Invalid("kodiranje JSON ni veljavno.");
        }
    }

    internal static string LocalPath(string path)
    {
        // A drive letter and a separator are required before normalising, so "C:x", "\x" and
        // "\\server\share" are refused without touching the path.
        if (String.IsNullOrWhiteSpace(path) || !Regex.IsMatch(path, @"\A[A-Za-z]:[\\/]"))
            throw Invalid("paket mora biti lokalna datoteka s polno potjo.");
        string full = Path.GetFullPath(path);
        DriveType type = new DriveInfo(Path.GetPathRoot(full)).DriveType;
        // Only fixed and removable drives pass; network, optical and unknown drive types are
        // refused.
        if (type != DriveType.Fixed && type != DriveType.Removable)
            throw Invalid("odpiranje paketa z omrežnega pogona ni dovoljeno; najprej ga shrani lokalno.");
        string root = Path.GetPathRoot(full);
        // GetFullPath has already resolved "." and ".." before the components are walked.
        string[] parts = full.Substring(root.Length).Split(new char[] { '\\', '/' },
            StringSplitOptions.RemoveEmptyEntries);
        // Each prefix from the root down is checked for a reparse point. The walk stops at the
        // first missing component, so for C:\a\b\c.txt with b absent only C:\a is checked. This
        // lets a report file that does not yet exist pass.
        foreach (string part in parts)
        {
            root = Path.Combine(root, part);
            try
            {
                if ((File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0)
                    throw Invalid("povezane mape ali datoteke niso podprte.");
            }
            catch (FileNotFoundException) { break; }
            catch (DirectoryNotFoundException) { break; }
        }
        return full;
    }

    internal static CncPackage Read(string path)
    {
        string full = LocalPath(path);
        if (!String.Equals(Path.GetExtension(full), ".luftcnc",
            StringComparison.OrdinalIgnoreCase))
        {
            throw Invalid("izberi datoteko .luftcnc.");
        }
        byte[] bytes;
        // FileShare.Read lets others read the file during the load but not write it.
        using (FileStream stream = new FileStream(full,
            FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            // Checking the length first bounds the allocation at the package cap, which also keeps
            // the int cast in range.
            if (stream.Length < 1 || stream.Length > MaxPackageBytes)
                throw Invalid("dokument mora imeti največ 3 MB.");
            bytes = new byte[(int)stream.Length];
            int offset = 0;
            while (offset < bytes.Length)
            {
                int count = stream.Read(bytes, offset, bytes.Length - offset);
                // A zero read before the buffer is full means the file ended early, and this is
                // reported instead of parsing a partial buffer.
                if (count == 0) throw Invalid("nepopolno branje dokumenta.");
                offset += count;
            }
        }
        return Parse(bytes);
    }

    /// <summary>
    /// Stages under a Jobs folder inside the current user's local application data folder.
    /// </summary>
    internal SelectedProgram Stage()
    {
        string parent = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "NORRALIO-CNC", "Jobs");
        return StageAt(parent);
    }

    /// <summary>
    /// Writes the program under its validated name and the JSON as job.luftcnc in a new GUID-named
    /// subfolder of root. It then reselects the written program through ProgramTransfer.Select and
    /// requires the hash it reports to equal the hash computed in Parse. The package summary is
    /// attached to the returned selection.
    /// </summary>
    internal SelectedProgram StageAt(string root)
    {
        string parent = LocalPath(root);
        Directory.CreateDirectory(parent);
        string dir = Path.Combine(parent, Guid.NewGuid().ToString("N"));
        // Together with CreateNew in WriteNew, this means staging never writes into or over an
        // existing folder or file.
        if (Directory.Exists(dir)) throw Invalid("lokalna mapa že obstaja.");
        Directory.CreateDirectory(dir);
        string programPath = Path.Combine(dir, Name);
        string jsonPath = Path.Combine(dir, "job.luftcnc");
        WriteNew(programPath, ProgramBytes);
        WriteNew(jsonPath, JsonBytes);
        SelectedProgram selected = ProgramTransfer.Select(programPath);
        if (selected.Hash != Sha256) throw Invalid("lokalna kopija PM ni potrjena.");
        selected.PackageSummary = Summary;
        return selected;
    }

    /// <summary>
    /// CreateNew throws if the file exists. Flush(true) asks the operating system to write the data
    /// to disk before the stream closes, so the hash check that follows reads committed bytes.
    /// </summary>
    private static void WriteNew(string path, byte[] bytes)
    {
        using (FileStream stream = new FileStream(path, FileMode.CreateNew,
            FileAccess.Write, FileShare.None))
        {
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush(true);
        }
    }
}
