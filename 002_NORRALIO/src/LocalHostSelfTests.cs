/*
 * Runs a self-test of the local web host: it builds a throwaway web root under the temp folder,
 * starts a host, sends raw HTTP requests over TCP and checks status lines, headers and bodies.
 * Send writes one request and reads until ExpectedResponseLength says the headers and declared
 * body have all arrived, and Assert either records a PASS line or throws. The first failed check
 * ends the run. Run returns 0 with the list of passes, or 1 with the passes so far plus the
 * exception text, and afterwards tries to delete the temporary folder if its path passes the
 * checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;

internal static class LocalHostSelfTests
{
    /// <summary>
    /// Sends one raw request and returns the whole response as text. It stops on the declared
    /// length rather than waiting for the connection to close. Each request may use the {HOST}
    /// token, which is replaced by the loopback address and the host's port.
    /// </summary>
    private static string Send(LoopbackHost host, string request)
    {
        using (var client = new TcpClient())
        {
            // The 6000 ms timeouts make a stalled host throw from Read or Write instead of hanging
            // the test run.
            client.ReceiveTimeout = 6000;
            client.SendTimeout = 6000;
            client.Connect("127.0.0.1", host.Port);
            using (var stream = client.GetStream())
            {
                byte[] bytes = Encoding.ASCII.GetBytes(request.Replace("{HOST}", "127.0.0.1:" + host.Port));
                stream.Write(bytes, 0, bytes.Length);
                using (var answer = new MemoryStream())
                {
                    byte[] buffer = new byte[4096];
                    // A HEAD response declares Content-Length but sends no body, so the expected
                    // total must leave the body out.
                    bool head = request.StartsWith("HEAD ", StringComparison.Ordinal);
                    do
                    {
                        // The length is checked before each Read, so a response that is already
                        // complete returns at once instead of blocking until the read timeout.
                        int expected = ExpectedResponseLength(answer, head);
                        if (expected >= 0 && answer.Length == expected)
                        {
                            return Encoding.UTF8.GetString(answer.ToArray());
                        }
                        if (expected >= 0 && answer.Length > expected)
                        {
                            throw new InvalidOperationException("Response exceeded Content-Length.");
                        }
                        int n = stream.Read(buffer, 0, buffer.Length);
                        // Zero bytes means the host closed the connection before the declared
                        // length arrived.
                        if (n == 0)
                        {
                            throw new EndOfStreamException("Response ended before its complete headers and declared body were received.");
                        }
                        answer.Write(buffer, 0, n);
                    } while (answer.Length <= 1048576L);
                    throw new InvalidOperationException("Unexpectedly large test response.");
                }
            }
        }
    }

    /// <summary>
    /// Returns -1 until the blank line ending the headers has arrived. After that it returns the
    /// header byte count plus Content-Length, or the header count alone for HEAD. For example, 60
    /// header bytes with Content-Length: 26 give 86 for GET and 60 for HEAD. A missing, repeated,
    /// non-numeric, negative or over-1 MiB Content-Length throws.
    /// </summary>
    private static int ExpectedResponseLength(MemoryStream answer, bool head)
    {
        byte[] bytes = answer.ToArray();
        int end = -1;
        // The bound keeps all four bytes of a possible CR LF CR LF inside the buffer.
        for (int index = 0; index + 3 < bytes.Length; index++)
        {
            if (bytes[index] == 13 && bytes[index + 1] == 10
                && bytes[index + 2] == 13 && bytes[index + 3] == 10)
            {
                // end counts the bytes up to and including the blank line.
                end = index + 4;
                break;
            }
        }
        if (end < 0)
        {
            return -1;
        }
        string headers = Encoding.ASCII.GetString(bytes, 0, end);
        int bodyLength = -1;
        string[] lines = headers.Split(new string[] { "\r\n" }, StringSplitOptions.None);
        foreach (string line in lines)
        {
            if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
            {
                int value;
                // Skipping the 15 characters of "Content-Length:" leaves the value. A second such
                // header is rejected because bodyLength is already set.
                if (bodyLength >= 0 || !int.TryParse(line.Substring(15).Trim(), out value)
                    || value < 0 || value > 1048576)
                {
                    throw new InvalidOperationException("Invalid response Content-Length.");
                }
                bodyLength = value;
            }
        }
        if (bodyLength < 0)
        {
            throw new InvalidOperationException("Response omitted Content-Length.");
        }
        return end + (head ? 0 : bodyLength);
    }

    /// <summary>
    /// Throws on the first failed check, and the check's name goes into the message that ends up in
    /// the report.
    /// </summary>
    private static void Assert(bool condition, string name, List<string> results)
    {
        if (!condition)
        {
            throw new InvalidOperationException("FAIL " + name);
        }
        results.Add("PASS " + name);
    }

    internal static int Run(out string report)
    {
        var results = new List<string>();
        // A random GUID keeps runs apart, and the fixed prefix is what the cleanup step checks
        // before deleting.
        string temporary = Path.Combine(Path.GetTempPath(),
            "norralio-local-host-test-" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(temporary);
            string webRoot = Path.Combine(temporary, "web");
            Directory.CreateDirectory(webRoot);
            Directory.CreateDirectory(Path.Combine(webRoot, "assets"));
            File.WriteAllText(Path.Combine(webRoot, "index.html"),
                "<!doctype html><title>NORRALIO fixture</title>", new UTF8Encoding(false));
            File.WriteAllText(Path.Combine(webRoot, "assets", "app.js"),
                "export const ready = true;", new UTF8Encoding(false));
            // private.txt sits one level above the web root, so its text shows up in a response
            // only if a path escapes the root.
            File.WriteAllText(Path.Combine(temporary, "private.txt"),
                "outside-web-root", new UTF8Encoding(false));

            // Every later request reads the port from host.Port rather than from this argument.
            LoopbackHost host = new LoopbackHost(webRoot, 0);
            try
            {
                host.Start();
                string response;

                // An extensionless route with a query string is expected to serve index.html.
                response = Send(host, "GET /narocila?test=1 HTTP/1.1\r\nHost: {HOST}\r\n\r\n");
                Assert(response.StartsWith("HTTP/1.1 200 ") && response.Contains("NORRALIO fixture"),
                    "known SPA route", results);
                response = Send(host, "GET /assets/app.js HTTP/1.1\r\nHost: {HOST}\r\n\r\n");
                Assert(response.Contains("Content-Type: text/javascript; charset=utf-8")
                    && response.EndsWith("export const ready = true;"),
                    "ES module MIME and bytes", results);
                // 26 is the byte length of "export const ready = true;", so the HEAD reply must
                // give the file's length with nothing after the headers.
                response = Send(host, "HEAD /assets/app.js HTTP/1.1\r\nHost: {HOST}\r\n\r\n");
                Assert(response.StartsWith("HTTP/1.1 200 ") && response.EndsWith("\r\n\r\n")
                    && response.Contains("Content-Length: 26"),
                    "HEAD has length without body", results);
                response = Send(host, "GET /missing.js HTTP/1.1\r\nHost: {HOST}\r\n\r\n");
                Assert(response.StartsWith("HTTP/1.1 404 ")
                    && !response.Contains("NORRALIO fixture"),
                    "missing asset never becomes HTML", results);
                response = Send(host, "GET /unknown HTTP/1.1\r\nHost: {HOST}\r\n\r\n");
                Assert(response.StartsWith("HTTP/1.1 404 "), "unknown route rejected", results);

                // Each path must get 400 and must not reveal private.txt. The list covers dot
                // segments, encoded and double-encoded dots and separators, backslashes, doubled
                // slashes, stream suffixes, trailing dots, bad or NUL escapes, an absolute URL and
                // a fragment.
                string[] unsafePaths = new string[] {
                    "/../private.txt", "/%2e%2e/private.txt", "/assets%2fapp.js",
                    "/assets%5capp.js", "/%252e%252e/private.txt", "/assets\\app.js",
                    "/assets//app.js", "/assets/app.js::$DATA", "/assets/app.js.",
                    "//assets/app.js", "/assets/%ZZ", "/assets/%00",
                    "http://remote.invalid/", "/assets/app.js#x"
                };
                foreach (string unsafePath in unsafePaths)
                {
                    response = Send(host, "GET " + unsafePath + " HTTP/1.1\r\nHost: {HOST}\r\n\r\n");
                    Assert(response.StartsWith("HTTP/1.1 400 ") && !response.Contains("outside-web-root"),
                        "unsafe path " + unsafePath, results);
                }

                response = Send(host, "GET / HTTP/1.1\r\nHost: attacker.invalid\r\n\r\n");
                Assert(response.StartsWith("HTTP/1.1 403 "), "foreign Host denied", results);
                // The name localhost is refused even with the right port, so only the numeric
                // loopback Host passes.
                response = Send(host, "GET / HTTP/1.1\r\nHost: localhost:" + host.Port + "\r\n\r\n");
                Assert(response.StartsWith("HTTP/1.1 403 "), "only explicit loopback Host accepted", results);
                response = Send(host, "GET / HTTP/1.1\r\nHost: {HOST}\r\nOrigin: https://attacker.invalid\r\n\r\n");
                Assert(response.StartsWith("HTTP/1.1 403 "), "foreign Origin denied", results);
                response = Send(host, "GET / HTTP/1.1\r\nHost: {HOST}\r\nSec-Fetch-Site: cross-site\r\n\r\n");
                Assert(response.StartsWith("HTTP/1.1 403 "), "cross-site requests denied", results);
                response = Send(host, "GET / HTTP/1.1\r\nHost: {HOST}\r\nOrigin: http://{HOST}\r\n\r\n");
                Assert(response.StartsWith("HTTP/1.1 200 "), "same-origin accepted", results);
                response = Send(host, "GET / HTTP/1.1\r\nHost: {HOST}\r\nHost: attacker.invalid\r\n\r\n");
                Assert(response.StartsWith("HTTP/1.1 400 "), "duplicate Host denied", results);
                response = Send(host, "POST / HTTP/1.1\r\nHost: {HOST}\r\nContent-Length: 0\r\n\r\n");
                Assert(response.StartsWith("HTTP/1.1 405 "), "mutation method denied", results);
                response = Send(host, "GET / HTTP/1.1\r\nHost: {HOST}\r\nTransfer-Encoding: chunked\r\n\r\n");
                Assert(response.StartsWith("HTTP/1.1 400 "), "request transfer encoding denied", results);
                response = Send(host, "GET / HTTP/1.1\r\nHost: {HOST}\r\nContent-Length: 10\r\n\r\n");
                Assert(response.StartsWith("HTTP/1.1 400 "), "request bodies denied", results);
                // The tail plus the padding fills exactly MaximumHeaderBytes ASCII bytes with no
                // blank line at the end. The host must answer 431 with a Content-Length, or
                // ExpectedResponseLength throws.
                string tail = "GET / HTTP/1.1\r\nHost: 127.0.0.1:" + host.Port
                    + "\r\nX-Large: ";
                response = Send(host, tail + new string('a', LoopbackHost.MaximumHeaderBytes - tail.Length));
                Assert(response.StartsWith("HTTP/1.1 431 ")
                    && response.EndsWith("Request Header Fields Too Large\n"),
                    "bounded request headers", results);

                // A second host on the port already in use must fail with
                // InvalidOperationException. Any other exception type reaches the outer catch and
                // fails the run.
                bool occupiedPortFailed = false;
                try
                {
                    LoopbackHost occupied = new LoopbackHost(webRoot, host.Port);
                    try
                    {
                        occupied.Start();
                    }
                    finally
                    {
                        if (occupied != null)
                        {
                            occupied.Dispose();
                        }
                    }
                }
                catch (InvalidOperationException)
                {
                    occupiedPortFailed = true;
                }
                Assert(occupiedPortFailed, "occupied port fails closed", results);
            }
            finally
            {
                // The host is disposed before the remaining checks so that its port is freed even
                // when an earlier check threw.
                if (host != null)
                {
                    host.Dispose();
                }
            }

            // Only the profile path string is checked, so no browser is started.
            Assert(LocalLauncher.ProfileDirectory.EndsWith("NORRALIOWebView2Browser",
                StringComparison.Ordinal), "dedicated persistent WebView2 profile", results);

            // On success the report lists every PASS line, then the count.
            report = string.Join("\r\n", results.ToArray()) + "\r\n" + results.Count
                + " tests passed. No browser, installation or CNC action performed.\r\n";
            return 0;
        }
        catch (Exception exception)
        {
            // The report keeps the passes recorded before the failure, followed by the full
            // exception with its stack trace.
            report = string.Join("\r\n", results.ToArray()) + "\r\n" + exception.ToString();
            return 1;
        }
        finally
        {
            // The recursive delete runs only if the resolved path is under the temp directory and
            // the folder name carries this run's prefix. The separator appended to parent stops a
            // sibling folder whose name merely starts with the same text from matching.
            string parent = Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar)
                + Path.DirectorySeparatorChar;
            string safeTemp = Path.GetFullPath(temporary);
            if (safeTemp.StartsWith(parent, StringComparison.OrdinalIgnoreCase)
                && Path.GetFileName(safeTemp).StartsWith("norralio-local-host-test-",
                StringComparison.Ordinal))
            {
                // I/O and access errors during cleanup are swallowed, so a locked file doesn't
                // replace the result already set.
                try
                {
                    Directory.Delete(safeTemp, true);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }
    }
}
