/*
 * Runs the direct-connection self-tests and returns a pass/fail report; it does not use a test
 * framework. Run goes through scenarios in order: encrypted refresh-token storage on a real
 * temporary file, endpoint mapping, refresh and sign-out behaviour of DirectAuth, GET/POST retry
 * rules of DirectService, and snapshot validation. Store and Http are in-memory versions of
 * IRefreshStore and IDirectHttp that each scenario programs through flags or a handler, then
 * inspects through counters. Each check either appends a PASS line or throws, so the first failing
 * check ends the run; the catch then returns the passes gathered so far plus the exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

internal static class DirectConnectionSelfTests {
  /// <summary>
  /// Actor is the user id in Session replies and the actorId in snapshots; Nonce is both the report
  /// id sent in Report bodies and the reportId a server acknowledgement must echo.
  /// </summary>
  const string Actor = "12345678-1234-1234-1234-123456789abc", Nonce = "12345678-4321-1234-1234-123456789abc";
  /// <summary>
  /// Saves and Clears count only successful calls, because a call with FailSave or FailClear set
  /// throws before the token changes.
  /// </summary>
  sealed class Store : IRefreshStore { internal string Token; internal int Saves, Clears; internal bool FailSave, FailClear;
    public string Load() { return Token; } public void Save(string token) { if (FailSave) throw new IOException("Synthetic write failure"); Token = token; Saves++; } public void Clear() { if (FailClear) throw new IOException("Synthetic delete failure"); Token = null; Clears++; } }
  /// <summary>
  /// Operations is locked on every access because scenarios send many requests at once through
  /// Task.WhenAll.
  /// </summary>
  sealed class Http : IDirectHttp { internal readonly List<DirectOperation> Operations = new List<DirectOperation>(); internal Func<DirectRequest, System.Threading.CancellationToken, Task<DirectReply>> Handler;
    /// <summary>
    /// The operation is recorded before Handler runs, so a handler that calls Count sees the
    /// current request already counted.
    /// </summary>
    public Task<DirectReply> Send(DirectRequest request, System.Threading.CancellationToken cancellation) { lock (Operations) Operations.Add(request.Operation); return Handler(request, cancellation); }
    internal int Count(DirectOperation operation) { lock (Operations) return Operations.Count(value => value == operation); } public void Dispose() {} }
  /// <summary>
  /// A null body becomes an empty dictionary, so error replies such as Reply(503, null) still have
  /// a body.
  /// </summary>
  static DirectReply Reply(int status, Dictionary<string, object> body) { return new DirectReply { Status = status, Body = body ?? new Dictionary<string, object>() }; }
  /// <summary>
  /// The version is built into both tokens, so a test can tell which refresh produced a token:
  /// Session(2) yields refresh token synthetic_refresh_2.
  /// </summary>
  static DirectReply Session(int version) { return Reply(200, new Dictionary<string, object> { { "access_token", "synthetic.access." + version }, { "refresh_token", "synthetic_refresh_" + version }, { "expires_in", 3600 }, { "user", new Dictionary<string, object> { { "id", Actor }, { "email", "fixture@example.invalid" } } } }); }
  /// <summary>
  /// selection is null when no order is chosen, and selectedOrder is present only when an order is
  /// chosen and available. A revoked order therefore has a selection but no package contents.
  /// </summary>
  static Dictionary<string, object> Snapshot(string selected, bool available) { return new Dictionary<string, object> { { "actorId", Actor }, { "canReport", true }, { "orders", new object[] { new Dictionary<string, object> { { "id", "order-1" }, { "version", 2 }, { "project", "Preizkus" }, { "date", "2026-09-21" } } } }, { "selection", selected == null ? null : new Dictionary<string, object> { { "orderId", selected }, { "available", available } } }, { "selectedOrder", selected == null || !available ? null : new Dictionary<string, object> { { "format", "pretok-norralio" }, { "version", 1 }, { "exportedAt", "2026-09-21T12:00:00Z" }, { "order", new Dictionary<string, object> { { "id", selected }, { "version", 2 }, { "items", new object[0] } } } } } }; }
  static Dictionary<string, object> Report() { return new Dictionary<string, object> { { "id", Nonce }, { "parts", 4 }, { "sheets", 1 }, { "preparedItems", new object[] { "item-1" } }, { "revisions", new object[] { new Dictionary<string, object> { { "id", "item-1" }, { "revision", 1 } } } } }; }
  /// <summary>
  /// Throwing on the first failed check stops every later scenario. Passing checks are added to
  /// results in order, so the report shows how far the run got.
  /// </summary>
  static void Assert(bool condition, string name, List<string> results) { if (!condition) throw new InvalidOperationException("FAIL " + name); results.Add("PASS " + name); }
  /// <summary>
  /// Only a DirectFailure whose Reason matches counts as a pass. Any other exception type escapes
  /// to Run's catch, and completing without an exception is a failure.
  /// </summary>
  static async Task Failure(Func<Task> operation, string reason, string name, List<string> results) { try { await operation(); } catch (DirectFailure outcome) { Assert(outcome.Reason == reason, name, results); return; } throw new InvalidOperationException("FAIL " + name + " did not fail"); }
  /// <summary>
  /// Catching OperationCanceledException also accepts TaskCanceledException, which derives from it.
  /// </summary>
  static async Task Cancelled(Task operation, string name, List<string> results) { try { await operation; } catch (OperationCanceledException) { results.Add("PASS " + name); return; } throw new InvalidOperationException("FAIL " + name + " was not cancelled"); }

  internal static async Task<DirectTestResult> Run() {
    var results = new List<string>();
    // A GUID in "N" format gives each run its own directory, so parallel or earlier runs cannot
    // share the token file.
    string directory = Path.Combine(Path.GetTempPath(), "norralio-direct-selftest-" + Guid.NewGuid().ToString("N")), fileName = Path.Combine(directory, "refresh.dpapi");
    try {
      var storage = new DpapiRefreshStore(fileName);
      Assert(storage.Load() == null, "empty profile has no authentication", results);
      storage.Save("synthetic_refresh_original_123456");
      Assert(storage.Load() == "synthetic_refresh_original_123456", "DPAPI CurrentUser round trip", results);
      // The raw file bytes are decoded as UTF-8 and searched for the token prefix, which checks
      // that the token is not written in plaintext.
      Assert(!Encoding.UTF8.GetString(File.ReadAllBytes(fileName)).Contains("synthetic_refresh"), "saved session has no plaintext refresh token", results);
      storage.Save("synthetic_refresh_rotated_654321");
      // Exactly one file in the directory after rotation shows that the replacement left no
      // temporary file beside it.
      Assert(storage.Load() == "synthetic_refresh_rotated_654321" && Directory.GetFiles(directory).Length == 1, "rotation atomically replaces encrypted file without leftovers", results);
      // Overwriting the file with three bytes makes it invalid for DPAPI, so Load must throw
      // CryptographicException rather than return a token.
      File.WriteAllBytes(fileName, new byte[] { 1, 2, 3 });
      bool damaged = false; try { storage.Load(); } catch (CryptographicException) { damaged = true; }
      Assert(damaged, "damaged DPAPI record never becomes a token", results);
      storage.Clear(); Assert(!File.Exists(fileName), "explicit sign out clears saved token", results);
      // Loops over every DirectOperation value. Each endpoint must use HTTPS and either the auth
      // host or the fixed orders authority.
      foreach (DirectOperation operation in Enum.GetValues(typeof(DirectOperation))) { Uri endpoint = DirectHttp.Endpoint(new DirectRequest { Operation = operation, OrderId = "order-1" }); Assert(endpoint.Scheme == "https" && (endpoint.Host == "auth-project.example" || endpoint.GetLeftPart(UriPartial.Authority) == "https://orders-data.example"), "fixed HTTPS endpoint " + operation, results); }
      // An OrderId containing a path traversal must make Endpoint throw ArgumentException instead
      // of building a URL.
      bool badOrder = false; try { DirectHttp.Endpoint(new DirectRequest { Operation = DirectOperation.Read, OrderId = "../auth" }); } catch (ArgumentException) { badOrder = true; }
      Assert(badOrder, "order identifier cannot choose an HTTP endpoint", results);
      Assert(DirectHttp.Endpoint(new DirectRequest { Operation = DirectOperation.Logout }).Query == "?scope=local", "sign out is local session only", results);

      var http = new Http(); var initial = new Store { Token = "synthetic_refresh_initial" };
      // The 15 ms delay keeps the first refresh pending while the other callers arrive. Because
      // the request is counted before the handler runs, the first refresh returns Session(1) and
      // the second returns Session(2).
      http.Handler = async (request, token) => { await Task.Delay(15); return Session(http.Count(DirectOperation.Refresh)); };
      // Twenty Access(null) calls must share one refresh and one save. Ten calls that present the
      // now-stale access token must trigger exactly one more refresh, which rotates the stored
      // token to version 2. A lease captured before Forget must then be cancelled without any
      // Report request reaching Http.
      using (var auth = new DirectAuth(http, initial)) { var parallel = await Task.WhenAll(Enumerable.Range(0, 20).Select(_ => auth.Access(null))); Assert(http.Count(DirectOperation.Refresh) == 1 && parallel.All(value => value == "synthetic.access.1") && initial.Saves == 1, "20 simultaneous requests share one rotating refresh", results); var second = await Task.WhenAll(Enumerable.Range(0, 10).Select(_ => auth.Access("synthetic.access.1"))); Assert(http.Count(DirectOperation.Refresh) == 2 && initial.Token == "synthetic_refresh_2", "parallel 401 refreshes do not reuse rotated token", results); AuthLease old = auth.Capture(); auth.Forget(); await Cancelled(Task.Run(async () => await auth.Send(old, new DirectRequest { Operation = DirectOperation.Report, AccessToken = "old" })), "old authentication lease cannot send a POST after sign out", results); Assert(http.Count(DirectOperation.Report) == 0, "cancelled lease caused no report request", results); }

      var transient = new Store { Token = "synthetic_refresh_keep" };
      var invalid = new Http { Handler = (_, __) => Task.FromResult(Reply(503, null)) };
      // The order matters: 503 and a TLS transport failure must each give "unavailable" and keep
      // both the session and the stored token. Only the final 400 reply counts as a definite
      // rejection, giving "auth-required" and erasing the token, which would spoil the earlier
      // checks if it ran first.
      using (var auth = new DirectAuth(invalid, transient)) { await Failure(() => auth.Access(null), "unavailable", "transient auth failure is unavailable", results); Assert(transient.Token == "synthetic_refresh_keep" && transient.Clears == 0, "network/server failure preserves refresh token", results); invalid.Handler = (_, __) => { throw DirectNetwork.Transport(new HttpRequestException("synthetic TLS exception", new WebException("synthetic", null, WebExceptionStatus.SecureChannelFailure, null)), DirectOperation.Refresh); }; await Failure(() => auth.Access(null), "unavailable", "TLS refresh failure is unavailable", results); Assert(auth.HasSession && transient.Token == "synthetic_refresh_keep" && transient.Clears == 0, "TLS exception keeps the existing refresh token and session", results); invalid.Handler = (_, __) => Task.FromResult(Reply(400, null)); await Failure(() => auth.Access(null), "auth-required", "invalid refresh asks for login", results); Assert(!auth.HasSession && transient.Token == null, "definitively invalid refresh is forgotten", results); }

      var writeFails = new Store { Token = "synthetic_refresh_existing", FailSave = true };
      var writeHttp = new Http { Handler = (_, __) => Task.FromResult(Session(1)) };
      // The refresh reply succeeds but saving it throws, so Access must fail and the old token
      // must stay with no save counted. Then a failing Clear makes SignOut report "auth-required"
      // while the in-memory session is already gone and CanSignOut stays true. After the flag is
      // cleared, a second SignOut erases the stored token.
      using (var auth = new DirectAuth(writeHttp, writeFails)) { await Failure(() => auth.Access(null), "unavailable", "failed encrypted write never silently accepts session", results); Assert(writeFails.Token == "synthetic_refresh_existing" && writeFails.Saves == 0, "failed write leaves previous encrypted token intact", results); writeFails.FailClear = true; await Failure(auth.SignOut, "auth-required", "failed local sign out is reported", results); Assert(auth.CanSignOut && !auth.HasSession, "failed erase can be retried after in-memory session cleared", results); writeFails.FailClear = false; await auth.SignOut(); Assert(!auth.CanSignOut && writeFails.Token == null, "retry clears saved session", results); }

      // The refresh reply is held in a TaskCompletionSource until after Forget. Completing it
      // afterwards must cancel the pending Access, with no save and the stored token left cleared.
      var lateSave = new Store { Token = "synthetic_refresh_late" }; var late = new Http(); var lateCompletion = new TaskCompletionSource<DirectReply>(); late.Handler = (_, __) => lateCompletion.Task; using (var lateAuth = new DirectAuth(late, lateSave)) { var pendingRefresh = lateAuth.Access(null); lateAuth.Forget(); lateCompletion.SetResult(Session(9)); await Cancelled(pendingRefresh, "late refresh response cannot resurrect a signed-out session", results); Assert(lateSave.Token == null && lateSave.Saves == 0, "late refresh never writes disk", results); }
      // The same late-reply check for SignIn: a login reply that completes after Forget must be
      // cancelled and must store nothing.
      var loginRemove = new Store(); var loginCompletion = new TaskCompletionSource<DirectReply>(); var loginHttp = new Http(); loginHttp.Handler = (_, __) => loginCompletion.Task; using (var loginAuth = new DirectAuth(loginHttp, loginRemove)) { var pendingLogin = loginAuth.SignIn("fixture@example.invalid", "synthetic-password"); loginAuth.Forget(); loginCompletion.SetResult(Session(1)); await Cancelled(pendingLogin, "late password response cannot restore cancelled login", results); Assert(loginRemove.Token == null, "cancelled login saves no refresh token", results); }

      // The first Read is answered with 401 and later reads with a snapshot. The expected counts
      // of two reads and two refreshes mean one initial refresh, then one more refresh and one
      // retry after the 401.
      var readStore = new Store { Token = "synthetic_refresh_read" }; var readHttp = new Http(); readHttp.Handler = (request, _) => { if (request.Operation == DirectOperation.Refresh) return Task.FromResult(Session(readHttp.Count(DirectOperation.Refresh))); return Task.FromResult(readHttp.Count(DirectOperation.Read) == 1 ? Reply(401, null) : Reply(200, Snapshot(request.OrderId, true))); }; var service = new DirectService(readHttp, readStore); await service.Read("order-1"); Assert(readHttp.Count(DirectOperation.Read) == 2 && readHttp.Count(DirectOperation.Refresh) == 2, "GET retries once with freshly refreshed access token", results); service.Auth.Dispose();
      // For each status the expected reason is 401 → auth-required, 409 → conflict and 503 →
      // unavailable. Exactly one Report and one Refresh show that a POST is never repeated, not
      // even after a 401.
      foreach (int status in new[] { 401, 409, 503 }) { var httpError = new Http { Handler = (request, _) => Task.FromResult(request.Operation == DirectOperation.Refresh ? Session(1) : Reply(status, null)) }; var postService = new DirectService(httpError, new Store { Token = "synthetic_refresh_post" }); await Failure(async () => await postService.Report("order-1", Report()), status == 401 ? "auth-required" : status == 409 ? "conflict" : "unavailable", "report HTTP " + status + " classified", results); Assert(httpError.Count(DirectOperation.Report) == 1 && httpError.Count(DirectOperation.Refresh) == 1, "report HTTP " + status + " never retries POST", results); postService.Auth.Dispose(); }
      // The handler throws for the report itself, so the outcome of the POST is unknown. The
      // service must report "unavailable" and still must not resend.
      var uncertain = new Http { Handler = (request, _) => { if (request.Operation == DirectOperation.Refresh) return Task.FromResult(Session(1)); throw new DirectFailure("unavailable", "Synthetic timeout after request"); } }; var timeoutService = new DirectService(uncertain, new Store { Token = "synthetic_refresh_timeout" }); await Failure(async () => await timeoutService.Report("order-1", Report()), "unavailable", "uncertain POST result is not acknowledged", results); Assert(uncertain.Count(DirectOperation.Report) == 1, "uncertain POST has no automatic retry", results); timeoutService.Auth.Dispose();
      // The acknowledgement is a snapshot with reportId set to Nonce, the same id that Report()
      // sends.
      var postWins = new Http { Handler = (request, _) => { if (request.Operation == DirectOperation.Refresh) return Task.FromResult(Session(1)); var acknowledgement = Snapshot("order-1", true); acknowledgement["reportId"] = Nonce; return Task.FromResult(Reply(200, acknowledgement)); } };
      var postWinsService = new DirectService(postWins, new Store { Token = "synthetic_refresh_success" }); await postWinsService.Report("order-1", Report());
      Assert(postWins.Count(DirectOperation.Report) == 1, "matching server report ID acknowledges one POST", results);
      // The same reply without reportId must be refused as "unavailable", even though the HTTP
      // status is 200.
      postWins.Handler = (_, __) => Task.FromResult(Reply(200, Snapshot("order-1", true))); await Failure(async () => await postWinsService.Report("order-1", Report()), "unavailable", "missing server report ID is never an acknowledgement", results); postWinsService.Auth.Dispose();
      // The GET reply is held back until after Forget. Releasing it must cancel the Read so the
      // snapshot is not returned, and the stored token must stay removed.
      var removedAfterRead = new Store { Token = "synthetic_refresh_read_race" }; var pendingAfterRemove = new Http(); var pendingDirectRead = new TaskCompletionSource<DirectReply>(); pendingAfterRemove.Handler = (request, _) => request.Operation == DirectOperation.Refresh ? Task.FromResult(Session(1)) : pendingDirectRead.Task; var staleReader = new DirectService(pendingAfterRemove, removedAfterRead); var pendingSnapshotRead = staleReader.Read("order-1"); staleReader.Auth.Forget(); pendingDirectRead.SetResult(Reply(200, Snapshot("order-1", true))); await Cancelled(pendingSnapshotRead, "delayed GET after sign out cannot publish an old account snapshot", results); Assert(removedAfterRead.Token == null, "delayed GET cannot restore removed credentials", results); staleReader.Auth.Dispose();

      var snapshotFixture = Snapshot("order-1", true); DirectService.ValidateSnapshot(snapshotFixture, "order-1"); string sessionId = NativeBridgePolicy.NewSession(); NativeMessage native;
      // Each message from the snapshot is wrapped in a native envelope with a new session id.
      // Every one must pass NativeBridgePolicy.TryMessage with false as its flag.
      Assert(DirectService.Messages(snapshotFixture, Nonce).All(message => NativeBridgePolicy.TryMessage(NativeBridgePolicy.Envelope(sessionId, message), false, out native)), "direct snapshot maps to existing bounded frontend protocol", results);
      bool wrongSelection = false; try { DirectService.ValidateSnapshot(snapshotFixture, "order-2"); } catch (DirectFailure) { wrongSelection = true; }
      Assert(wrongSelection, "wrong selected order is rejected", results);
      // A revoked order must produce exactly one message, the unavailable selection. Copying
      // selectedOrder back into the revoked snapshot must then fail validation.
      var revoked = Snapshot("order-1", false); DirectService.ValidateSnapshot(revoked, "order-1"); Assert(DirectService.Messages(revoked, Nonce).Count == 1, "revoked order sends unavailable selection without private package", results); revoked["selectedOrder"] = snapshotFixture["selectedOrder"]; bool leaked = false; try { DirectService.ValidateSnapshot(revoked, "order-1"); } catch (DirectFailure) { leaked = true; }
      Assert(leaked, "revoked selection cannot expose order contents", results);
      // The report joins the PASS lines with CRLF and ends with the count of passed checks.
      return new DirectTestResult { Passed = true, Report = string.Join("\r\n", results.ToArray()) + "\r\n" + results.Count + " direct connection tests passed; fake auth/HTTP, temporary DPAPI test data only.\r\n" };
    } catch (Exception outcome) { return new DirectTestResult { Passed = false, Report = string.Join("\r\n", results.ToArray()) + "\r\n" + outcome.ToString() }; }
    finally { if (File.Exists(fileName)) File.Delete(fileName); if (Directory.Exists(directory) && Directory.GetFileSystemEntries(directory).Length == 0) Directory.Delete(directory); }
  }
}
