/*
 * Drives DirectService with an in-memory refresh-token store and an HTTP double that records every
 * request. The double answers Refresh and Password itself with numbered sessions, so access tokens
 * read access_1_token, access_2_token and so on in issue order. All other operations go to a
 * swappable Handler, which lets each test script replies by status or by call count. The tests
 * cover keeping and clearing the refresh token, a single retry after 401, report completion tied
 * to the returned reportId, and the mapping of refused statuses to reasons.
 */
extern alias Norralio;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using DirectFailure = Norralio::DirectFailure;
using DirectOperation = Norralio::DirectOperation;
using DirectReply = Norralio::DirectReply;
using DirectRequest = Norralio::DirectRequest;
using DirectService = Norralio::DirectService;

// Sign-in, orders and reports as DesktopWindow joins them: DirectService with its DirectAuth, through the IDirectHttp and IRefreshStore seams.
public class DirectServiceTests
{
    /// <summary>
    /// Actor is the user id in every session and the actorId in snapshots. ReportId is the value a
    /// completed report must echo back.
    /// </summary>
    internal const string Actor = "6f1c2a8e-0d4b-4c53-9a4e-2b7d9f0c1a11", ReportId = "5d0c3b1a-8e2f-4a6b-9c7d-1e2f3a4b5c6d";

    /// <summary>
    /// Holds one token in memory. Clear sets it to null, which the refusal test reads as signed
    /// out.
    /// </summary>
    sealed class Store : Norralio::IRefreshStore
    {
        internal string Token;
        public string Load() { return Token; }
        public void Save(string token) { Token = token; }
        public void Clear() { Token = null; }
    }

    sealed class Http : Norralio::IDirectHttp
    {
        internal readonly List<DirectRequest> Requests = new List<DirectRequest>();
        internal Func<DirectRequest, DirectReply> Handler;
        /// <summary>
        /// One counter is shared by Refresh and Password, so the first session of a test is version
        /// 1 whichever call made it.
        /// </summary>
        int refreshes;
        public Task<DirectReply> Send(DirectRequest request, CancellationToken cancellation)
        {
            Requests.Add(request);
            // Refresh and Password never reach Handler; they always succeed with the next numbered
            // session.
            if (request.Operation == DirectOperation.Refresh || request.Operation == DirectOperation.Password) return Task.FromResult(Session(++refreshes));
            return Task.FromResult(Handler(request));
        }
        internal int Count(DirectOperation operation) { return Requests.Count(request => request.Operation == operation); }
        public void Dispose() { }
    }

    /// <summary>
    /// A null body becomes an empty dictionary, so Body is never null.
    /// </summary>
    static DirectReply Reply(int status, Dictionary<string, object> body) { return new DirectReply { Status = status, Body = body ?? new Dictionary<string, object>() }; }

    /// <summary>
    /// version numbers both tokens, so 2 gives access_2_token and refresh_2_token.
    /// </summary>
    static DirectReply Session(int version)
    {
        return Reply(200, new Dictionary<string, object> { { "access_token", "access_" + version + "_token" }, { "refresh_token", "refresh_" + version + "_token" }, { "expires_in", 3600 },
            { "user", new Dictionary<string, object> { { "id", Actor }, { "email", "delavnica@norralio.example" } } } });
    }

    /// <summary>
    /// Order snapshot as the tests feed it to DirectService. A null selected leaves selection and
    /// selectedOrder null; otherwise both name that order.
    /// </summary>
    internal static Dictionary<string, object> Snapshot(string selected)
    {
        return new Dictionary<string, object> { { "actorId", Actor }, { "canReport", true },
            { "orders", new object[] { new Dictionary<string, object> { { "id", "N-2026-041" }, { "version", 3 }, { "project", "Nadstrešek" }, { "date", "2026-11-02" }, { "preparation", null } } } },
            { "selection", selected == null ? null : new Dictionary<string, object> { { "orderId", selected }, { "available", true } } },
            { "selectedOrder", selected == null ? null : new Dictionary<string, object> { { "format", "pretok-norralio" }, { "version", 1 }, { "exportedAt", "2026-11-02T10:00:00Z" },
                { "order", new Dictionary<string, object> { { "id", selected }, { "version", 3 }, { "items", new object[] { new Dictionary<string, object> { { "id", "P1" }, { "revision", 2 } } } } } } } } };
    }

    static Dictionary<string, object> Report()
    {
        return new Dictionary<string, object> { { "id", ReportId }, { "parts", 4 }, { "sheets", 1 }, { "preparedItems", new object[] { "P1" } },
            { "revisions", new object[] { new Dictionary<string, object> { { "id", "P1" }, { "revision", 2 } } } } };
    }

    [Fact]
    public async Task SignInKeepsTheRefreshTokenAndSignOutClearsIt()
    {
        var store = new Store();
        var http = new Http { Handler = request => Reply(204, null) };
        var service = new DirectService(http, store);
        // The Email check below matches the lower-case address in the session reply, not this
        // typed form with spaces and capitals.
        await service.Auth.SignIn(" Delavnica@Norralio.example ", "rezanje-2026");
        // Password sign-in makes the first session, so refresh_1_token is stored.
        Assert.Equal("refresh_1_token", store.Token);
        Assert.True(service.Auth.HasSession);
        Assert.Equal("delavnica@norralio.example", service.Auth.Email);

        await service.Auth.SignOut();
        Assert.Null(store.Token);
        Assert.False(service.Auth.HasSession);
        // Logout must carry the access token from that first session.
        Assert.Equal("access_1_token", http.Requests.Single(request => request.Operation == DirectOperation.Logout).AccessToken);
    }

    [Fact]
    public async Task ReadRetriesOnceWithARefreshedTokenAfter401()
    {
        var http = new Http();
        // Send records the request before calling Handler, so Count is already 1 on the first
        // Read. That read gets 401, and later reads succeed.
        http.Handler = request => http.Count(DirectOperation.Read) == 1 ? Reply(401, null) : Reply(200, Snapshot(request.OrderId));
        // Two refreshes are expected: one before the first read and one after the 401. That is why
        // the two reads carry access_1_token and then access_2_token.
        var service = new DirectService(http, new Store { Token = "refresh_0_token" });

        var snapshot = await service.Read("N-2026-041");

        Assert.Equal("N-2026-041", ((Dictionary<string, object>)snapshot["selection"])["orderId"]);
        var reads = http.Requests.Where(request => request.Operation == DirectOperation.Read).ToList();
        Assert.Equal(new[] { "access_1_token", "access_2_token" }, reads.Select(request => request.AccessToken));
        Assert.Equal(2, http.Count(DirectOperation.Refresh));
    }

    [Fact]
    public async Task ReportCountsAsDoneOnlyWithTheMatchingReportId()
    {
        var http = new Http();
        // Every reply carries reportId equal to ReportId, which the first Report call accepts.
        http.Handler = request => { var reply = Snapshot("N-2026-041"); reply["reportId"] = ReportId; return Reply(200, reply); };
        var service = new DirectService(http, new Store { Token = "refresh_0_token" });

        await service.Report("N-2026-041", Report());
        var sent = http.Requests.Single(request => request.Operation == DirectOperation.Report);
        Assert.Equal("cuttingPreparation", sent.Body["action"]);
        Assert.Equal("N-2026-041", sent.Body["orderId"]);

        // With no reportId in the reply, the second Report throws DirectFailure with reason
        // unavailable, although the request was still sent, as the Report count of 2 shows.
        http.Handler = request => Reply(200, Snapshot("N-2026-041"));
        var failure = await Assert.ThrowsAsync<DirectFailure>(() => service.Report("N-2026-041", Report()));
        Assert.Equal("unavailable", failure.Reason);
        Assert.Equal(2, http.Count(DirectOperation.Report));
    }

    [Theory]
    [InlineData(401, "auth-required")]
    [InlineData(403, "approval-required")]
    [InlineData(409, "conflict")]
    [InlineData(429, "unavailable")]
    public async Task RefusedReadsBecomeTheReasonsThePageShows(int status, string reason)
    {
        // Only the 401 case is expected to clear the stored refresh token; 403, 409 and 429 leave
        // it in place.
        var store = new Store { Token = "refresh_0_token" };
        var service = new DirectService(new Http { Handler = request => Reply(status, new Dictionary<string, object> { { "error", "Zavrnjeno." } }) }, store);

        var failure = await Assert.ThrowsAsync<DirectFailure>(() => service.Read(null));

        Assert.Equal(reason, failure.Reason);
        Assert.Equal(status == 401, store.Token == null);
    }
}
