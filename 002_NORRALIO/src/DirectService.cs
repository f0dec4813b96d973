/*
 * Reads an order snapshot and posts a cutting-preparation report over an authenticated HTTP
 * channel, checks the shape of each returned snapshot, and turns a checked snapshot into inbox and
 * order messages. Read and Report both take a lease from Auth, get a token for it, send through
 * Auth, and call Check on the same lease after every send. Read retries once with a new token
 * after a 401, while Report only rejects the token and fails. Failure maps a reply status to a
 * coded DirectFailure with a user message. Messages reads actorId and canReport with the indexer,
 * so it expects a snapshot that ValidateSnapshot has accepted.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

internal sealed class DirectService
{
    private readonly IDirectHttp http;
    internal readonly DirectAuth Auth;

    internal DirectService(IDirectHttp http, IRefreshStore store)
    {
        this.http = http;
        // Auth is built on the same http instance the service holds, so both share one transport.
        Auth = new DirectAuth(http, store);
    }

    internal async Task<Dictionary<string, object>> Read(string order)
    {
        AuthLease lease = Auth.Capture();
        // The second argument is the token that was just refused; null here asks for a token with
        // nothing rejected yet.
        string token = await Auth.Access(lease, null).ConfigureAwait(false);
        DirectReply reply = await Auth.Send(lease, new DirectRequest
        {
            Operation = DirectOperation.Read,
            OrderId = order,
            AccessToken = token
        }).ConfigureAwait(false);
        Auth.Check(lease);
        if (reply.Status == 401)
        {
            // Passing the refused token lets Auth hand back a different one for the single retry.
            string retry = await Auth.Access(lease, token).ConfigureAwait(false);
            reply = await Auth.Send(lease, new DirectRequest
            {
                Operation = DirectOperation.Read,
                OrderId = order,
                AccessToken = retry
            }).ConfigureAwait(false);
            Auth.Check(lease);
        }
        // A second 401 means the retry also failed, so the lease is forgotten before auth-required
        // is thrown.
        if (reply.Status == 401)
        {
            Auth.Forget(lease);
            throw Failure(reply);
        }
        if (reply.Status != 200) throw Failure(reply);
        ValidateSnapshot(reply.Body, order);
        return reply.Body;
    }

    internal async Task<Dictionary<string, object>> Report(string order, Dictionary<string, object> report)
    {
        AuthLease lease = Auth.Capture();
        string token = await Auth.Access(lease, null).ConfigureAwait(false);
        DirectReply reply = await Auth.Send(lease, new DirectRequest
        {
            Operation = DirectOperation.Report,
            AccessToken = token,
            Body = new Dictionary<string, object>
            {
                { "action", "cuttingPreparation" },
                { "orderId", order },
                { "report", report }
            }
        }).ConfigureAwait(false);
        Auth.Check(lease);
        // No retry here: the token is rejected and the next line throws, because 401 is not 200.
        if (reply.Status == 401) Auth.Reject(lease, token);
        if (reply.Status != 200) throw Failure(reply);
        // The server must echo the submitted report's id as reportId; a 200 without that match
        // still fails.
        if (DirectJson.Text(reply.Body, "reportId") != DirectJson.Text(report, "id"))
            throw new DirectFailure("unavailable", "Potrditve poročila ni mogoče preveriti. Osveži naročilo in preveri stanje.");
        ValidateSnapshot(reply.Body, order);
        return reply.Body;
    }

    internal static DirectFailure Failure(DirectReply reply)
    {
        string message = DirectJson.Text(reply.Body, "error");
        // Empty server messages or ones over 500 characters are dropped so the fixed fallback text
        // is used; 401 and 429 always use their fixed text.
        if (string.IsNullOrEmpty(message) || message.Length > 500)
            message = null;
        if (reply.Status == 401)
            return new DirectFailure("auth-required", "Prijava je potekla. Ponovno se prijavi ali osveži povezavo.");
        if (reply.Status == 403)
            return new DirectFailure("approval-required", message ?? "Za naročila potrebuješ odobritev vodje v Pretoku.");
        if (reply.Status == 409)
            return new DirectFailure("conflict", message ?? "Naročilo se je spremenilo. Osveži podatke in preveri razporeditev pred ponovno potrditvijo.");
        return new DirectFailure("unavailable", reply.Status == 429 ? "Preveč zahtev. Počakaj trenutek." : message ?? "Povezava s Pretokom trenutno ni dosegljiva. Poskusi znova.");
    }

    internal static void ValidateSnapshot(Dictionary<string, object> snapshot, string selected)
    {
        object[] rows = DirectJson.Value(snapshot, "orders") as object[];
        // The reply needs a valid actorId, a bool canReport, and an orders array of at most 300
        // rows.
        if (!DirectJson.Id(DirectJson.Text(snapshot, "actorId")) ||
            !(DirectJson.Value(snapshot, "canReport") is bool) ||
            rows == null || rows.Length > 300)
            throw new DirectFailure("unavailable", "Neveljaven seznam naročil.");
        foreach (object row in rows)
        {
            Dictionary<string, object> m = row as Dictionary<string, object>;
            if (!DirectJson.Id(DirectJson.Text(m, "id")))
                throw new DirectFailure("unavailable", "Neveljavno naročilo v odgovoru.");
        }
        object selection = DirectJson.Value(snapshot, "selection");
        object order = DirectJson.Value(snapshot, "selectedOrder");
        Dictionary<string, object> s = selection as Dictionary<string, object>;
        Dictionary<string, object> o = order as Dictionary<string, object>;
        // With no order selected, the snapshot must carry neither selection nor selectedOrder.
        if (selected == null)
        {
            if (selection != null || order != null)
                throw new DirectFailure("unavailable", "Nepričakovano izbrano naročilo.");
            return;
        }
        // Example: selected "A1" with selection {orderId "B2"} fails here, as does a missing or
        // non-bool available.
        if (s == null || DirectJson.Text(s, "orderId") != selected || !(DirectJson.Value(s, "available") is bool))
            throw new DirectFailure("unavailable", "Odgovor ne pripada izbranemu naročilu.");
        // The bool check above guarantees this cast succeeds.
        if ((bool)s["available"])
        {
            Dictionary<string, object> payload = DirectJson.Value(o, "order") as Dictionary<string, object>;
            // An available order needs format "pretok-norralio", an inner order id equal to
            // selected, and serialized JSON of at most 1,500,000 UTF-8 bytes.
            if (o == null || DirectJson.Text(o, "format") != "pretok-norralio" ||
                DirectJson.Text(payload, "id") != selected ||
                Encoding.UTF8.GetByteCount(NativeBridgePolicy.Json(o)) > 1500000)
                throw new DirectFailure("unavailable", "Neveljavni podatki izbranega naročila.");
        }
        else if (order != null)
            throw new DirectFailure("unavailable", "Nedostopno naročilo ne sme vsebovati podatkov.");
    }

    internal static List<Dictionary<string, object>> Messages(Dictionary<string, object> snapshot, string nonce)
    {
        List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();
        // Both messages carry the same nonce, and the inbox message is stamped with the current
        // UTC time in round-trip format.
        list.Add(new Dictionary<string, object>
        {
            { "type", "pretok-inbox" }, { "nonce", nonce }, { "actorId", snapshot["actorId"] },
            { "canReport", snapshot["canReport"] }, { "orders", snapshot["orders"] },
            { "selection", DirectJson.Value(snapshot, "selection") }, { "at", DateTime.UtcNow.ToString("o") }
        });
        object selected = DirectJson.Value(snapshot, "selectedOrder");
        // The order message is added only when the snapshot holds selectedOrder, so the list has
        // one or two entries.
        if (selected != null) list.Add(new Dictionary<string, object>
        {
            { "type", "pretok-order" }, { "nonce", nonce }, { "payload", selected }
        });
        return list;
    }
}

internal sealed class DirectTestResult
{
    internal bool Passed;
    internal string Report;
}
