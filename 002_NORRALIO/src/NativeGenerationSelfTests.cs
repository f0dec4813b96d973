/*
 * Self-test runner that checks the generation IPC parser and NativeGeneration against folders
 * under a new temporary root. Each check goes through Require, which either adds a PASS line or
 * throws, so the first failed check ends the run. The outer catch then turns the lines gathered so
 * far, plus the exception, into a failed DirectTestResult. Failures are injected through the
 * SaveCore hooks, by deleting folders and files, and through FailingReceipts. The finally block
 * deletes the temporary root only after checking that it sits under the system temp path and
 * carries the expected prefix.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

internal static class NativeGenerationSelfTests {
  /// <summary>
  /// A failing check throws rather than returning, so later checks do not run on state a failed
  /// step left behind.
  /// </summary>
  private static void Require(bool condition, string text, List<string> results) {
    if (!condition) throw new InvalidOperationException("FAIL " + text);
    results.Add("PASS " + text);
  }
  /// <summary>
  /// Builds a package whose name, base64 content and sha256 agree. Later cases derive broken
  /// variants from this JSON text with string Replace.
  /// </summary>
  private static string Package(byte[] program) {
    return NativeBridgePolicy.Json(new Dictionary<string, object> { { "schema", "norralio-cnc-job-v1" },
      { "program", new Dictionary<string, object> { { "name", "L1234567.PM1" }, { "base64", Convert.ToBase64String(program) }, { "sha256", ProgramTransfer.Hash(program) } } },
      { "job", new Dictionary<string, object> { { "project", "Lokalni preizkus" }, { "orderId", "test-order" }, { "version", "1" }, { "sheet", "1" }, { "material", "pocinkana" }, { "thickness", 0.8 } } },
      { "createdAt", "2026-09-22T10:00:00.000Z" } });
  }
  /// <summary>
  /// jobJson is added only when job is non-null. MaxJsonLength is raised to the envelope limit so
  /// an oversized fixture still serializes and reaches TryParse to be rejected there.
  /// </summary>
  private static string Envelope(string session, string type, string job) {
    var item = new Dictionary<string, object> { { "channel", "norralio-generation-v1" }, { "session", session }, { "requestId", "12345678-1234-1234-1234-123456789abc" }, { "type", type } };
    if (job != null) item.Add("jobJson", job);
    return new JavaScriptSerializer { MaxJsonLength = GenerationMessage.MaximumEnvelopeBytes }.Serialize(item);
  }
  /// <summary>
  /// Each label gets its own settings root and target folder, so scenarios never share a
  /// destination or receipts.
  /// </summary>
  private static NativeGeneration Configured(string root, string label, out string target) {
    target = Path.Combine(root, label + "-target"); Directory.CreateDirectory(target);
    var service = new NativeGeneration(Path.Combine(root, label + "-settings"));
    if (!service.Select(target).Ok) throw new IOException("Synthetic target setup failed");
    return service;
  }
  internal static DirectTestResult Run() {
    var results = new List<string>();
    // A new Guid-named root under the temp path keeps runs from seeing each other's receipts.
    var root = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "norralio-generation-selftest-" + Guid.NewGuid().ToString("N")));
    Directory.CreateDirectory(root);
    try {
      byte[] bytes = Encoding.ASCII.GetBytes("**03.01**LOCAL TEST ONLY - NOT A MACHINE PROGRAM"); string package = Package(bytes);
      string session = NativeBridgePolicy.NewSession();
      GenerationMessage message; Require(GenerationMessage.TryParse(Envelope(session, "generation-status", null), out message), "bounded status IPC accepted", results);
      Require(GenerationMessage.TryParse(Envelope(session, "generation-select-folder", null), out message), "native folder chooser IPC accepted", results);
      Require(GenerationMessage.TryParse(Envelope(session, "generation-save", package), out message) && message.JobJson == package, "CNC package preserved exactly through IPC", results);
      // The C# literal puts backslash-escaped quotes into the JSON text, so a correct reader must
      // decode the value to a name with plain quotes and the Slovenian letters unchanged.
      string utf8Meta = package.Replace("Lokalni preizkus", "Objekt \\\"A\\\" in ŠčŽ");
      Require(GenerationMessage.TryParse(Envelope(session, "generation-save", utf8Meta), out message) && CncPackage.Parse(Encoding.UTF8.GetBytes(message.JobJson)).Summary.Contains("Objekt \"A\" in ŠčŽ"), "escaped quotes and Slovenian metadata survive both strict JSON readers", results);
      // The cases cover a save without a job, a status carrying a job, an unknown type, an invalid
      // session, an extra "path" property, a duplicated "channel" key, a trailing object, a wrong
      // channel and a job one byte past the package limit.
      string[] unsafeFixtures = { Envelope(session, "generation-save", null), Envelope(session, "generation-status", package), Envelope(session, "write-file", package),
        Envelope("invalid", "generation-status", null), Envelope(session, "generation-status", null).Replace("\"channel\":", "\"path\":\"C:/Windows\",\"channel\":"),
        Envelope(session, "generation-save", package).Replace("\"channel\":", "\"channel\":\"norralio-generation-v1\",\"channel\":"),
        Envelope(session, "generation-status", null) + "{}", Envelope(session, "generation-status", null).Replace("norralio-generation-v1", "other"), Envelope(session, "generation-save", new string('x', CncPackage.MaxPackageBytes + 1)) };
      foreach (var fixture in unsafeFixtures) Require(!GenerationMessage.TryParse(fixture, out message), "unsafe, duplicated, oversized or unsupported Generation IPC rejected", results);

      var unconfigured = new NativeGeneration(Path.Combine(root, "empty"));
      Require(unconfigured.Status().Code == "not-configured" && unconfigured.Status().Folder == null, "no implicit default CNC destination", results);
      Require(unconfigured.Save(package).Code == "not-configured", "save requires prior native folder selection", results);
      // The "empty" root must not exist afterwards, so neither Status nor Save may create
      // settings.
      Require(!Directory.Exists(Path.Combine(root, "empty")), "status/save without configuration writes no settings or network folder", results);

      string folder; var service = Configured(root, "success", out folder);
      // A second instance over the same settings root stands in for a restart and must load the
      // same folder.
      Require(new NativeGeneration(Path.Combine(root, "success-settings")).Status().Folder == folder, "chosen folder persists across app restart", results);
      var first = service.Save(package);
      string output = Path.Combine(folder, "L1234567.PM1");
      Require(first.Ok && first.Code == "saved" && first.FileName == "L1234567.PM1" && bytes.SequenceEqual(File.ReadAllBytes(output)), "one click creates exact PM and confirms final read", results);
      Require(Directory.GetFiles(folder).Length == 1, "successful export leaves only final PM in destination", results);
      // A fresh instance has no in-memory state, so only the existing file check can produce
      // "already-saved".
      var repeat = new NativeGeneration(Path.Combine(root, "success-settings")).Save(package);
      Require(repeat.Ok && repeat.Code == "already-saved" && Directory.GetFiles(folder).Length == 1, "retry across restart recognizes same bytes without duplicate", results);
      // With the file gone but a "verified" receipt left, the retry must refuse and report
      // "indeterminate".
      File.Delete(output);
      var consumed = service.Save(package);
      Require(!consumed.Ok && consumed.Code == "indeterminate" && !File.Exists(output), "consumed PM is not regenerated by a retry", results);

      string conflictFolder; var conflict = Configured(root, "conflict", out conflictFolder);
      byte[] other = Encoding.ASCII.GetBytes("**03.01**DIFFERENT TEST PROGRAM");
      // A different program is placed under the package's file name before saving, so the
      // existing-file check reports "conflict".
      output = Path.Combine(conflictFolder, "L1234567.PM1"); File.WriteAllBytes(output, other);
      var blocked = conflict.Save(package);
      Require(!blocked.Ok && blocked.Code == "conflict" && File.ReadAllBytes(output).SequenceEqual(other), "existing different PM is never overwritten", results);

      string beforeFolder; var beforeService = Configured(root, "before-failure", out beforeFolder);
      // The hook throws before the "moving" receipt is recorded, so the result is "failed" and the
      // temporary file is removed. No receipt is left, and the retry saves normally.
      var before = beforeService.SaveCore(package, delegate(string path) { throw new IOException("Synthetic failure before commit"); }, null);
      Require(!before.Ok && before.Code == "failed" && Directory.GetFiles(beforeFolder).Length == 0, "pre-commit failure cleans temporary file", results);
      Require(beforeService.Save(package).Code == "saved", "safe retry after pre-commit failure creates exactly one file", results);

      string afterFolder; var afterService = Configured(root, "after-failure", out afterFolder);
      // The hook throws after the rename, so the final file exists but the result is
      // "indeterminate".
      var after = afterService.SaveCore(package, null, delegate(string path) { throw new IOException("Synthetic connection loss after rename"); });
      Require(!after.Ok && after.Code == "indeterminate" && Directory.GetFiles(afterFolder, "*.PM1").Length == 1, "post-rename failure reports uncertain result", results);
      // The retry finds identical bytes through TryExisting and reports "already-saved" without
      // writing a second file.
      Require(afterService.Save(package).Code == "already-saved" && Directory.GetFiles(afterFolder).Length == 1, "retry confirms post-rename file rather than duplicating", results);

      string consumedFolder; var consumedService = Configured(root, "consumed", out consumedFolder);
      // Deletes the final file and then throws, which models a machine taking the program before
      // verification. The "moving" receipt alone must then stop the retry.
      var lostAfterExport = consumedService.SaveCore(package, null, delegate(string path) {
        File.Delete(path);
        throw new IOException("Synthetic CNC consumption before verification"); });
      Require(lostAfterExport.Code == "indeterminate"
        && consumedService.Save(package).Code == "indeterminate"
        && Directory.GetFiles(consumedFolder).Length == 0,
        "uncertain consumed PM cannot be silently exported twice", results);

      string raceFolder; var raceService = Configured(root, "same-race", out raceFolder);
      // Writing identical bytes to the target before the rename makes File.Move throw IOException.
      // The catch path reports "already-saved", and a count of one file shows that the temporary
      // file was cleaned up.
      var raceSuccess = raceService.SaveCore(package, delegate(string path) {
        File.WriteAllBytes(path, bytes); }, null);
      Require(raceSuccess.Ok && raceSuccess.Code == "already-saved"
        && Directory.GetFiles(raceFolder).Length == 1,
        "concurrent identical writer resolves without overwrite or temp leftovers", results);
      string differentFolder; var differentService = Configured(root,
          "other-race", out differentFolder);
      // The same race with different bytes returns the "conflict" result from inside the catch
      // path, and the other writer's file is left as it was.
      var differentRace = differentService.SaveCore(package,
          delegate(string path) { File.WriteAllBytes(path, other); }, null);
      Require(!differentRace.Ok && differentRace.Code == "conflict"
        && File.ReadAllBytes(Path.Combine(differentFolder, "L1234567.PM1")).SequenceEqual(other)
        && Directory.GetFiles(differentFolder).Length == 1,
        "concurrent different writer is preserved", results);

      // Receipt write failures are modeled before and after committing:
      // a later retry must confirm the same file, not export twice.
      string journalSettings = Path.Combine(root, "journal-settings");
      // Settings and receipts share journalSettings, so the wrapped store writes real receipts for
      // that destination.
      string journalTarget = Path.Combine(root, "journal-target");
      Directory.CreateDirectory(journalTarget);
      var journalDestination = new GenerationDestination(journalSettings);
      journalDestination.Select(journalTarget);
      var failingInner = new FailingReceipts(journalSettings);
      failingInner.FailState = "moving";
      var journalService = new NativeGeneration(journalDestination, failingInner);
      // The "moving" record throws before commit, so the save is "failed" and no file appears.
      Require(journalService.Save(package).Code == "failed"
        && Directory.GetFiles(journalTarget).Length == 0,
        "journal write failure prevents committing PM", results);
      // With "moving" allowed and "verified" failing, the rename happens and the final receipt
      // throws. The result is "indeterminate" with exactly one file present.
      failingInner.FailState = "verified";
      var receiptFailure = journalService.Save(package);
      Require(receiptFailure.Code == "indeterminate"
        && Directory.GetFiles(journalTarget).Length == 1,
        "receipt failure after commit is not false success", results);
      failingInner.FailState = null;
      // With failures turned off, the existing identical file gives "already-saved", and the
      // "verified" receipt is now stored.
      Require(journalService.Save(package).Code == "already-saved",
        "receipt recovery confirms same existing program", results);

      // Unavailable destinations and hostile paths/payloads are safe.
      string offlineFolder; var offline = Configured(root, "offline", out offlineFolder);
      // Removing the selected folder makes Save fail at the existence check; the folder must still
      // be absent afterwards.
      Directory.Delete(offlineFolder);
      var absent = offline.Save(package); Require(!absent.Ok && !Directory.Exists(offlineFolder), "unavailable target is not silently created", results);
      Directory.CreateDirectory(offlineFolder); Require(offline.Save(package).Code == "saved", "retry succeeds after selected folder becomes available", results);
      string invalidFolder; var invalidService = Configured(root, "invalid", out invalidFolder);
      // The name is changed to contain a parent-directory segment; the save must fail and leave
      // the folder empty.
      Require(!invalidService.Save(package.Replace("L1234567.PM1", "../outside.PM1")).Ok && Directory.GetFiles(invalidFolder).Length == 0, "renderer path injection cannot write outside selected folder", results);
      // The declared sha256 no longer matches the program bytes, so nothing may be written.
      Require(!invalidService.Save(package.Replace(ProgramTransfer.Hash(bytes), new string('0', 64))).Ok && Directory.GetFiles(invalidFolder).Length == 0, "invalid PM hash causes no output", results);
      Require(!invalidService.Save(package + "{}").Ok, "trailing package JSON is rejected", results);

      string busyFolder; var busy = Configured(root, "busy", out busyFolder);
      using (var entered = new ManualResetEvent(false))
      using (var release = new ManualResetEvent(false)) {
        // The worker holds the saving flag while it blocks in beforeMove. entered tells the test
        // thread it is inside, and release lets it go on; the 5000 ms waits turn a hang into a
        // failure.
        Func<GenerationResult> work = delegate() { return busy.SaveCore(package, delegate(string path) { entered.Set(); if (!release.WaitOne(5000)) throw new IOException("test deadline"); }, null); };
        var running = Task.Run(work);
        if (!entered.WaitOne(5000)) throw new IOException("Concurrent test did not start");
        // While the worker holds the flag, both Save and Select must answer "busy".
        Require(busy.Save(package).Code == "busy" && busy.Select(root).Code == "busy", "concurrent export and folder changes are blocked during save", results);
        release.Set();
        // GetResult rethrows any worker exception, and exactly one file must exist after the
        // worker finishes.
        Require(running.GetAwaiter().GetResult().Ok && Directory.GetFiles(busyFolder).Length == 1, "busy guard leaves exactly one committed PM", results);
      }

      GenerationMessage.TryParse(Envelope(session, "generation-save", package), out message);
      // The reply is built from the first successful save and the parsed save request. It must
      // echo the channel and session, report the action as "save" and carry the file name.
      var shaped = first.Envelope(message);
      Require((string)shaped["channel"] == "norralio-generation-v1" && (string)shaped["session"] == session && (string)shaped["action"] == "save" && (string)shaped["fileName"] == "L1234567.PM1", "result preserves document session and request identity", results);
      return new DirectTestResult { Passed = true, Report = string.Join("\r\n", results.ToArray()) + "\r\n" + results.Count + " native Generation tests passed. Synthetic PM bytes, isolated temporary destinations only; no existing settings or CNC touched.\r\n" };
    } catch (Exception error) { return new DirectTestResult { Passed = false, Report = string.Join("\r\n", results.ToArray()) + "\r\n" + error.ToString() }; }
    finally {
      var comparison = StringComparison.OrdinalIgnoreCase;
      var full = Path.GetFullPath(root);
      // A trailing separator is added so a sibling folder whose name only begins with the temp
      // path cannot pass the prefix check.
      var tempBase = Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
      if (full.StartsWith(tempBase, comparison) && Path.GetFileName(full).StartsWith("norralio-generation-selftest-", StringComparison.Ordinal) && Directory.Exists(full)) {
        // Each file is deleted only when its full path is inside the test root.
        foreach (string item in Directory.GetFiles(full, "*", SearchOption.AllDirectories)) if (Path.GetFullPath(item).StartsWith(full + Path.DirectorySeparatorChar, comparison)) File.Delete(item);
        // Longer paths are deleted first, so child directories are removed before their parents
        // and each Directory.Delete finds an empty directory.
        foreach (string item in Directory.GetDirectories(full, "*", SearchOption.AllDirectories).OrderByDescending(delegate(string value) { return value.Length; })) if (Path.GetFullPath(item).StartsWith(full + Path.DirectorySeparatorChar, comparison)) Directory.Delete(item);
        Directory.Delete(full);
      }
    }
  }
  /// <summary>
  /// Receipt store that passes calls to a real GenerationReceipts but throws when the state being
  /// recorded equals FailState; null disables the failure.
  /// </summary>
  private sealed class FailingReceipts : IGenerationReceipts {
    private readonly GenerationReceipts inner;
    internal string FailState;
    internal FailingReceipts(string root) { inner = new GenerationReceipts(root); }
    public GenerationReceipt Find(string folder, string name, string hash) {
      return inner.Find(folder, name, hash);
    }
    public void Record(string folder, string name, string hash, string state) {
      // The throw happens before delegating, so the failing state is never written to the inner
      // store.
      if (FailState == state) throw new IOException("Synthetic receipt failure");
      inner.Record(folder, name, hash, state);
    }
  }
}
