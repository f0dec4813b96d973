/*
 * Checks and builds the JSON frames passed between the local page, the remote page and the native
 * host, and tracks which frames belong to the current document loads. NativeBridgePolicy is
 * stateless: TryMessage turns a raw string into a NativeMessage only when its channel, session,
 * nonce, key set and per-type fields all pass, and Envelope writes outgoing frames of the same
 * shape. NativeBridgeState then accepts a parsed message only if its session matches the one
 * issued at the last navigation and its nonce matches the one captured from the latest local ready
 * frame. NativeBridgeSelfTests exercises both layers and lists each passing check.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

/// <summary>One typed IPC command. There are no arbitrary commands, URLs or file paths.</summary>
internal sealed class NativeMessage
{
    /// <summary>Typed command name.</summary>
    internal string Type;
    /// <summary>Opaque per-document-load session identifier.</summary>
    internal string Session;
    /// <summary>Exact per-NORRALIO-load nonce for privileged renderer commands.</summary>
    internal string Nonce;
    /// <summary>Strictly bounded typed payload.</summary>
    internal Dictionary<string, object> Payload;
}

/// <summary>Pure native message security policy.</summary>
internal static class NativeBridgePolicy
{
    /// <summary>
    /// Every inbound frame must carry exactly this channel string, and Envelope writes it into
    /// every outbound frame.
    /// </summary>
    internal const string Channel = "norralio-pretok-v1";
    /// <summary>
    /// TryMessage applies this to both the string length and its UTF-8 byte count, and it also
    /// serves as the serializer's MaxJsonLength.
    /// </summary>
    internal const int MaxMessageBytes = 2000000;

    /// <summary>
    /// Produces 64 lowercase hex characters from 32 cryptographically random bytes; BitConverter
    /// yields dash-separated uppercase pairs, so the dashes are stripped and the text lowered to
    /// match the ValidSession pattern.
    /// </summary>
    internal static string NewSession()
    {
        var bytes = new byte[32];
        using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
        return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Accepts exactly 64 lowercase hex characters, the form NewSession produces; the \A and \z
    /// anchors also reject a trailing newline, which $ would let through.
    /// </summary>
    internal static bool ValidSession(string value)
    {
        return value != null && Regex.IsMatch(value, @"\A[a-f0-9]{64}\z");
    }

    /// <summary>
    /// Compares only scheme, host and port, so any path or query is ignored: a page at /narocila or
    /// with ?x=1 matches its bare origin. Both strings must be absolute URIs, and any user-info
    /// part fails the check outright. Hosts are compared through their IDN form, ignoring case, and
    /// Uri.Port supplies the scheme default when none is written. A different port, a different
    /// scheme, or a different host name fails, even when it names the same machine, as localhost
    /// does for 127.0.0.1.
    /// </summary>
    internal static bool SameOrigin(string value, string expected)
    {
        Uri actual;
        Uri expectedUri;
        if (!Uri.TryCreate(value, UriKind.Absolute, out actual) ||
            !Uri.TryCreate(expected, UriKind.Absolute, out expectedUri) ||
            !string.IsNullOrEmpty(actual.UserInfo)) return false;
        return actual.Scheme == expectedUri.Scheme &&
            string.Equals(actual.IdnHost, expectedUri.IdnHost, StringComparison.OrdinalIgnoreCase) &&
            actual.Port == expectedUri.Port;
    }

    /// <summary>
    /// Plain string equality, so only these two literal forms pass; any query, fragment, other
    /// scheme or other host is rejected.
    /// </summary>
    internal static bool ExactGenerationUri(string value)
    {
        return value == "norralio-cnc://generation" || value == "norralio-cnc://generation/";
    }

    /// <summary>
    /// Exact string match against two fixed documentation addresses, so a host with extra labels
    /// appended or any other variation fails.
    /// </summary>
    internal static bool DocumentationUrl(string value)
    {
        return value == "https://www.eurosoft.it/us/cutexpert-v6.php" ||
            value == "https://www.hpmitaly.it/en/machine/plasma-cutting-machine-trend-air/";
    }

    internal static bool SameDocumentSource(string eventSource, string currentSource, string origin)
    {
        // Both the routed event sender and the live WebView source are normalized: no WebView2
        // event freshness assumption survives a Pretok APP-host navigation.
        return SameOrigin(eventSource, origin) && SameOrigin(currentSource, origin);
    }

    /// <summary>
    /// A new serializer is built on each call; the recursion limit of 32 caps how deeply decoded
    /// objects and arrays may nest.
    /// </summary>
    static JavaScriptSerializer Serializer()
    {
        // The byte limit also bounds decoded scalar strings and rejects oversized reports.
        return new JavaScriptSerializer { MaxJsonLength = MaxMessageBytes, RecursionLimit = 32 };
    }

    /// <summary>
    /// Uses the same limits, so a value whose JSON exceeds MaxMessageBytes characters makes
    /// Serialize throw instead of producing an oversized frame.
    /// </summary>
    internal static string Json(object value)
    {
        return Serializer().Serialize(value);
    }

    /// <summary>
    /// Gives null for anything that is not a decoded JSON object, including arrays, strings and
    /// null, and Keys treats null as failure.
    /// </summary>
    internal static Dictionary<string, object> Object(object value)
    {
        return value as Dictionary<string, object>;
    }

    /// <summary>
    /// Returns null when the dictionary is null, the key is absent or the member is not a string,
    /// so numbers and booleans never read as text.
    /// </summary>
    internal static string Text(Dictionary<string, object> value, string key)
    {
        object member;
        if (value == null || !value.TryGetValue(key, out member)) return null;
        return member as string;
    }

    /// <summary>
    /// Only forbids extra keys: every present key must appear in the allowed list, compared
    /// ordinally, so a variant such as "Type" fails. Missing keys are not detected here; callers
    /// rely on the field checks that follow. A null dictionary fails and an empty one passes.
    /// </summary>
    static bool Keys(Dictionary<string, object> value, params string[] allowed)
    {
        if (value == null) return false;
        var expected = new HashSet<string>(allowed, StringComparer.Ordinal);
        foreach (var key in value.Keys) if (!expected.Contains(key)) return false;
        return true;
    }

    /// <summary>
    /// Requires the lowercase, hyphenated 8-4-4-4-12 GUID form, so uppercase or braced forms fail
    /// the pattern before Guid.TryParse runs.
    /// </summary>
    internal static bool ValidNonce(string nonce)
    {
        Guid id;
        return nonce != null &&
            Regex.IsMatch(nonce, @"\A[a-f0-9]{8}-[a-f0-9]{4}-[a-f0-9]{4}-[a-f0-9]{4}-[a-f0-9]{12}\z") &&
            Guid.TryParse(nonce, out id);
    }

    /// <summary>
    /// Shared rule for order IDs, prepared items and revision IDs: 1 to 100 letters, digits,
    /// underscores or hyphens. A value like "../private" fails on its dots and slash, and
    /// non-strings fail.
    /// </summary>
    static bool Id(object value)
    {
        return value is string && Regex.IsMatch((string)value, @"\A[a-zA-Z0-9_-]{1,100}\z");
    }

    /// <summary>
    /// Like Text, but returns the raw member whatever its type, or null when it is absent.
    /// </summary>
    static object Value(Dictionary<string, object> value, string key)
    {
        object member;
        return value != null && value.TryGetValue(key, out member) ? member : null;
    }

    /// <summary>
    /// Only boxed int, long or decimal values pass, so booleans, strings and other numeric types
    /// fail. Bounds are inclusive and the value must be whole: with range 1..1000000, a revision of
    /// 2.0 passes because truncation leaves it unchanged, while 2.5 and 0 fail.
    /// </summary>
    static bool Integer(object value, int minimum, int maximum)
    {
        if (!(value is int) && !(value is long) && !(value is decimal)) return false;
        var number = Convert.ToDecimal(value);
        return number >= minimum && number <= maximum && decimal.Truncate(number) == number;
    }

    /// <summary>
    /// Allows only the five named keys, an id in nonce form, parts and sheets as whole numbers from
    /// 0 to 1000000, and two arrays of at most 300 entries each. preparedItems holds identifier
    /// strings, and each revisions entry must be an object with only id and revision, with the
    /// revision at least 1. The self-test report, with parts 4, sheets 1, one item and revision 2,
    /// passes; changing the revision to 0 fails.
    /// </summary>
    static bool Report(Dictionary<string, object> report)
    {
        if (!Keys(report, "id", "parts", "sheets", "preparedItems", "revisions") ||
            !ValidNonce(Text(report, "id")) || !Integer(Value(report, "parts"), 0, 1000000) ||
            !Integer(Value(report, "sheets"), 0, 1000000)) return false;
        var prepared = Value(report, "preparedItems") as object[];
        var revisions = Value(report, "revisions") as object[];
        // A missing or non-array member makes the cast yield null, which fails the report.
        if (prepared == null || prepared.Length > 300 || revisions == null || revisions.Length > 300) return false;
        foreach (var item in prepared) if (!Id(item)) return false;
        foreach (var value in revisions)
        {
            var revision = Object(value);
            if (!Keys(revision, "id", "revision") || !Id(Value(revision, "id")) ||
                !Integer(Value(revision, "revision"), 1, 1000000)) return false;
        }
        return true;
    }

    /// <summary>
    /// Returns true with a populated message only when every check passes; otherwise message stays
    /// null. fromLocal selects which command set is allowed: the local norralio commands or the
    /// remote pretok commands, never both.
    /// </summary>
    internal static bool TryMessage(string json, bool fromLocal, out NativeMessage message)
    {
        message = null;
        // The character count is checked first and then the UTF-8 byte count, because non-ASCII
        // characters take several bytes and could pass the first test while exceeding the byte
        // limit.
        if (string.IsNullOrEmpty(json) || json.Length > MaxMessageBytes ||
            System.Text.Encoding.UTF8.GetByteCount(json) > MaxMessageBytes) return false;
        // ArgumentException, InvalidOperationException or OverflowException raised while parsing
        // or checking all become a false result; any other exception type propagates to the
        // caller.
        try
        {
            var envelope = Object(Serializer().DeserializeObject(json));
            if (Text(envelope, "channel") != Channel) return false;
            var type = Text(envelope, "type");
            var session = Text(envelope, "session");
            // Two unprivileged local frames have no payload or nonce: native-ready, with only
            // channel and type, and open-auth, which adds a well-formed session. An extra key such
            // as script makes them skip these branches and then fail the envelope key check.
            if (fromLocal && type == "native-ready" && Keys(envelope, "channel", "type"))
                { message = new NativeMessage { Type = type }; return true; }
            if (fromLocal && type == "open-auth" && Keys(envelope, "channel", "type", "session") &&
                ValidSession(session)) { message = new NativeMessage { Type = type, Session = session }; return true; }
            // Every other frame may have only channel, session and payload at the top level, so a
            // top-level type key fails it; the command type is read from the payload instead.
            if (!Keys(envelope, "channel", "session", "payload") || !ValidSession(session)) return false;
            var value = Object(Value(envelope, "payload"));
            type = Text(value, "type");
            var nonce = Text(value, "nonce");
            // Every payload command needs a nonce in GUID form; NativeBridgeState decides later
            // whether it matches the current one.
            if (!ValidNonce(nonce)) return false;
            var valid = false;
            // An unknown type leaves valid false. For remote frames, inbox orders must be an array
            // of at most 300 entries whose contents are not inspected, a disconnect reason must be
            // one of three fixed strings, and a report result needs a requestId in nonce form, a
            // boolean ok, and an error that is null or a string of at most 2000 characters.
            if (fromLocal)
            {
                // Ready, refresh and received carry nothing beyond type and nonce; open-order adds
                // an identifier-shaped orderId, and report adds both orderId and a structured
                // report checked by Report.
                if (type == "norralio-ready" || type == "norralio-refresh" || type == "norralio-received")
                    valid = Keys(value, "type", "nonce");
                else if (type == "norralio-open-order")
                    valid = Keys(value, "type", "nonce", "orderId") && Id(Value(value, "orderId"));
                else if (type == "norralio-report")
                    valid = Keys(value, "type", "nonce", "orderId", "report") &&
                        Id(Value(value, "orderId")) && Report(Object(Value(value, "report")));
            }
            else if (type == "pretok-bridge-ready") valid = Keys(value, "type", "nonce");
            else if (type == "pretok-inbox")
                valid = Keys(value, "type", "nonce", "orders", "canReport", "actorId", "selection", "at") &&
                    Value(value, "orders") is object[] && ((object[])Value(value, "orders")).Length <= 300;
            else if (type == "pretok-order") valid = Keys(value, "type", "nonce", "payload") && Object(Value(value, "payload")) != null;
            else if (type == "pretok-disconnected")
                valid = Keys(value, "type", "nonce", "reason") &&
                    (Text(value, "reason") == "auth-required" ||
                     Text(value, "reason") == "approval-required" ||
                     Text(value, "reason") == "unavailable");
            else if (type == "pretok-report-result")
                valid = Keys(value, "type", "nonce", "requestId", "ok", "error") &&
                    ValidNonce(Text(value, "requestId")) && Value(value, "ok") is bool &&
                    (Value(value, "error") == null ||
                     (Value(value, "error") is string && ((string)Value(value, "error")).Length <= 2000));
            if (!valid) return false;
            // Payload keeps the decoded dictionary, so consumers read fields that have already
            // been validated.
            message = new NativeMessage { Type = type, Session = session, Nonce = nonce, Payload = value };
            return true;
        }
        catch (ArgumentException) { return false; }
        catch (InvalidOperationException) { return false; }
        catch (OverflowException) { return false; }
    }

    /// <summary>
    /// Wraps a payload in the channel and session fields that TryMessage expects of payload frames;
    /// the session is written as given, without validation.
    /// </summary>
    internal static string Envelope(string session, Dictionary<string, object> payload)
    {
        return Json(new Dictionary<string, object>
        {
            { "channel", Channel }, { "session", session }, { "payload", payload }
        });
    }
}

/// <summary>Mutable native state. Every document load has an independent opaque session.</summary>
internal sealed class NativeBridgeState
{
    /// <summary>
    /// Captured from the latest accepted local ready frame; it is null until then and after every
    /// local navigation, so no nonce-bearing command can match.
    /// </summary>
    internal string Nonce;
    /// <summary>
    /// Payload of that same ready frame, cleared together with the nonce.
    /// </summary>
    internal Dictionary<string, object> LastReady;
    /// <summary>
    /// Navigation resets these flags to false; AcceptLocal needs LocalReady for every message, and
    /// AcceptRemote needs both flags.
    /// </summary>
    internal bool LocalReady;
    internal bool RemoteReady;
    /// <summary>
    /// Each state starts with fresh sessions, and each navigation on the matching side replaces its
    /// session, so a frame stamped for an earlier load fails even after a same-origin reload.
    /// </summary>
    internal string LocalSession = NativeBridgePolicy.NewSession();
    internal string RemoteSession = NativeBridgePolicy.NewSession();
    /// <summary>
    /// Incremented by one on each navigation of the matching side, so they count document loads.
    /// </summary>
    internal long LocalEpoch;
    internal long RemoteEpoch;

    /// <summary>
    /// Invalidates everything tied to the previous local page: readiness, session, nonce and last
    /// ready payload. Since AcceptRemote also compares against Nonce, remote replies prepared
    /// before this call are rejected too.
    /// </summary>
    internal void BeginLocalNavigation()
    {
        LocalReady = false;
        LocalSession = NativeBridgePolicy.NewSession();
        ++LocalEpoch;
        // A local ready frame always creates a new nonce; an old nonce can never be replayed.
        Nonce = null;
        LastReady = null;
    }

    /// <summary>
    /// Clears only remote readiness and session; the nonce is kept because it comes from the local
    /// page.
    /// </summary>
    internal void BeginRemoteNavigation()
    {
        RemoteReady = false;
        RemoteSession = NativeBridgePolicy.NewSession();
        ++RemoteEpoch;
    }

    /// <summary>
    /// open-auth passes once readiness and session match, since TryMessage gives it no nonce.
    /// norralio-ready records its nonce and payload, replacing any earlier ones. Every other local
    /// command needs the remote side ready and the exact recorded nonce.
    /// </summary>
    internal bool AcceptLocal(NativeMessage message)
    {
        if (!LocalReady || message.Session != LocalSession) return false;
        if (message.Type == "open-auth") return true;
        if (message.Type == "norralio-ready") { Nonce = message.Nonce; LastReady = message.Payload; return true; }
        return RemoteReady && message.Nonce != null && message.Nonce == Nonce;
    }

    /// <summary>
    /// Both sides must be ready, and the reply must carry the current remote session and echo the
    /// nonce from the local ready frame, so a navigation on either side rejects replies prepared
    /// before it.
    /// </summary>
    internal bool AcceptRemote(NativeMessage message)
    {
        return LocalReady && RemoteReady && message.Session == RemoteSession &&
            message.Nonce != null && message.Nonce == Nonce;
    }
}

/// <summary>Pure security self-tests; no DPAPI tokens and no network authentication.</summary>
internal static class NativeBridgeSelfTests
{
    /// <summary>
    /// A fixed nonce in valid GUID form, used in every built command so the state checks can
    /// compare it with the recorded Nonce.
    /// </summary>
    const string Nonce = "12345678-1234-1234-1234-123456789abc";

    /// <summary>
    /// Throws on the first failed check, which ends Run; passing checks are appended in order.
    /// </summary>
    static void Assert(bool condition, string name, List<string> results)
    {
        if (!condition) throw new InvalidOperationException("FAIL " + name);
        results.Add("PASS " + name);
    }

    /// <summary>
    /// Builds a payload frame by string concatenation; extra is spliced in after the nonce and must
    /// begin with a comma when it is not empty.
    /// </summary>
    static string Command(string session, string type, string extra)
    {
        return "{\"channel\":\"norralio-pretok-v1\",\"session\":\"" + session +
            "\",\"payload\":{\"type\":\"" + type + "\",\"nonce\":\"" + Nonce + "\"" + extra + "}}";
    }

    /// <summary>
    /// Returns 0 with every pass plus a total count, or 1 with the passes so far followed by the
    /// exception text.
    /// </summary>
    internal static int Run(out string report)
    {
        var results = new List<string>();
        try
        {
            var session = NativeBridgePolicy.NewSession();
            Assert(NativeBridgePolicy.ValidSession(session) && NativeBridgePolicy.NewSession() != session,
                "independent unpredictable document sessions", results);
            Assert(NativeBridgePolicy.SameOrigin("http://127.0.0.1:43127/narocila",
                    "http://127.0.0.1:43127"), "local explicit origin accepted", results);
            Assert(NativeBridgePolicy.SameOrigin(
                    "https://workshop-bridge.example/?x=1",
                    "https://workshop-bridge.example"),
                "real HTTPS Pretok origin accepted", results);
            foreach (var origin in new[] { "http://127.0.0.1:43128/", "http://localhost:43127/",
                "https://127.0.0.1:43127/", "http://127.0.0.1.attacker.invalid:43127/",
                "http://user@127.0.0.1:43127/", "file:///C:/index.html", "data:text/html,test" })
                Assert(!NativeBridgePolicy.SameOrigin(origin, "http://127.0.0.1:43127"),
                    "foreign local origin rejected " + origin, results);
            Assert(!NativeBridgePolicy.SameDocumentSource(
                    "https://workshop-bridge.example",
                    "https://attacker.invalid", "https://workshop-bridge.example"),
                "event source cannot override changed current origin", results);
            NativeMessage message;
            Assert(NativeBridgePolicy.TryMessage(
                    "{\"channel\":\"norralio-pretok-v1\",\"type\":\"native-ready\"}", true, out message) &&
                message.Type == "native-ready", "unprivileged readiness handshake", results);
            Assert(!NativeBridgePolicy.TryMessage(
                    "{\"channel\":\"norralio-pretok-v1\",\"type\":\"native-ready\",\"script\":\"x\"}",
                    true, out message), "readiness cannot carry script", results);
            Assert(NativeBridgePolicy.TryMessage(Command(session, "norralio-ready", ""), true, out message),
                "bounded ready command", results);
            Assert(NativeBridgePolicy.TryMessage(Command(session, "norralio-open-order",
                ",\"orderId\":\"order-1\""), true, out message), "named order command", results);
            Assert(!NativeBridgePolicy.TryMessage(Command(session, "norralio-open-order",
                ",\"orderId\":\"../private\""), true, out message), "malformed order ID rejected", results);
            Assert(!NativeBridgePolicy.TryMessage(Command(session, "fetch",
                ",\"url\":\"https://elsewhere.invalid\""), true, out message), "no generic fetch command", results);
            Assert(!NativeBridgePolicy.TryMessage(Command(session, "norralio-ready",
                ",\"file\":\"C:/secret\""), true, out message), "no filesystem command fields", results);
            Assert(!NativeBridgePolicy.TryMessage(Command(session, "pretok-inbox",
                ",\"orders\":[]"), true, out message), "local side cannot forge remote inbox", results);
            Assert(!NativeBridgePolicy.TryMessage(Command(session, "norralio-ready", ""), false, out message),
                "remote cannot issue privileged local commands", results);
            Assert(!NativeBridgePolicy.TryMessage(Command("invalid", "norralio-ready", ""), true, out message),
                "invalid session rejected", results);
            Assert(!NativeBridgePolicy.TryMessage(Command(session, "norralio-ready", "").Replace(Nonce, "bad"),
                true, out message), "invalid nonce rejected", results);
            Assert(!NativeBridgePolicy.TryMessage(new string('x', NativeBridgePolicy.MaxMessageBytes + 1),
                true, out message), "oversized IPC rejected", results);
            Assert(NativeBridgePolicy.TryMessage(Command(session, "pretok-disconnected",
                ",\"reason\":\"auth-required\""), false, out message), "ordinary auth-required response allowed", results);
            Assert(NativeBridgePolicy.TryMessage(Command(session, "pretok-inbox",
                    ",\"orders\":[{\"id\":\"order-1\",\"version\":2,\"project\":\"Preizkus\",\"date\":\"2026-09-21\",\"preparation\":null}],\"canReport\":true,\"actorId\":\"user-1\",\"selection\":null,\"at\":\"2026-09-21T20:00:00Z\""),
                false, out message), "real timestamped inbox response allowed", results);
            var reportValue = ",\"orderId\":\"order-1\",\"report\":{\"id\":\"" + Nonce +
                "\",\"parts\":4,\"sheets\":1,\"preparedItems\":[\"item-1\"],\"revisions\":[{\"id\":\"item-1\",\"revision\":2}]}";
            Assert(NativeBridgePolicy.TryMessage(Command(session, "norralio-report", reportValue), true, out message),
                "structured revision-bound report allowed", results);
            Assert(!NativeBridgePolicy.TryMessage(Command(session, "norralio-report",
                reportValue.Replace("\"revision\":2", "\"revision\":0")), true, out message),
                "invalid report revision rejected", results);
            // Ready records the nonce and a matching remote reply passes. After a remote
            // navigation the old reply fails even once readiness returns, because the session
            // changed. A local navigation clears nonce and payload, so both the earlier ready
            // frame and the remote reply fail.
            var state = new NativeBridgeState();
            state.BeginLocalNavigation(); state.LocalReady = true;
            state.BeginRemoteNavigation(); state.RemoteReady = true;
            NativeBridgePolicy.TryMessage(Command(state.LocalSession, "norralio-ready", ""), true, out message);
            Assert(state.AcceptLocal(message) && state.Nonce == Nonce, "ready establishes current nonce", results);
            var oldReady = message;
            NativeBridgePolicy.TryMessage(Command(state.RemoteSession, "pretok-disconnected",
                ",\"reason\":\"auth-required\""), false, out message);
            var remote = message;
            Assert(state.AcceptRemote(message), "matching remote document response accepted", results);
            state.BeginRemoteNavigation();
            Assert(!state.AcceptRemote(remote), "navigation immediately revokes remote reply", results);
            state.RemoteReady = true;
            Assert(!state.AcceptRemote(remote), "same-origin reload cannot replay old session", results);
            state.BeginLocalNavigation(); state.LocalReady = true;
            Assert(!state.AcceptLocal(oldReady) && state.Nonce == null && state.LastReady == null,
                "local navigation revokes local commands and nonce", results);
            Assert(!state.AcceptRemote(remote), "local navigation rejects pending remote replies", results);
            Assert(NativeBridgePolicy.ExactGenerationUri("norralio-cnc://generation"),
                "fixed helper URI accepted", results);
            foreach (var uri in new[] { "norralio-cnc://generation?path=C:/x", "norralio-cnc://generation/#x",
                "file:///C:/x.exe", "cmd.exe", "https://attacker.invalid", "norralio-cnc://other" })
                Assert(!NativeBridgePolicy.ExactGenerationUri(uri), "arbitrary helper URI rejected " + uri, results);
            Assert(!NativeBridgePolicy.DocumentationUrl(
                    "https://www.eurosoft.it.evil.invalid/us/cutexpert-v6.php"),
                "external links require exact allowlisted documentation URL", results);
            report = string.Join("\r\n", results.ToArray()) + "\r\n" + results.Count +
                " native bridge security tests passed. No authentication or remote mutations.\r\n";
            return 0;
        }
        catch (Exception exception) { report = string.Join("\r\n", results.ToArray()) + "\r\n" + exception; return 1; }
    }
}
