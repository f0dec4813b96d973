/*
 * Turns HTTPS outcomes into DirectFailure values under one policy. Configure pins the process to
 * TLS 1.2, and CreateHandler builds a handler that follows no redirects. Response, Timeout and
 * Transport map statuses and exceptions to failures through Unavailable, which swaps in the fixed
 * Unconfirmed text whenever the operation is a report. DirectConnectionCheck sends two anonymous
 * requests through DirectHttp and compares each outcome's text with an expected status.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

// One network policy for both HTTPS clients: the sign-in and Pretok API (DirectHttp) and updates (NativeUpdateClient).
internal static class DirectNetwork
{
    /// <summary>
    /// Replaces every specific message for a report operation, so the user gets no retry hint; the
    /// self-tests look for part of this text.
    /// </summary>
    private const string Unconfirmed = "Potrditve strežnika ni bilo mogoče prejeti. Osveži naročilo in preveri stanje; poročilo ni samodejno ponovljeno.";

    internal static void Configure()
    {
        // Overwrites the process-wide protocol set with TLS 1.2 alone rather than adding it to the
        // existing flags.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
    }

    internal static HttpClientHandler CreateHandler()
    {
        // With redirects off, a 3xx reaches Response as its own status and becomes a failure
        // instead of being followed.
        return new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, UseDefaultCredentials = false };
    }

    private static DirectFailure Unavailable(DirectOperation operation, string message, string code)
    {
        // The reason is always "unavailable"; only the message and code vary, and for a report the
        // code is kept while the message is replaced.
        return new DirectFailure("unavailable", operation == DirectOperation.Report ? Unconfirmed : message, code);
    }

    internal static DirectFailure Response(int status, DirectOperation operation)
    {
        // Null means the status is final and the caller classifies it: 429 and 503 return null,
        // while 201, 302 and 404 fall through to a failure.
        if (status == 200 || status == 204 || status == 400 || status == 401 || status == 403 ||
            status == 409 || status == 429 || status >= 500 && status <= 599) return null;
        return Unavailable(operation, "Strežnik je vrnil nepričakovan odgovor. Poskusi znova pozneje.", "unavailable");
    }

    internal static DirectFailure Timeout(DirectOperation operation)
    {
        return Unavailable(operation, "Strežnik se ni pravočasno odzval. Preveri povezavo in poskusi znova.", "timeout");
    }

    internal static DirectFailure Transport(Exception error, DirectOperation operation)
    {
        // Walks the whole InnerException chain, so a TLS cause wrapped in an HttpRequestException
        // is still found; the first match returns.
        for (Exception inner = error; inner != null; inner = inner.InnerException)
        {
            var web = inner as WebException;
            if (inner is AuthenticationException || web != null &&
                (web.Status == WebExceptionStatus.SecureChannelFailure || web.Status == WebExceptionStatus.TrustFailure))
                return Unavailable(operation, "Varne povezave s strežnikom ni mogoče vzpostaviti. Preveri datum in uro računalnika ter omrežje.", "tls");
        }
        // Any other exception, including one with no inner exception, gets code "unavailable".
        return Unavailable(operation, "Povezava s strežnikom trenutno ni na voljo. Preveri internetno povezavo in poskusi znova.", "unavailable");
    }
}

// Anonymous diagnostics of both services; no account, token or order is used.
internal static class DirectConnectionCheck
{
    internal static async Task<DirectTestResult> Run()
    {
        var report = new StringBuilder();
        using (var http = new DirectHttp())
        {
            // Both checks always run, so the report lists both lines even when the first one
            // fails.
            bool health = await Check(http, DirectOperation.AuthHealth, 200, "sign-in service health", report).ConfigureAwait(false);
            bool orders = await Check(http, DirectOperation.Read, 401, "orders API refuses anonymous read", report).ConfigureAwait(false);
            report.Append("No authentication used.\r\n");
            return new DirectTestResult { Passed = health && orders, Report = report.ToString() };
        }
    }

    private static async Task<bool> Check(IDirectHttp http, DirectOperation operation, int expected, string name, StringBuilder report)
    {
        string outcome;
        // A DirectFailure becomes its code, such as "timeout" or "tls", which never matches "HTTP
        // " plus a number, so the check fails and shows that code.
        try { outcome = "HTTP " + (await http.Send(new DirectRequest { Operation = operation }, CancellationToken.None).ConfigureAwait(false)).Status; }
        catch (DirectFailure failure) { outcome = failure.Code; }
        // For example, an expected 401 against a returned 401 compares "HTTP 401" with "HTTP 401"
        // and passes.
        bool passed = outcome == "HTTP " + expected;
        report.Append(passed ? "PASS " : "FAIL ").Append(name).Append(": ").Append(outcome).Append("\r\n");
        return passed;
    }
}
