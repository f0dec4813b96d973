/*
 * Runs an end-to-end self-test of package parsing, staging and local transfer inside a scratch
 * folder `root`, adding one PASS line to `checks` per group of checks. Any failed check throws and
 * stops the run. A valid package JSON is built around a dummy PM whose SHA-256 matches. The test
 * parses it, writes it to disk, stages a copy, mutates the original and sends the staged copy to a
 * local target folder. It then checks retries and conflicts, rejects a list of altered packages,
 * checks optional metadata bounds and refuses non-local package paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

internal static class CncPackageSelfTests {
    /// <summary>
    /// Throws a plain Exception so that one failed check ends `Run` at once.
    /// </summary>
    private static void Require(bool condition, string message) {
        if (!condition) { throw new Exception(message); }
    }
    /// <summary>
    /// Only an IOException counts as a rejection; any other exception type escapes, and a package
    /// that parses throws with `label` so the failing case can be identified.
    /// </summary>
    private static void Reject(string json, string label = "additional case") {
        try {
            CncPackage.Parse(Encoding.UTF8.GetBytes(json));
        } catch (IOException) { return; }
        throw new Exception("Invalid package accepted: " + label);
    }
    /// <summary>
    /// The `sha256` field always matches `pm`, so each derived case differs from a valid package
    /// only by its own edit. The invalid cases are built with string `Replace` on this exact text,
    /// so changing its spelling silently changes what those cases test.
    /// </summary>
    private static string Json(byte[] pm) {
        return "{\"schema\":\"norralio-cnc-job-v1\",\"program\":{\"name\":\"L0000001.PM1\",\"base64\":\"" + Convert.ToBase64String(pm) + "\",\"sha256\":\"" + ProgramTransfer.Hash(pm) + "\"},\"job\":{\"project\":\"Projekt Šč\",\"orderId\":\"N-01\",\"version\":\"3\",\"sheet\":\"Plošča 1\",\"material\":\"Acciaio 40A Air\",\"thickness\":10},\"createdAt\":\"2026-09-18T12:30:00.000Z\"}";
    }
    internal static void Run(string root, List<string> checks) {
        // The bytes begin with the nine-character header that `ProgramTransfer.Validate` requires,
        // so this PM passes validation.
        byte[] pm = Encoding.ASCII.GetBytes("**03.01**LOCAL PACKAGE SELF-TEST - NOT A MACHINE PROGRAM");
        string json = Json(pm);
        CncPackage parsed = CncPackage.Parse(Encoding.UTF8.GetBytes(json));
        Require(parsed.Name == "L0000001.PM1" && parsed.Summary.Contains("Projekt Šč") && parsed.Sha256 == ProgramTransfer.Hash(pm), "Package decode or metadata failed");
        string package = Path.Combine(root, "selected.luftcnc");
        // Written without a byte order mark so the file holds exactly the tested JSON bytes.
        File.WriteAllText(package, json, new UTF8Encoding(false));
        SelectedProgram staged = CncPackage.Read(package).StageAt(Path.Combine(root, "jobs"));
        Require(staged.Hash == parsed.Sha256 && staged.PackageSummary.Contains("Revizija: 3"), "Staged job metadata lost");
        // Overwriting the package after staging proves the staged PM is an independent copy and
        // not a reference to the package file.
        File.WriteAllText(package, "changed after import");
        Require(ProgramTransfer.Hash(ProgramTransfer.ReadBytes(staged.Path)) == parsed.Sha256, "Original package mutation changed staged PM");
        string target = Path.Combine(root, "package-target");
        Directory.CreateDirectory(target);
        // `Send` only accepts drive-rooted or UNC folders that already exist, so `root` must be an
        // absolute path.
        TransferResult sent = ProgramTransfer.Send(staged, target);
        Require(sent.Verified && sent.FinalCreated && sent.Name == parsed.Name, "Package local handoff failed");
        checks.Add("PASS: valid package with Slovenian metadata -> independent local snapshot -> exact verified local transfer");
        // A second send finds an identical file at the destination and reports `AlreadyPresent`
        // without writing.
        Require(ProgramTransfer.Send(staged, target).AlreadyPresent, "Package retry failed");
        byte[] other = Encoding.ASCII.GetBytes("**03.01**OTHER LOCAL SELF-TEST");
        // Replacing the destination with different bytes makes the next send hit the
        // differing-hash branch; it must report unverified and leave those bytes in place.
        File.WriteAllBytes(sent.Destination, other);
        Require(!ProgramTransfer.Send(staged, target).Verified && ProgramTransfer.Hash(File.ReadAllBytes(sent.Destination)) == ProgramTransfer.Hash(other), "Package conflict overwritten");
        checks.Add("PASS: package destination conflicts are never overwritten and identical retries are recognized");
        string pmHash = ProgramTransfer.Hash(pm), encoded = Convert.ToBase64String(pm);
        int caseCount = 0;
        // Each entry changes one thing: schema version, path traversal, extension, wrong hash, bad
        // base64, base64 with an escaped newline, missing `orderId`, numeric `version`, string,
        // zero or out-of-double-range thickness, impossible date, non-UTC offset, duplicate
        // `schema`, duplicate program `name`, unknown job key, trailing JSON and non-object roots.
        // Case numbers in messages are the 1-based index.
        string[] invalid = new string[] { json.Replace("norralio-cnc-job-v1", "norralio-cnc-job-v2"), json.Replace("L0000001.PM1", "../L0000001.PM1"), json.Replace("L0000001.PM1", "L0000001.exe"), json.Replace(pmHash, new string('0', 64)), json.Replace(encoded, "!invalid!"), json.Replace(encoded, encoded + "\\n"), json.Replace("\"orderId\":\"N-01\",", ""), json.Replace("\"version\":\"3\"", "\"version\":3"), json.Replace("\"thickness\":10", "\"thickness\":\"10\""), json.Replace("\"thickness\":10", "\"thickness\":0"), json.Replace("\"thickness\":10", "\"thickness\":1e309"), json.Replace("2026-09-18T12:30:00.000Z", "2026-02-31T12:30:00Z"), json.Replace("2026-09-18T12:30:00.000Z", "2026-09-18T12:30:00+02:00"), json.Replace("\"schema\":", "\"schema\":\"norralio-cnc-job-v1\",\"schema\":"), json.Replace("\"program\":{", "\"program\":{\"name\":\"L7654321.PM1\","), json.Replace("\"job\":{", "\"job\":{\"send\":true,"), json + "{}", json + "true", "[]", "null" };
        foreach (string value in invalid) { Reject(value, "case " + (++caseCount)); }
        Reject(Json(Encoding.ASCII.GetBytes("INVALID-PM-HEADER")), "additional case");
        // `MaxBytes + 1` zero bytes exceed the PM size limit and carry no header.
        Reject(Json(new byte[ProgramTransfer.MaxBytes + 1]), "additional case");
        // Raw zero bytes one past the package limit must raise an IOException; any other exception
        // type escapes this catch.
        try { CncPackage.Parse(new byte[CncPackage.MaxPackageBytes + 1]); throw new Exception("Oversized JSON accepted"); } catch (IOException) {}
        checks.Add("PASS: schema/name/SHA/base64/PM-header/metadata types/time/duplicates/trailing JSON/size violations rejected");
        string itemOne = "{\"id\":\"P1\",\"revision\":2,\"copy\":1,\"blankId\":\"P1/r2/1/body\",\"label\":\"Plašč\"}";
        // Adds the optional `items`, `plate`, `source` and `validation` sections to the valid
        // package.
        string extended = json.Replace("\"job\":{", "\"job\":{\"items\":[" + itemOne + "],\"plate\":{\"width\":3000,\"height\":1500},\"source\":\"Pretok\",")
                             .Replace("\"createdAt\":", "\"validation\":{\"mode\":\"first-trial\",\"machineTested\":false,\"contours\":1,\"offsetMm\":0.6,\"sheetMm\":[3000,1500]},\"createdAt\":");
        CncPackage parsedExtended = CncPackage.Parse(Encoding.UTF8.GetBytes(extended));
        // `JsonBytes` must equal the input byte for byte, so parsing keeps the original text.
        Require(parsedExtended.Summary.Contains("P1/r2/1/body") && Encoding.UTF8.GetString(parsedExtended.JsonBytes) == extended, "Extended traceability metadata lost");
        // An empty `orderId` is accepted. The summary then shows the standalone marker, and the
        // stored JSON still holds the empty string rather than a generated ID.
        CncPackage empty = CncPackage.Parse(Encoding.UTF8.GetBytes(json.Replace("N-01", "")));
        Require(empty.Summary.Contains("samostojni razrez") && Encoding.UTF8.GetString(empty.JsonBytes).Contains("\"orderId\":\"\""), "Standalone order ID invented");
        // 300 characters is the accepted project length; 301 must fail.
        CncPackage.Parse(Encoding.UTF8.GetBytes(json.Replace("Projekt Šč", new string('P', 300))));
        Reject(json.Replace("Projekt Šč", new string('P', 301)), "project length");
        List<string> maximumItems = new List<string>();
        for (int i = 0; i < 255; i++) { maximumItems.Add(itemOne); }
        string maxExtended = json.Replace("\"job\":{", "\"job\":{\"items\":[" + string.Join(",", maximumItems.ToArray()) + "],");
        CncPackage.Parse(Encoding.UTF8.GetBytes(maxExtended));
        Reject(maxExtended.Replace("\"items\":[", "\"items\":[" + itemOne + ","), "too many items");
        // Each entry breaks one extension rule: revision zero or fractional, string copy, negative
        // width, `machineTested` true, 256 contours, a different offset, a one-element sheet, an
        // object as `source`, and a 401-character label.
        string[] invalidExtended = new string[] { extended.Replace("\"revision\":2", "\"revision\":0"), extended.Replace("\"revision\":2", "\"revision\":1.5"), extended.Replace("\"copy\":1", "\"copy\":\"1\""), extended.Replace("\"width\":3000", "\"width\":-1"), extended.Replace("\"machineTested\":false", "\"machineTested\":true"), extended.Replace("\"contours\":1", "\"contours\":256"), extended.Replace("\"offsetMm\":0.6", "\"offsetMm\":0.8"), extended.Replace("\"sheetMm\":[3000,1500]", "\"sheetMm\":[3000]"), extended.Replace("\"source\":\"Pretok\"", "\"source\":{\"send\":true}"), extended.Replace("\"label\":\"Plašč\"", "\"label\":\"" + new string('x', 401) + "\"") };
        foreach (string value in invalidExtended) { Reject(value, "extended metadata"); }
        checks.Add("PASS: optional traceability/plate/source/first-trial fields preserved, 255-item bound and standalone empty order supported; invalid extension values rejected");
        // A UNC share, a drive-relative path and a URL; each must make `LocalPath` throw an
        // IOException.
        string[] nonLocal = new string[] { @"\\uncontacted.invalid\share\job.luftcnc", @"Y:relative.luftcnc", @"https://example.invalid/job.luftcnc" };
        foreach (string path in nonLocal) {
            try { CncPackage.LocalPath(path); throw new Exception("Nonlocal package path accepted"); } catch (IOException) {}
        }
        checks.Add("PASS: UNC, URL and relative document arguments rejected without probing a target");
    }
}
