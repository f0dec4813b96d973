/*
 * Runs the update self-test suite in process and returns a pass/fail report. An in-memory
 * HttpMessageHandler serves a manifest and installer bytes keyed by absolute URL, and
 * NativeUpdateClient is driven against it inside temporary folders. Run first lets
 * NativeUpdateScheduleSelfTests append its own checks through the same check delegate. It then
 * covers manifest parsing and refusals, download and verification, the install plan, skipping a
 * version that is not newer, refusal of tampered or wrong-size installers, and the idle and
 * install-gate predicates. Any exception stops the remaining checks and counts as one extra
 * failure, and the temp folder is deleted in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

internal static class NativeUpdatesSelfTests
{
    /// <summary>
    /// Only a request for exactly this URL is the manifest fetch; any other URL counts as a
    /// download in Server.
    /// </summary>
    const string Latest = "https://posodobitve.cyrenex.si/downloads/norralio/latest.json";

    /// <summary>
    /// Answers each request from Files by exact absolute URI, with 200 and the stored bytes or else
    /// 404. Downloads counts every request whose URI is not Latest, so a run that only reads the
    /// manifest leaves it at 0.
    /// </summary>
    sealed class Server : HttpMessageHandler
    {
        internal readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        internal int Downloads;
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation)
        {
            byte[] body;
            string url = request.RequestUri.AbsoluteUri;
            if (url != Latest) Downloads++;
            var response = Files.TryGetValue(url, out body) ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) } : new HttpResponseMessage(HttpStatusCode.NotFound);
            // Links the response back to its request, as responses from HttpClient normally carry
            // it.
            response.RequestMessage = request;
            return Task.FromResult(response);
        }
    }

    /// <summary>
    /// Builds the manifest JSON by plain concatenation, with no escaping of the inputs. The
    /// installer URL embeds the version, so version 1.6.4 gives a URL ending in
    /// NORRALIO-Namestitev-1.6.4.exe, and size is written as a bare JSON number.
    /// </summary>
    internal static string Manifest(string version, string sha, long size)
    {
        return "{\"schemaVersion\":1,\"product\":\"NORRALIO\",\"version\":\"" + version + "\",\"url\":\"https://posodobitve.cyrenex.si/downloads/norralio/NORRALIO-Namestitev-" + version + ".exe\",\"sha256\":\"" + sha + "\",\"sizeBytes\":" + size + "}";
    }

    /// <summary>
    /// Returns true only when Parse throws InvalidDataException. Any other exception type
    /// propagates to Run's catch and counts as an unexpected failure.
    /// </summary>
    static bool Refused(string manifest)
    {
        try { NativeUpdateManifest.Parse(Encoding.UTF8.GetBytes(manifest)); return false; }
        catch (InvalidDataException) { return true; }
    }

    /// <summary>
    /// Registers the manifest at Latest and the installer at the URL the parser itself reads from
    /// that manifest, so the installer is reachable only where Parse says it is. If Parse throws
    /// here, it ends Run.
    /// </summary>
    static Server Serve(string manifest, byte[] installer)
    {
        var server = new Server();
        server.Files.Add(Latest, Encoding.UTF8.GetBytes(manifest));
        server.Files.Add(NativeUpdateManifest.Parse(Encoding.UTF8.GetBytes(manifest)).Url, installer);
        return server;
    }

    internal static async Task<DirectTestResult> Run()
    {
        // The report opens with this header line, and the totals line is appended after finally.
        int count = 0, failures = 0; var report = new StringBuilder("Update tests; synthetic manifest and installer, temporary folders only, no network.\r\n");
        // check records one result: count rises on every call, failures only on false, and a PASS
        // or FAIL line is appended.
        Action<bool, string> check = (value, name) => { count++; if (!value) failures++; report.Append(value ? "PASS " : "FAIL ").Append(name).Append("\r\n"); };
        // A fresh GUID-named folder per run, so separate runs share no files; every client folder
        // below is placed under it.
        string temp = Path.Combine(Path.GetTempPath(), "norralio-update-tests-" + Guid.NewGuid().ToString("N"));
        try
        {
            NativeUpdateScheduleSelfTests.Run(check);

            // Starts with MZ but is plain ASCII text; only its hash and length matter to the
            // checks.
            byte[] installer = Encoding.ASCII.GetBytes("MZ synthetic NORRALIO installer - not a program");
            string sha = ProgramTransfer.Hash(installer), valid = Manifest("1.6.4", sha, installer.Length);
            NativeUpdateManifest manifest = NativeUpdateManifest.Parse(Encoding.UTF8.GetBytes(valid));
            // The parsed Sha256 must equal the ProgramTransfer.Hash output after ToUpperInvariant,
            // so Parse is expected to yield the hash in upper case.
            check(manifest.Version == new Version(1, 6, 4) && manifest.SizeBytes == installer.Length && manifest.Sha256 == sha.ToUpperInvariant(), "valid manifest is read");
            // Each Refused case changes one thing in an otherwise valid manifest: another product,
            // another host in the URL, a two-part version, a 63-character hash, size 0, an extra
            // property, an array where a string belongs, and trailing text after the object. All
            // eight must throw InvalidDataException.
            check(Refused(valid.Replace("\"NORRALIO\"", "\"Other\"")) && Refused(valid.Replace("posodobitve.cyrenex.si", "attacker.invalid")) &&
                Refused(valid.Replace("1.6.4", "1.6")) && Refused(valid.Replace(sha, sha.Substring(1))) && Refused(Manifest("1.6.4", sha, 0)) &&
                Refused(valid.Replace("}", ",\"x\":\"1\"}")) && Refused(valid.Replace("\"product\":\"NORRALIO\"", "\"product\":[\"NORRALIO\"]")) &&
                Refused(valid + "{}"), "foreign, redirected, malformed, nested and trailing manifests are refused");

            // With 1.6.3 installed and a 1.6.4 manifest, the download must be the only file in the
            // newer folder, at the path InstallerPath gives.
            using (var server = Serve(valid, installer))
            using (var client = new NativeUpdateClient(Path.Combine(temp, "newer"), server))
            {
                NativeUpdateReady ready = await client.CheckAndDownload(new Version(1, 6, 3), CancellationToken.None);
                check(ready.FilePath == client.InstallerPath(ready.Manifest) && NativeUpdateClient.VerifyInstaller(ready.FilePath, ready.Manifest) &&
                    Directory.GetFiles(Path.Combine(temp, "newer")).Length == 1, "newer version is downloaded and verified");
                // 4242 is passed as the process id, and the expected arguments show it repeated in
                // /WAITPID.
                System.Diagnostics.ProcessStartInfo plan = client.InstallPlan(ready, new Version(1, 6, 3), 4242);
                check(plan.FileName == ready.FilePath && plan.Arguments == "/S /WAITPID=4242 /AUTORESTART" && !plan.UseShellExecute, "installer starts silently, waits for this process and restarts NORRALIO");
                // Asking for a plan when 1.6.4 is already installed must throw
                // InvalidDataException instead of returning a plan.
                bool stale = false; try { client.InstallPlan(ready, new Version(1, 6, 4), 4242); } catch (InvalidDataException) { stale = true; }
                check(stale, "installed or older version cannot be installed again");
            }
            // The manifest version equals the installed version, so nothing may be fetched:
            // Downloads stays 0 and the client's folder is never created.
            using (var server = Serve(Manifest("1.6.3", sha, installer.Length), installer))
            using (var client = new NativeUpdateClient(Path.Combine(temp, "current"), server))
            {
                NativeUpdateReady ready = await client.CheckAndDownload(new Version(1, 6, 3), CancellationToken.None);
                check(ready.FilePath == null && server.Downloads == 0 && !Directory.Exists(Path.Combine(temp, "current")), "current version downloads nothing");
            }
            // Flipping one bit of byte 5 keeps the length but changes the hash. The second server
            // keeps the bytes but claims one byte more.
            byte[] tampered = (byte[])installer.Clone(); tampered[5] ^= 1;
            var wrong = new[] { Serve(valid, tampered), Serve(Manifest("1.6.4", sha, installer.Length + 1), installer) };
            for (int i = 0; i < wrong.Length; i++)
            {
                // The folder must exist afterwards yet hold no file, because Directory.GetFiles
                // throws on a missing folder and that would land in the catch as an unexpected
                // failure.
                string folder = Path.Combine(temp, "wrong-" + i);
                using (var client = new NativeUpdateClient(folder, wrong[i]))
                {
                    bool refused = false; try { await client.CheckAndDownload(new Version(1, 6, 3), CancellationToken.None); } catch (InvalidDataException) { refused = true; }
                    check(refused && Directory.GetFiles(folder).Length == 0, "installer with wrong SHA-256 or size is refused and leaves no file");
                }
            }

            // FrontendIdle reads the page's status JSON. It is expected true for schemaVersion 1
            // with busy false, and false for busy true, another schema, a JSON null, or an extra
            // property.
            check(NativeUpdateClient.FrontendIdle("{\"schemaVersion\":1,\"busy\":false}") && !NativeUpdateClient.FrontendIdle("{\"schemaVersion\":1,\"busy\":true}") &&
                !NativeUpdateClient.FrontendIdle("{\"schemaVersion\":2,\"busy\":false}") && !NativeUpdateClient.FrontendIdle("null") &&
                !NativeUpdateClient.FrontendIdle("{\"schemaVersion\":1,\"busy\":false,\"x\":1}"), "only an idle schema 1 page allows an install");
            // The checks expect true when all five flags are false, and false when any single flag
            // is set on its own.
            check(NativeUpdateClient.CanInstall(false, false, false, false, false) && !NativeUpdateClient.CanInstall(true, false, false, false, false) &&
                !NativeUpdateClient.CanInstall(false, true, false, false, false) && !NativeUpdateClient.CanInstall(false, false, true, false, false) &&
                !NativeUpdateClient.CanInstall(false, false, false, true, false) && !NativeUpdateClient.CanInstall(false, false, false, false, true), "Generation, report, account dialog or closing blocks an install");
        }
        catch (Exception ex) { failures++; report.Append("FAIL unexpected ").Append(ex.GetType().Name).Append(": ").Append(ex.Message).Append("\r\n"); }
        finally { if (Directory.Exists(temp)) Directory.Delete(temp, true); }
        // Appended after finally, so the totals appear even when an exception cut the run short.
        // Passed depends only on failures.
        report.Append(count).Append(" update tests; ").Append(failures).Append(" failures. No real update server or installation.\r\n");
        return new DirectTestResult { Passed = failures == 0, Report = report.ToString() };
    }
}
