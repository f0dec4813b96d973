/*
 * Hosts the app's local web page in one WebView2 inside a WinForms window and handles everything
 * the page asks of the native side. Page messages pass origin and shape checks, then drive order
 * reads, report submission, the account dialog and Generation folder and save requests. Each async
 * path captures the page epoch, auth epoch and nonce before awaiting and replies only if they
 * still match afterwards. A one-second timer notices auth changes, polls orders every fifteen
 * seconds and drives update checks. When a report path is given, the same code runs as a hidden
 * smoke test that writes a PASS/FAIL file and sets SmokeExitCode.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

/// <summary>
/// All state lives in plain fields with no locking; the network callback is marshalled with
/// BeginInvoke, and the bool flags below act as reentrancy guards across awaits.
/// </summary>
internal sealed class DesktopWindow : Form {
 /// <summary>
 /// Origin of the embedded UI; navigation, message, download and trust checks all compare against
 /// it.
 /// </summary>
 private const string LocalOrigin = LocalLauncher.AppOrigin;
 /// <summary>
 /// Navigations or new windows aimed at this origin are cancelled and open the native account
 /// dialog instead.
 /// </summary>
 private const string AccountOrigin = "https://account-portal.example";

 private readonly WebView2 local;
 private readonly Button accountButton;
 private readonly Button refreshButton;
 private readonly Button updateButton;
 private readonly ToolTip updateTip;
 /// <summary>
 /// Cancelled in Dispose so an update check still in flight stops.
 /// </summary>
 private readonly CancellationTokenSource updateCancellation;
 private readonly NativeUpdateClient updates;
 /// <summary>
 /// Non-null once a downloaded update is ready; it switches the update button from "check" to
 /// "install".
 /// </summary>
 private NativeUpdateReady availableUpdate;
 private bool updateChecking;
 private bool updateInstalling;
 /// <summary>
 /// Decides whether a check may start now, fed with updateClock's elapsed time.
 /// </summary>
 private readonly NativeUpdateSchedule updateSchedule;
 private readonly Stopwatch updateClock;
 private readonly Label status;
 private readonly NativeBridgeState state;
 private readonly System.Windows.Forms.Timer retry;
 private readonly DirectHttp http;
 private readonly DirectService service;
 private readonly NativeGeneration generation;
 /// <summary>
 /// Non-null selects smoke-test mode: hidden window, throwaway profile, no reports, updates or
 /// account dialog.
 /// </summary>
 private readonly string smokeReport;
 private readonly string profile;
 /// <summary>
 /// Non-null selects UI-test mode: storage goes under this root and Generation may write only to
 /// its output folder.
 /// </summary>
 private readonly string uiTestRoot;
 /// <summary>
 /// Smoke log lines, capped at 100 by SmokeEvent.
 /// </summary>
 private readonly List<string> smokeEvents;
 /// <summary>
 /// Report ids already submitted under the current auth epoch; cleared by AuthorityChanged, and
 /// once it holds 1000 ids every further report is refused.
 /// </summary>
 private readonly HashSet<string> sentReports;
 /// <summary>
 /// Set first in Dispose; every handler checks it again after each await.
 /// </summary>
 private bool disposing;
 private bool busy;
 /// <summary>
 /// Set when a refresh is requested while another read or report runs; the finally in RefreshOrders
 /// turns it into an immediate poll on the next tick.
 /// </summary>
 private bool refreshQueued;
 private bool reportBusy;
 private bool accountOpen;
 private bool smokeFinished;
 private bool anonymousReceived;
 private bool endpointChecked;
 private bool generationBusy;
 private bool stateReplyScheduled;
 /// <summary>
 /// Smoke phase 0 runs before the page reload, phase 1 after it.
 /// </summary>
 private int smokePhase;
 /// <summary>
 /// Id of the latest allowed local navigation, so completion events from superseded navigations are
 /// ignored.
 /// </summary>
 private ulong localNavigation;
 private long seenAuthEpoch;
 /// <summary>
 /// Bumped on selection change, report start and auth change; an order read that started under an
 /// older value discards its result.
 /// </summary>
 private long selectionEpoch;
 private string selectedOrder;
 private string smokeLocalSession;
 /// <summary>
 /// Key of the last order pushed to the page, used by EmitSnapshot to skip unchanged orders;
 /// clearing it forces the next order to be sent.
 /// </summary>
 private string lastOrderSignature;
 /// <summary>
 /// Time of the last native-state reply, used to throttle native-ready bursts.
 /// </summary>
 private DateTime nativeReadyReply = DateTime.MinValue;
 /// <summary>
 /// Setting this to MinValue makes the next timer tick refresh at once, since 15 seconds have
 /// surely elapsed.
 /// </summary>
 private DateTime lastPoll = DateTime.MinValue;
 private DateTime lastHelper = DateTime.MinValue;
 private readonly DateTime started = DateTime.UtcNow;
 /// <summary>
 /// Stays 1 unless FinishSmoke reports success.
 /// </summary>
 internal int SmokeExitCode = 1;

 internal DesktopWindow(string report, string testRoot = null) {
  local = new WebView2();
  accountButton = new Button();
  refreshButton = new Button();
  updateButton = new Button();
  updateTip = new ToolTip();
  updateCancellation = new CancellationTokenSource();
  updates = new NativeUpdateClient(LocalLauncher.UpdateDirectory, null);
  updateSchedule = new NativeUpdateSchedule();
  updateClock = Stopwatch.StartNew();
  status = new Label();
  state = new NativeBridgeState();
  retry = new System.Windows.Forms.Timer();
  http = new DirectHttp();
  smokeEvents = new List<string>();
  sentReports = new HashSet<string>(StringComparer.Ordinal);
  smokeReport = report;
  uiTestRoot = testRoot;
  // The test root wins over the report path; a smoke run gets a fresh GUID-named temp profile so
  // no existing browser data is reused.
  if (testRoot != null) profile = Path.Combine(testRoot, "browser");
  else if (report != null) profile = Path.Combine(Path.GetTempPath(), "norralio-direct-smoke-" + Guid.NewGuid().ToString("N"));
  else profile = LocalLauncher.ProfileDirectory;
  // The refresh-token store follows the same three cases, so smoke and UI tests never touch the
  // real stored credentials.
  string refreshStore = testRoot != null ? Path.Combine(testRoot, "auth", "refresh.dpapi") : report == null ? LocalLauncher.RefreshStorePath : Path.Combine(profile, "test-auth", "refresh.dpapi");
  service = new DirectService(http, new DpapiRefreshStore(refreshStore));
  generation = new NativeGeneration(testRoot != null ? Path.Combine(testRoot, "generation") : report == null ? LocalLauncher.GenerationDirectory : Path.Combine(profile, "test-generation"));
  state.RemoteReady = true;
  // Seeded now so the first timer tick does not treat the initial auth state as a change.
  seenAuthEpoch = service.Auth.Epoch;
  Text = testRoot == null ? "NORRALIO" : "NORRALIO · preizkus";
  MinimumSize = new Size(900, 620);
  Size = new Size(1400, 920);
  StartPosition = FormStartPosition.CenterScreen;
  Font = new Font("Segoe UI", 9f);
  BackColor = Color.White;
  // ExtractAssociatedIcon throws ArgumentException on a bad path; the form then keeps its default
  // icon.
  try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch (ArgumentException) { }
  FlowLayoutPanel bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 48, Padding = new Padding(8), BackColor = Color.FromArgb(18, 47, 63), WrapContents = false };
  accountButton.Text = "Račun za naročila";
  refreshButton.Text = "Osveži naročila";
  updateButton.Text = "Posodobitve";
  updateTip.SetToolTip(updateButton, "NORRALIO 1.6.3 · posodobitve se preverijo samodejno. Delo se ne prekine.");
  foreach (Button button in new[] { accountButton, refreshButton, updateButton }) {
   button.AutoSize = true;
   button.Height = 31;
   button.FlatStyle = FlatStyle.Flat;
   button.BackColor = Color.White;
   button.ForeColor = Color.FromArgb(18, 47, 63);
   bar.Controls.Add(button);
  }
  status.AutoSize = true;
  status.ForeColor = Color.White;
  status.Padding = new Padding(12, 8, 0, 0);
  status.Text = "Pripravljam NORRALIO …";
  bar.Controls.Add(status);
  accountButton.Click += (sender, e) => ShowAccount();
  if (testRoot != null) accountButton.Enabled = false;
  refreshButton.Click += async (sender, e) => await RefreshOrders();
  // A single button both checks and installs, depending on whether an update is already
  // downloaded.
  updateButton.Click += async (sender, e) => {
   if (availableUpdate != null) await InstallUpdate();
   else await CheckUpdates(true);
  };
  if (testRoot != null || report != null) updateButton.Enabled = false;
  local.Dock = DockStyle.Fill;
  Controls.Add(local);
  Controls.Add(bar);
  // The smoke window is still shown, just transparent and out of the taskbar, because StartView
  // only runs from the Shown event.
  if (smokeReport != null) {
   ShowInTaskbar = false;
   Opacity = 0d;
  }
  Shown += async (sender, e) => await StartView();
  Activated += (sender, e) => RequestUpdateCheck();
  // This is a static event, so it is detached in Dispose; otherwise it would keep a reference to
  // the closed form.
  NetworkChange.NetworkAvailabilityChanged += NetworkAvailabilityChanged;
  // Closing is refused while Generation is writing, so a save or PM check is not cut off midway.
  FormClosing += (sender, e) => {
   if (generationBusy || generation.Saving) {
    e.Cancel = true;
    status.Text = "Počakaj, da Generation dokonča zapis in preverjanje PM.";
   }
  };
  retry.Interval = 1000;
  retry.Tick += async (sender, e) => await RetryTick();
  retry.Start();
 }

 /// <summary>
 /// Runs every second. In smoke mode it waits for page readiness, the delivered auth-required
 /// notice and the anonymous 401; it then reloads the page once and passes only if the reload
 /// produced a new local session. Either wait fails after 45 seconds from construction.
 /// </summary>
 private async Task RetryTick() {
  if (disposing) return;
  // Catches auth changes made outside ShowAccount, for example by the service itself.
  if (seenAuthEpoch != service.Auth.Epoch) AuthorityChanged();
  if (smokeReport != null) {
   if (state.LocalReady && anonymousReceived && endpointChecked && !smokeFinished) {
    if (!await FrontendIdleForUpdate()) {
     if ((DateTime.UtcNow - started).TotalSeconds > 45d) await FinishSmoke(false, "Frontend update readiness did not report idle.");
     return;
    }
    SmokeEvent("frontend update readiness schema1 idle verified");
    if (smokePhase == 0) {
     smokePhase = 1;
     smokeLocalSession = state.LocalSession;
     // Cleared so the auth-required notice has to be delivered again after the reload.
     anonymousReceived = false;
     SmokeEvent("testing local reload");
     local.CoreWebView2.Reload();
     return;
    }
    await FinishSmoke(state.LocalSession != smokeLocalSession, "Direct API returned anonymous 401; local native auth-required delivered before and after reload. No remote WebView exists.");
   } else if ((DateTime.UtcNow - started).TotalSeconds > 45d) {
    await FinishSmoke(false, "Timed out waiting for local UI and direct API readiness.");
   }
   return;
  }
  // Normal mode polls only once the page has handed over a nonce; the update schedule decides
  // whether the following check actually runs.
  if (state.LocalReady && state.Nonce != null && (DateTime.UtcNow - lastPoll).TotalSeconds >= 15d) await RefreshOrders();
  await CheckUpdates(false);
 }

 /// <summary>
 /// async void because it is used as an event handler; test modes never check for updates.
 /// </summary>
 private async void RequestUpdateCheck() {
  if (disposing || smokeReport != null || uiTestRoot != null) return;
  updateSchedule.RequestSoon();
  await CheckUpdates(false);
 }

 /// <summary>
 /// NetworkChange may raise this off the UI thread, so the check is marshalled with BeginInvoke;
 /// exceptions from a form being torn down meanwhile are swallowed.
 /// </summary>
 private void NetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e) {
  if (!e.IsAvailable || disposing || IsDisposed || !IsHandleCreated) return;
  try { BeginInvoke(new Action(RequestUpdateCheck)); } catch (ObjectDisposedException) { } catch (InvalidOperationException) { }
 }

 private async Task CheckUpdates(bool manual) {
  // TryStart receives the elapsed time, whether a check is allowed (manual, or the page is ready),
  // whether one is already running, and the manual flag.
  if (disposing || updateInstalling || smokeReport != null || uiTestRoot != null || !updateSchedule.TryStart(updateClock.Elapsed, manual || state.LocalReady, updateChecking, manual)) return;
  updateChecking = true;
  updateButton.Enabled = false;
  updateButton.Text = "Preverjam posodobitve …";
  try {
   NativeUpdateReady ready = await updates.CheckAndDownload(LocalLauncher.CurrentVersion, updateCancellation.Token);
   if (disposing) return;
   // A result without FilePath means there is nothing to install, and any older ready update is
   // dropped.
   availableUpdate = ready.FilePath == null ? null : ready;
   updateButton.Text = availableUpdate == null ? "Posodobitve" : "Posodobi na " + ready.Manifest.VersionText;
   updateTip.SetToolTip(updateButton, availableUpdate == null ? "NORRALIO 1.6.3 je aktualen. Naslednje preverjanje je samodejno." : "Posodobitev je prenesena in preverjena. Namestitev sprožiš, ko končaš in shraniš delo.");
   if (manual && availableUpdate == null) MessageBox.Show(this, "NORRALIO 1.6.3 je aktualen.", "Posodobitve NORRALIO", MessageBoxButtons.OK, MessageBoxIcon.Information);
  } catch (OperationCanceledException) {
   if (!disposing) {
    updateButton.Text = "Posodobitve";
    updateTip.SetToolTip(updateButton, "Preverjanje je poteklo. Obstoječa aplikacija deluje naprej; poskusi pozneje.");
   }
  } catch (Exception) {
   if (!disposing) {
    // On other failures a previously downloaded update stays offered.
    updateButton.Text = availableUpdate == null ? "Posodobitve" : "Posodobi na " + availableUpdate.Manifest.VersionText;
    updateTip.SetToolTip(updateButton, "Strežnik posodobitev trenutno ni dosegljiv ali prenos ni prestal preverjanja. NORRALIO deluje z obstoječo različico.");
    if (manual) MessageBox.Show(this, "Posodobitve trenutno ni mogoče preveriti. NORRALIO lahko še naprej uporabljaš. Poskusi znova pozneje.", "Posodobitve NORRALIO", MessageBoxButtons.OK, MessageBoxIcon.Information);
   }
  } finally {
   updateChecking = false;
   if (!disposing) updateButton.Enabled = true;
  }
 }

 /// <summary>
 /// Idle means no Generation work, save, report or account dialog, no shutdown, and no Generation
 /// helper process running.
 /// </summary>
 private bool NativeIdleForUpdate() {
  return NativeUpdateClient.CanInstall(generationBusy, generation.Saving, reportBusy, accountOpen, disposing) && !HelperOpen();
 }

 /// <summary>
 /// Asks the page for its update state, waiting at most three seconds. The epoch captured first
 /// rejects an answer from a page that reloaded meanwhile, and any script error counts as busy.
 /// </summary>
 private async Task<bool> FrontendIdleForUpdate() {
  if (disposing || !state.LocalReady || !Trusted()) return false;
  long epoch = state.LocalEpoch;
  try {
   Task<string> script = local.CoreWebView2.ExecuteScriptAsync("typeof window.__norralioUpdateState === 'function' ? window.__norralioUpdateState() : null");
   // On timeout the script task is left running and its result is ignored.
   if (await Task.WhenAny(script, Task.Delay(3000)) != script) return false;
   if (disposing || !state.LocalReady || !Trusted() || epoch != state.LocalEpoch) return false;
   return NativeUpdateClient.FrontendIdle(await script);
  } catch (Exception) {
   return false;
  }
 }

 /// <summary>
 /// Idleness is checked once before the confirmation dialog and again after it, with the UI
 /// disabled, because work could have started while the dialog was open. The installer gets this
 /// process id and the window then closes.
 /// </summary>
 private async Task InstallUpdate() {
  if (availableUpdate == null || updateInstalling || disposing) return;
  updateInstalling = true;
  updateButton.Enabled = false;
  try {
   if (!NativeIdleForUpdate() || !await FrontendIdleForUpdate()) {
    status.Text = "Najprej shrani spremembe, dokončaj razporejanje in Generation ter zapri odprta pogovorna okna.";
    return;
   }
   if (MessageBox.Show(this, "Posodobitev " + availableUpdate.Manifest.VersionText + " je pripravljena.\n\nNajprej shrani naročilo in razporeditev. NORRALIO se bo zaprl, posodobil in ponovno odprl.\n\nNamestim posodobitev zdaj?", "Posodobitve NORRALIO", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
   local.Enabled = false;
   accountButton.Enabled = false;
   refreshButton.Enabled = false;
   if (!await FrontendIdleForUpdate() || !NativeIdleForUpdate()) {
    status.Text = "Počakaj, da se trenutno opravilo zaključi, nato ponovno izberi Posodobitve.";
    return;
   }
   ProcessStartInfo plan = updates.InstallPlan(availableUpdate, LocalLauncher.CurrentVersion, Process.GetCurrentProcess().Id);
   Process.Start(plan);
   Close();
  } catch (Exception) {
   availableUpdate = null;
   updateButton.Text = "Posodobitve";
   MessageBox.Show(this, "Namestitve ni bilo mogoče začeti. Obstoječi NORRALIO ostaja odprt. Ponovno preveri posodobitev.", "Posodobitve NORRALIO", MessageBoxButtons.OK, MessageBoxIcon.Warning);
  } finally {
   updateInstalling = false;
   if (!disposing) {
    local.Enabled = true;
    accountButton.Enabled = true;
    refreshButton.Enabled = true;
    updateButton.Enabled = true;
   }
  }
 }

 /// <summary>
 /// Matches helper processes by name, then by full executable path.
 /// </summary>
 private bool HelperOpen() {
  foreach (Process process in Process.GetProcessesByName("NORRALIO-Generation")) {
   using (process) {
    try {
     if (string.Equals(Path.GetFullPath(process.MainModule.FileName), Path.GetFullPath(LocalLauncher.HelperPath), StringComparison.OrdinalIgnoreCase)) return true;
    } catch (InvalidOperationException) {
    } catch (Win32Exception) {
     // If the module path cannot be read, the process is counted as open, which blocks
     // installation rather than risking it.
     return true;
    }
   }
  }
  return false;
 }

 /// <summary>
 /// Builds the WebView2 environment on the chosen profile and navigates to the local app. In smoke
 /// mode it also sends an unauthenticated Read and expects HTTP 401.
 /// </summary>
 private async Task StartView() {
  try {
   LocalLauncher.ConfigureLoader();
   CoreWebView2EnvironmentOptions options = new CoreWebView2EnvironmentOptions();
   options.ReleaseChannels = CoreWebView2ReleaseChannels.Stable;
   CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, profile, options);
   if (disposing) return;
   await local.EnsureCoreWebView2Async(environment);
   if (disposing) return;
   ConfigureView();
   local.CoreWebView2.Navigate(LocalLauncher.AppUrl);
   if (smokeReport == null) return;
   DirectRequest request = new DirectRequest();
   request.Operation = DirectOperation.Read;
   DirectReply reply = await http.Send(request, CancellationToken.None);
   endpointChecked = reply.Status == 401;
   SmokeEvent("anonymous API HTTP " + reply.Status);
   if (!endpointChecked) await FinishSmoke(false, "The direct API did not return the expected anonymous 401.");
  } catch (Exception ex) {
   if (disposing) return;
   status.Text = "Prikaza ni mogoče odpreti.";
   // In smoke mode the failure is still written to the report, queued on the message loop, instead
   // of showing a dialog.
   if (smokeReport != null) BeginInvoke(new Action(async () => await FinishSmoke(false, "Native startup: " + ex.GetType().Name)));
   else MessageBox.Show(this, "NORRALIO ni mogel odpreti prikaza.\n\n" + ex.Message, LocalLauncher.AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
  }
 }

 /// <summary>
 /// True only while the current document belongs to LocalOrigin; after any navigation away, nothing
 /// is posted to the page.
 /// </summary>
 private bool Trusted() {
  return local.CoreWebView2 != null && NativeBridgePolicy.SameOrigin(local.CoreWebView2.Source, LocalOrigin);
 }

 private void ConfigureView() {
  CoreWebView2 core = local.CoreWebView2;
  // Host objects and DevTools are off, so the page can reach the native side only through web
  // messages.
  core.Settings.AreHostObjectsAllowed = false;
  core.Settings.AreDevToolsEnabled = false;
  core.Settings.IsWebMessageEnabled = true;
  core.Settings.IsStatusBarEnabled = false;
  // Every cross-origin navigation is cancelled. A user-initiated one from the trusted page is
  // rerouted to the Generation helper, the account dialog or the external browser for
  // documentation.
  core.NavigationStarting += (sender, e) => {
   if (!NativeBridgePolicy.SameOrigin(e.Uri, LocalOrigin)) {
    e.Cancel = true;
    if (Trusted() && e.IsUserInitiated) {
     if (NativeBridgePolicy.ExactGenerationUri(e.Uri)) { SafeHelper(); return; }
     if (NativeBridgePolicy.SameOrigin(e.Uri, AccountOrigin)) { ShowAccount(); return; }
     if (NativeBridgePolicy.DocumentationUrl(e.Uri)) OpenDocumentation(e.Uri);
    }
    return;
   }
   // A local navigation records its id and resets the bridge state, and clears the order signature
   // so the new page receives the current order again.
   localNavigation = e.NavigationId;
   state.BeginLocalNavigation();
   lastOrderSignature = null;
  };
  core.NavigationCompleted += (sender, e) => {
   // Completions of superseded navigations are ignored via the stored id.
   if (disposing || e.NavigationId != localNavigation) return;
   state.LocalReady = e.IsSuccess && Trusted();
   if (state.LocalReady) { PublishState(); return; }
   status.Text = "NORRALIO se ni naložil. Zapri in ponovno odpri aplikacijo.";
  };
  core.WebMessageReceived += async (sender, e) => {
   // Messages must come from the current local document and carry no extra objects.
   if (disposing || !NativeBridgePolicy.SameDocumentSource(e.Source, core.Source, LocalOrigin)) return;
   if (e.AdditionalObjects != null && e.AdditionalObjects.Count != 0) return;
   GenerationMessage generationRequest;
   // Generation requests are recognised first and must carry the current local session.
   if (GenerationMessage.TryParse(e.WebMessageAsJson, out generationRequest)) {
    if (state.LocalReady && generationRequest.Session == state.LocalSession) await HandleGeneration(generationRequest);
    return;
   }
   NativeMessage message;
   if (!NativeBridgePolicy.TryMessage(e.WebMessageAsJson, true, out message)) return;
   SmokeEvent("local " + message.Type);
   if (message.Type == "native-ready") {
    // Replies to native-ready at most once per 100 ms; a burst gets one deferred reply. Example:
    // ready at 0 ms is answered, ready at 50 ms schedules a reply near 170 ms, and ready at 80 ms
    // is dropped because a reply is already pending.
    if ((DateTime.UtcNow - nativeReadyReply).TotalMilliseconds >= 100d) {
     nativeReadyReply = DateTime.UtcNow;
     PublishState();
    } else if (!stateReplyScheduled) {
     stateReplyScheduled = true;
     await Task.Delay(120);
     stateReplyScheduled = false;
     if (!disposing) {
      nativeReadyReply = DateTime.UtcNow;
      PublishState();
     }
    }
    return;
   }
   // Captured before AcceptLocal, which may install a new nonce; a ready message with a new nonce
   // forces the order to be re-sent.
   string previousNonce = state.Nonce;
   if (!state.AcceptLocal(message)) return;
   if (message.Type == "norralio-ready" && previousNonce != message.Nonce) lastOrderSignature = null;
   if (message.Type == "open-auth") { ShowAccount(); return; }
   if (message.Type == "norralio-received") return;
   if (message.Type == "norralio-open-order") {
    selectedOrder = DirectJson.Text(message.Payload, "orderId");
    // Bumping the epoch discards any read still running for the previously selected order.
    selectionEpoch++;
    lastOrderSignature = null;
   }
   // Any other accepted message triggers an order refresh.
   if (message.Type == "norralio-report") await Report(message);
   else await RefreshOrders();
  };
  core.NewWindowRequested += (sender, e) => {
   // Always handled, so no popup window is ever created; only user-initiated requests from the
   // trusted page are rerouted.
   e.Handled = true;
   if (!Trusted() || !e.IsUserInitiated) return;
   if (NativeBridgePolicy.SameOrigin(e.Uri, AccountOrigin)) { ShowAccount(); return; }
   if (NativeBridgePolicy.ExactGenerationUri(e.Uri)) { SafeHelper(); return; }
   if (NativeBridgePolicy.DocumentationUrl(e.Uri)) OpenDocumentation(e.Uri);
  };
  core.LaunchingExternalUriScheme += (sender, e) => {
   e.Cancel = true;
   // External protocols are launched only for the exact Generation URI, and only when it comes
   // from the local page.
   if (Trusted() && e.IsUserInitiated && NativeBridgePolicy.SameOrigin(e.InitiatingOrigin, LocalOrigin) && NativeBridgePolicy.ExactGenerationUri(e.Uri)) SafeHelper();
  };
  core.DownloadStarting += (sender, e) => {
   string uri = e.DownloadOperation.Uri;
   // A download must come from the trusted page and either be a blob whose URL begins with "blob:"
   // + LocalOrigin + "/" or have the local origin itself.
   bool localBlob = uri != null && uri.StartsWith("blob:" + LocalOrigin + "/", StringComparison.Ordinal);
   if (!Trusted() || !localBlob && !NativeBridgePolicy.SameOrigin(uri, LocalOrigin)) e.Cancel = true;
  };
  core.ProcessFailed += (sender, e) => {
   // After a renderer crash the bridge state is reset, so nothing is emitted until the page loads
   // again.
   state.BeginLocalNavigation();
   status.Text = "Prikaz NORRALIO se je zaprl. Ponovno odpri aplikacijo.";
  };
 }

 /// <summary>
 /// Safe to call repeatedly. On a real change it forgets sent reports, invalidates reads in flight,
 /// forces a poll and tells the page why it is disconnected.
 /// </summary>
 private void AuthorityChanged() {
  if (seenAuthEpoch == service.Auth.Epoch) return;
  seenAuthEpoch = service.Auth.Epoch;
  sentReports.Clear();
  selectionEpoch++;
  lastOrderSignature = null;
  lastPoll = DateTime.MinValue;
  Disconnected(service.Auth.HasSession ? "unavailable" : "auth-required");
 }

 /// <summary>
 /// True only if the page, auth epoch and nonce are unchanged since the caller captured them and
 /// the window is still alive.
 /// </summary>
 private bool Current(long localEpoch, long authEpoch, string nonce) {
  return !disposing && state.LocalReady && Trusted() && state.LocalEpoch == localEpoch && service.Auth.Epoch == authEpoch && state.Nonce == nonce;
 }

 /// <summary>
 /// Only one read runs at a time; requests made during a read or report are coalesced into a single
 /// follow-up poll. The result is applied only if nothing changed meanwhile, including the
 /// selection.
 /// </summary>
 private async Task RefreshOrders() {
  if (disposing || !state.LocalReady || state.Nonce == null) return;
  if (busy || reportBusy) { refreshQueued = true; return; }
  busy = true;
  lastPoll = DateTime.UtcNow;
  long localEpoch = state.LocalEpoch;
  long authEpoch = service.Auth.Epoch;
  long selection = selectionEpoch;
  string nonce = state.Nonce;
  string order = selectedOrder;
  try {
   Dictionary<string, object> snapshot = await service.Read(order);
   if (Current(localEpoch, authEpoch, nonce) && selection == selectionEpoch) {
    EmitSnapshot(snapshot, nonce);
    status.Text = "Naročila so povezana neposredno s Pretokom.";
   }
  } catch (DirectFailure failure) {
   if (Current(localEpoch, authEpoch, nonce) && selection == selectionEpoch) {
    // A conflict is shown to the page as plain unavailability.
    Disconnected(failure.Reason == "conflict" ? "unavailable" : failure.Reason);
    status.Text = failure.Message;
   }
  } catch (OperationCanceledException) {
  } catch (Exception) {
   if (Current(localEpoch, authEpoch, nonce) && selection == selectionEpoch) {
    Disconnected("unavailable");
    status.Text = "Povezava ni na voljo. Poskusil bom ponovno.";
   }
  } finally {
   busy = false;
   if (refreshQueued && !disposing) {
    refreshQueued = false;
    lastPoll = DateTime.MinValue;
   }
  }
 }

 /// <summary>
 /// Each report id is sent at most once per auth epoch. The id is recorded before sending, so a
 /// failed send is never retried automatically, and the selection epoch is bumped so a concurrent
 /// read does not overwrite the newer snapshot.
 /// </summary>
 private async Task Report(NativeMessage message) {
  Dictionary<string, object> report = DirectJson.Value(message.Payload, "report") as Dictionary<string, object>;
  string reportId = DirectJson.Text(report, "id");
  string nonce = state.Nonce;
  string orderId = DirectJson.Text(message.Payload, "orderId");
  long localEpoch = state.LocalEpoch;
  long authEpoch = service.Auth.Epoch;
  if (reportBusy || sentReports.Contains(reportId) || sentReports.Count >= 1000) {
   ReportResult(nonce, reportId, false, "Poročilo je že poslano ali se pošilja. Osveži naročilo in preveri stanje.");
   return;
  }
  if (smokeReport != null) {
   ReportResult(nonce, reportId, false, "Diagnostika ne pošilja poročil.");
   return;
  }
  reportBusy = true;
  selectionEpoch++;
  sentReports.Add(reportId);
  try {
   Dictionary<string, object> snapshot = await service.Report(orderId, report);
   if (Current(localEpoch, authEpoch, nonce)) {
    ReportResult(nonce, reportId, true, null);
    // The returned snapshot is pushed only if the user still has the same order open.
    if (selectedOrder == orderId) EmitSnapshot(snapshot, nonce);
    lastPoll = DateTime.MinValue;
   }
  } catch (DirectFailure failure) {
   if (Current(localEpoch, authEpoch, nonce)) {
    ReportResult(nonce, reportId, false, failure.Message);
    // Only auth and approval failures disconnect the page; other failures just report back.
    if (failure.Reason == "auth-required" || failure.Reason == "approval-required") Disconnected(failure.Reason);
    lastPoll = DateTime.MinValue;
   }
  } catch (OperationCanceledException) {
  } catch (Exception) {
   if (Current(localEpoch, authEpoch, nonce)) {
    ReportResult(nonce, reportId, false, "Potrditve strežnika ni bilo mogoče prejeti. Osveži naročilo in preveri stanje; poročilo ni samodejno ponovljeno.");
    lastPoll = DateTime.MinValue;
   }
  } finally {
   reportBusy = false;
   // Always forces a poll so the page picks up the server state after the attempt.
   lastPoll = DateTime.MinValue;
  }
 }

 /// <summary>
 /// Forwards the service's messages for this nonce. An order message is sent only when its
 /// signature changes; for example "3:a1:o7:12" after the same value is skipped, while version 13
 /// is sent.
 /// </summary>
 private void EmitSnapshot(Dictionary<string, object> snapshot, string nonce) {
  Dictionary<string, object> selection = DirectJson.Value(snapshot, "selection") as Dictionary<string, object>;
  // An explicitly unavailable selection clears the signature so the next available order is sent
  // again.
  if (selection != null && DirectJson.Value(selection, "available") is bool && !(bool)selection["available"]) lastOrderSignature = null;
  foreach (Dictionary<string, object> message in DirectService.Messages(snapshot, nonce)) {
   if (DirectJson.Text(message, "type") == "pretok-order") {
    Dictionary<string, object> payload = DirectJson.Value(message, "payload") as Dictionary<string, object>;
    Dictionary<string, object> order = DirectJson.Value(payload, "order") as Dictionary<string, object>;
    string signature = service.Auth.Epoch + ":" + DirectJson.Text(snapshot, "actorId") + ":" + DirectJson.Text(order, "id") + ":" + Convert.ToString(DirectJson.Value(order, "version"));
    if (signature != lastOrderSignature) {
     Emit(message);
     lastOrderSignature = signature;
    }
   } else {
    Emit(message);
   }
  }
 }

 private void Emit(Dictionary<string, object> payload) {
  // Messages are dropped if their nonce no longer matches the page.
  if (disposing || !state.LocalReady || !Trusted() || DirectJson.Text(payload, "nonce") != state.Nonce) return;
  string envelope = NativeBridgePolicy.Envelope(state.LocalSession, payload);
  NativeMessage check;
  // The envelope is re-parsed with the same validator used for inbound messages; a failure throws
  // DirectFailure, which RefreshOrders and Report handle like a service failure.
  if (!NativeBridgePolicy.TryMessage(envelope, false, out check)) throw new DirectFailure("unavailable", "Neveljaven odgovor povezave.");
  local.CoreWebView2.PostWebMessageAsJson(envelope);
 }

 private void ReportResult(string nonce, string requestId, bool ok, string error) {
  Emit(new Dictionary<string, object> { { "type", "pretok-report-result" }, { "nonce", nonce }, { "requestId", requestId }, { "ok", ok }, { "error", error } });
 }

 /// <summary>
 /// Sets the status text for the reason and tells the page, if it has a nonce; auth-required also
 /// satisfies the smoke test's wait.
 /// </summary>
 private void Disconnected(string reason) {
  lastOrderSignature = null;
  status.Text = reason == "auth-required" ? "Za naročila se prijavi v računu NORRALIO." : reason == "approval-required" ? "Čakam odobritev vodje v Pretoku." : "Povezujem naročila …";
  if (state.Nonce != null) Emit(new Dictionary<string, object> { { "type", "pretok-disconnected" }, { "nonce", state.Nonce }, { "reason", reason } });
  if (reason == "auth-required") {
   anonymousReceived = true;
   SmokeEvent("auth-required delivered");
  }
 }

 /// <summary>
 /// Posted directly rather than through Emit, since it needs no nonce; the page learns its session
 /// and that Generation saving is supported.
 /// </summary>
 private void PublishState() {
  if (disposing || !state.LocalReady || !Trusted()) return;
  local.CoreWebView2.PostWebMessageAsJson(NativeBridgePolicy.Json(new Dictionary<string, object> { { "channel", "norralio-pretok-v1" }, { "type", "native-state" }, { "session", state.LocalSession }, { "connected", true }, { "capabilities", new string[] { "generation-save-v1" } } }));
 }

 /// <summary>
 /// Status queries are answered at any time; select and save requests are serialised by
 /// generationBusy, and file work runs on the thread pool. The reply goes out only if the same page
 /// and session are still loaded.
 /// </summary>
 private async Task HandleGeneration(GenerationMessage request) {
  long localEpoch = state.LocalEpoch;
  GenerationResult result;
  if (request.Type == "generation-status") {
   result = generation.Status();
  } else if (generationBusy || generation.Saving) {
   result = new GenerationResult { Ok = false, Code = "busy", Message = "Generation že poteka. Počakaj na rezultat." };
  } else if (smokeReport != null) {
   result = new GenerationResult { Ok = false, Code = "failed", Message = "Diagnostika ne izbira mape in ne pošilja PM." };
  } else {
   generationBusy = true;
   try {
    if (request.Type == "generation-select-folder") {
     string selected = null;
     using (FolderBrowserDialog dialog = new FolderBrowserDialog { Description = "Izberi mapo, kamor bo Generation shranjeval datoteke PM. Izbira se zapomni.", ShowNewFolderButton = false }) {
      GenerationResult current = generation.Status();
      // The dialog starts in the saved folder, or in the test output folder during a UI test.
      if (current.Ok) dialog.SelectedPath = current.Folder;
      else if (uiTestRoot != null) dialog.SelectedPath = Path.Combine(uiTestRoot, "output");
      if (dialog.ShowDialog(this) == DialogResult.OK) selected = dialog.SelectedPath;
     }
     if (selected == null) {
      result = new GenerationResult { Ok = false, Code = "cancelled", Folder = generation.Status().Folder, Message = "Izbira mape je preklicana. Noben PM ni bil zapisan." };
     } else if (!TestDestinationAllowed(selected)) {
      result = new GenerationResult { Ok = false, Code = "failed", Message = "Preizkus dovoljuje samo mapo output v lastni preizkusni mapi." };
     } else {
      result = await Task.Run(() => generation.Select(selected));
     }
    } else {
     status.Text = "Generation: zapisujem in preverjam PM …";
     if (TestDestinationAllowed(generation.Status().Folder)) result = await Task.Run(() => generation.Save(request.JobJson));
     else result = new GenerationResult { Ok = false, Code = "failed", Message = "Preizkus dovoljuje samo lastno mapo output." };
     // already-saved is still a success, but it is shown as previously exported.
     status.Text = result.Ok ? "Generation: " + result.FileName + " · " + (result.Code == "already-saved" ? "že izvoženo" : "shranjeno") : "Generation: " + result.Message;
    }
   } catch (Exception) {
    result = new GenerationResult { Ok = false, Code = "failed", Message = "Generation ni mogel dokončati zahteve. Preveri nastavitve in ciljno mapo." };
   } finally {
    generationBusy = false;
   }
  }
  if (!disposing && state.LocalReady && Trusted() && state.LocalEpoch == localEpoch && state.LocalSession == request.Session) {
   local.CoreWebView2.PostWebMessageAsJson(NativeBridgePolicy.Json(result.Envelope(request)));
  }
 }

 /// <summary>
 /// Outside UI tests every folder passes; in a test the normalised path must equal the test root's
 /// output folder, and a null folder also passes.
 /// </summary>
 private bool TestDestinationAllowed(string folder) {
  return uiTestRoot == null || folder == null || string.Equals(GenerationFiles.Normalize(folder), Path.Combine(uiTestRoot, "output"), StringComparison.OrdinalIgnoreCase);
 }

 /// <summary>
 /// The modal dialog is guarded by accountOpen against reopening from links and messages. After it
 /// closes, any auth change is applied and a poll is forced.
 /// </summary>
 private void ShowAccount() {
  if (smokeReport != null || uiTestRoot != null || accountOpen || disposing) return;
  accountOpen = true;
  try {
   using (NativeAccountDialog dialog = new NativeAccountDialog(service.Auth)) dialog.ShowDialog(this);
  } finally {
   accountOpen = false;
   if (!disposing) {
    AuthorityChanged();
    lastPoll = DateTime.MinValue;
   }
  }
 }

 private void SafeHelper() {
  // Ignores repeat requests within one second, so one click reaching several handlers opens the
  // helper once.
  if (smokeReport != null || uiTestRoot != null || (DateTime.UtcNow - lastHelper).TotalMilliseconds < 1000d) return;
  lastHelper = DateTime.UtcNow;
  try {
   LocalLauncher.OpenGeneration(null);
  } catch (Exception ex) {
   MessageBox.Show(this, ex.Message, LocalLauncher.AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
  }
 }

 private void OpenDocumentation(string uri) {
  // The URL is checked again here before it is handed to the shell.
  if (smokeReport == null && NativeBridgePolicy.DocumentationUrl(uri)) Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
 }

 private void SmokeEvent(string message) {
  if (smokeReport != null && smokeEvents.Count < 100) smokeEvents.Add(message);
 }

 /// <summary>
 /// Runs once. It saves a page screenshot next to the report when the page is ready, writes the
 /// report as UTF-8 without BOM, and closes the window.
 /// </summary>
 private async Task FinishSmoke(bool success, string explanation) {
  if (smokeFinished) return;
  smokeFinished = true;
  SmokeExitCode = success ? 0 : 1;
  string preview = "not captured";
  if (state.LocalReady) {
   try {
    preview = Path.ChangeExtension(smokeReport, ".png");
    using (FileStream image = new FileStream(preview, FileMode.Create, FileAccess.Write)) {
     await local.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, image);
    }
   } catch (Exception ex) {
    preview = "failed: " + ex.GetType().Name;
   }
  }
  File.WriteAllText(smokeReport, (success ? "PASS" : "FAIL") + " direct WebView2 smoke\r\n" + explanation + "\r\nlocal_ready=" + state.LocalReady + "\r\nremote_webviews=0\r\nanonymous_api_401=" + endpointChecked + "\r\nauth_required=" + anonymousReceived + "\r\nprofile=" + profile + "\r\npreview=" + preview + "\r\n" + string.Join("\r\n", smokeEvents.ToArray()) + "\r\nNo existing credentials, authentication, preparation report, helper, installation or CNC action used.\r\n", new UTF8Encoding(false));
  Close();
 }

 protected override void Dispose(bool disposeManaged) {
  // Set before anything is disposed, so handlers resuming after an await see it and stop.
  disposing = true;
  if (disposeManaged) {
   NetworkChange.NetworkAvailabilityChanged -= NetworkAvailabilityChanged;
   retry.Stop();
   retry.Dispose();
   updateCancellation.Cancel();
   updates.Dispose();
   updateTip.Dispose();
   service.Auth.Dispose();
   http.Dispose();
   local.Dispose();
  }
  base.Dispose(disposeManaged);
 }
}
