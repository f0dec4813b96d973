/*
 * Checks DirectNetwork's policy without touching the network. Each call to the check lambda counts
 * one test, counts a failure when its value is false, and appends a PASS or FAIL line. An
 * unexpected exception skips the remaining checks and is counted as a failure but not as a test.
 * Passed and the summary line come from these two counters.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Authentication;
using System.Text;

internal static class DirectNetworkSelfTests
{
    internal static DirectTestResult Run()
    {
        int count = 0, failures = 0;
        var report = new StringBuilder("Direct network policy tests; no network access.\r\n");
        Action<bool, string> check = (value, name) => { count++; if (!value) failures++; report.Append(value ? "PASS " : "FAIL ").Append(name).Append("\r\n"); };
        try
        {
            DirectNetwork.Configure();
            // Passes whenever the Tls12 flag is set, even if other flags are present alongside it.
            check((ServicePointManager.SecurityProtocol & SecurityProtocolType.Tls12) != 0, "process HTTPS uses TLS 1.2");
            using (var handler = DirectNetwork.CreateHandler())
                check(!handler.AllowAutoRedirect && !handler.UseCookies && !handler.UseDefaultCredentials, "shared handler follows no redirect, keeps no cookies and sends no Windows credentials");
            check(new[] { 200, 204, 400, 401, 403, 409, 429, 500, 503 }.All(status => DirectNetwork.Response(status, DirectOperation.Read) == null), "final statuses are left to the caller's classification");
            // If any of these statuses returned null, reading .Reason would throw and land in the
            // catch as an unexpected failure.
            check(new[] { 201, 301, 302, 307, 308, 404 }.All(status => DirectNetwork.Response(status, DirectOperation.Read).Reason == "unavailable"), "redirects and unexpected statuses are never read as a reply");
            DirectFailure timeout = DirectNetwork.Timeout(DirectOperation.Read), reportTimeout = DirectNetwork.Timeout(DirectOperation.Report);
            // Read keeps its own timeout text, while Report must differ from it and contain the
            // phrase from Unconfirmed; both keep the reason "unavailable".
            check(timeout.Reason == "unavailable" && reportTimeout.Reason == "unavailable" && reportTimeout.Message != timeout.Message && reportTimeout.Message.Contains("ni samodejno ponovljeno"), "timeout is unavailable and an unconfirmed report is not repeated");
            // The SecureChannelFailure status is nested one level inside the HttpRequestException,
            // which exercises Transport's walk down the inner-exception chain.
            DirectFailure tls = DirectNetwork.Transport(new HttpRequestException("tls", new WebException("tls", null, WebExceptionStatus.SecureChannelFailure, null)), DirectOperation.Read);
            DirectFailure trust = DirectNetwork.Transport(new HttpRequestException("tls", new AuthenticationException("certificate")), DirectOperation.Read);
            // ConnectionClosed is not one of the TLS statuses, so it must fall through to code
            // "unavailable".
            DirectFailure lost = DirectNetwork.Transport(new HttpRequestException("reset", new WebException("reset", WebExceptionStatus.ConnectionClosed)), DirectOperation.Read);
            check(tls.Reason == "unavailable" && tls.Code == "tls" && trust.Code == "tls" && lost.Reason == "unavailable" && lost.Code == "unavailable", "TLS failure carries its own code, other transport failures are unavailable");
        }
        catch (Exception ex) { failures++; report.Append("FAIL unexpected ").Append(ex.GetType().Name).Append(": ").Append(ex.Message).Append("\r\n"); }
        // A clean run records six checks, so it reports "6 network policy tests; 0 failures."
        report.Append(count).Append(" network policy tests; ").Append(failures).Append(" failures.\r\n");
        return new DirectTestResult { Passed = failures == 0, Report = report.ToString() };
    }
}
