using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Holds one sign-in session. Every reset or dispose increments the epoch, so work captured under
/// an older epoch throws at its next Check. The gate runs password sign-in and refresh one at a
/// time. The sync lock guards the fields and is never held across an await.
/// </summary>
internal sealed class DirectAuth : IDisposable
{
    private readonly IDirectHttp http;
    private readonly IRefreshStore store;
    private readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
    private readonly object sync = new object();
    private CancellationTokenSource lifetime =
        new CancellationTokenSource();
    private string access, refresh, email;
    private DateTime expiry;
    private long epoch;
    private bool disposed, clearFailed;

    // The generation is the visibility barrier: a result captured
    // under an older epoch must never publish into a newer one.
    internal long Epoch { get { lock (sync) return epoch; } }
    internal string Email { get { lock (sync) return email; } }
    internal bool HasSession { get { lock (sync) return refresh != null; } }

    // True while a session exists or the stored refresh token
    // could not be read or cleared.
    internal bool CanSignOut
    {
        get { lock (sync) return refresh != null || clearFailed; }
    }

    internal CancellationToken Token
    {
        get { lock (sync) return lifetime.Token; }
    }

    internal DirectAuth(IDirectHttp http, IRefreshStore store)
    {
        this.http = http;
        this.store = store;
        // Load returns null when no file exists, which leaves the instance signed out.
        try { refresh = store.Load(); }
        // An unreadable DPAPI container or file is a recoverable
        // logged-out starting state, not an abort at
        // construction.
        catch (Exception e)
        {
            // Only these storage, decryption and decoding failures count as a logged-out start.
            // Any other exception still aborts construction.
            if (!(e is System.IO.IOException)
                && !(e is System.Security.Cryptography
                    .CryptographicException)
                && !(e is UnauthorizedAccessException)
                && !(e is System.Text.DecoderFallbackException))
            {
                throw;
            }
            refresh = null;
            // Setting clearFailed keeps CanSignOut true, so the user can retry erasing a token
            // file that could not be read.
            clearFailed = true;
        }
    }

    /// <summary>
    /// Supersession surfaces as OperationCanceledException rather than DirectFailure, so a
    /// discarded result is never shown as a login error.
    /// </summary>
    private void Check(long expected)
    {
        lock (sync)
        {
            if (disposed || epoch != expected)
            {
                throw new OperationCanceledException();
            }
        }
    }

    internal AuthLease Capture()
    {
        lock (sync)
        {
            if (disposed) throw new OperationCanceledException();
            return new AuthLease(epoch, lifetime.Token);
        }
    }

    internal void Check(AuthLease lease)
    {
        Check(lease.Epoch);
        lease.Cancellation.ThrowIfCancellationRequested();
    }

    internal Task<DirectReply> Send(AuthLease lease,
        DirectRequest request)
    {
        // The check and the request start happen under the same lock, so no reset can slip between
        // them. A reset after this point cancels the lease token instead.
        lock (sync)
        {
            Check(lease);
            return http.Send(request, lease.Cancellation);
        }
    }

    // One place that prepares a local login for a new identity.
    // It supersedes every in-flight refresh/session-clearing
    // operation and removes the durable token so an unrelated
    // account can never inherit this one's session.
    private string Reset(long? expected)
    {
        lock (sync)
        {
            // With an expected epoch, a reset by a stale caller throws instead of wiping a newer
            // session.
            if (expected.HasValue) Check(expected.Value);
            var rejected = access;
            // Supersede every in-flight refresh / session-clearing
            // snapshot before anything else.
            epoch++;
            // The old source is cancelled before it is replaced, so every request started on the
            // previous token aborts.
            lifetime.Cancel();
            lifetime = new CancellationTokenSource();
            access = refresh = email = null;
            expiry = DateTime.MinValue;
            // The store is cleared even when no refresh token was held in memory, because an
            // unreadable file may still exist on disk.
            try { store.Clear(); clearFailed = false; }
            // A failed clear (locked file, missing permissions,
            // unwritable app data) must not let a different
            // identity replace this session and keep the old
            // durable token beside it.
            catch (Exception e)
            {
                if (!(e is System.IO.IOException)
                    && !(e is UnauthorizedAccessException))
                {
                    throw;
                }
                // The in-memory session is already gone at this point. Only the durable copy
                // remains, and CanSignOut stays true so the clear can be retried.
                clearFailed = true;
                throw new DirectFailure("auth-required",
                    "Shranjene prijave ni mogoče odstraniti. Preveri"
                    + " dovoljenje za mapo NORRALIO in poskusi ponovno"
                    + " odjavo.");
            }
            return rejected;
        }
    }

    // Log-in failures use the password (invalid-credential)
    // vocabulary: a 401 is bad credentials, 429 is
    // rate limiting, and only 5xx / network is unavailability.
    private static DirectFailure AuthError(int status)
    {
        // All other non-5xx statuses, including 400, 401 and 403, map to auth-required.
        if (status == 429)
        {
            return new DirectFailure("unavailable",
                "Preveč poskusov. Počakaj nekaj minut.");
        }
        return status >= 500
            ? new DirectFailure("unavailable",
                "Prijava trenutno ni dosegljiva. Poskusi znova pozneje.")
            : new DirectFailure("auth-required",
                "Prijava ni uspela. Preveri e-pošto in geslo ter"
                + " potrditev računa v Pretoku.");
    }

    /// <summary>
    /// The whole reply is validated before anything is persisted. expires_in must be a JSON number
    /// from 60 to 604800 seconds (one minute to seven days). A missing or string value becomes 0
    /// and is rejected.
    /// </summary>
    private void Accept(Dictionary<string, object> body, long expected)
    {
        var accessToken = DirectJson.Text(body, "access_token");
        var refreshToken = DirectJson.Text(body, "refresh_token");
        var user = DirectJson.Value(body, "user")
            as Dictionary<string, object>;
        var secondsValue = DirectJson.Value(body, "expires_in");
        double seconds = secondsValue is int || secondsValue is long
            || secondsValue is decimal || secondsValue is double
            ? Convert.ToDouble(secondsValue) : 0;
        Guid profileId;
        if (!DpapiRefreshStore.ValidToken(accessToken)
            || !DpapiRefreshStore.ValidToken(refreshToken)
            || seconds < 60 || seconds > 604800
            || !Guid.TryParse(DirectJson.Text(user, "id"), out profileId))
        {
            throw new DirectFailure("unavailable",
                "Prijava je vrnila neveljaven odgovor.");
        }
        lock (sync)
        {
            // The epoch is checked under the same lock as the save, so a superseded reply never
            // reaches disk.
            Check(expected);
            // A replacement token that cannot be persisted must
            // abort this login, not become memory-only state
            // after the old refresh token was overwritten.
            try { store.Save(refreshToken); }
            catch (Exception e)
            {
                if (!(e is System.IO.IOException)
                    && !(e is UnauthorizedAccessException)
                    && !(e is System.Security.Cryptography
                        .CryptographicException))
                {
                    throw;
                }
                throw new DirectFailure("unavailable",
                    "Prijave ni mogoče varno shraniti. Preveri"
                    + " dovoljenje za mapo NORRALIO in se ponovno"
                    + " prijavi.");
            }
            // Memory is updated only after the durable save succeeds.
            refresh = refreshToken;
            access = accessToken;
            expiry = DateTime.UtcNow.AddSeconds(seconds);
            var mail = DirectJson.Text(user, "email");
            // An email over 254 characters is stored as null rather than truncated.
            email = mail != null && mail.Length <= 254 ? mail : null;
        }
    }

    internal async Task SignIn(string username, string password)
    {
        // A null username becomes empty and then fails the pattern below.
        var email = (username ?? "").Trim().ToLowerInvariant();
        if (email.Length > 254
            || !Regex.IsMatch(email,
                @"\A[^\s@]+@[^\s@]+\.[^\s@]+\z")
            || string.IsNullOrEmpty(password) || password.Length > 4096)
        {
            throw new DirectFailure("auth-required",
                "Vnesi veljaven e-poštni naslov in geslo.");
        }
        // Typing credentials abandons any prior restoring session
        // immediately (same epoch supersession as an explicit logout),
        // so a slow refresh cannot later switch back to the old account.
        // Supersede abandoned usage with a fresh generation before
        // waiting for the gate: a slow abandoned request is then
        // discarded at its own Check rather than serializing this
        // login behind it.
        AuthLease lease;
        // Reset and Capture share one lock, so the lease always belongs to the generation this
        // reset created. A failed clear throws here, before any credentials are sent.
        lock (sync)
        {
            Reset(null);
            lease = Capture();
        }
        var epoch = lease.Epoch;
        var token = lease.Cancellation;
        // If the session is forgotten while this call waits, the wait ends with
        // OperationCanceledException.
        await gate.WaitAsync(token).ConfigureAwait(false);
        var payload = new Dictionary<string, object>();
        payload.Add("email", email);
        payload.Add("password", password);
        try
        {
            Check(epoch);
            var reply = await Send(lease, new DirectRequest
            {
                Operation = DirectOperation.Password,
                Body = payload,
            }).ConfigureAwait(false);
            Check(epoch);
            if (reply.Status != 200) throw AuthError(reply.Status);
            Accept(reply.Body, epoch);
        }
        finally
        {
            // This removes the dictionary's references to the password, whether or not the request
            // succeeded.
            payload.Clear();
            gate.Release();
        }
    }

    // Returns an access token valid for at least 60 seconds, or
    // the current one if it is already good. A 401 from the API
    // passes rejectedToken so a concurrently refreshed token is
    // reused instead of triggering a second refresh. Singleflight
    // under the token-state lock.
    internal Task<string> Access(string rejectedToken)
    {
        return Access(Capture(), rejectedToken);
    }

    /// <summary>
    /// Callers queue on the gate. The first one refreshes, and later ones find a fresh access token
    /// and return it. With a rejected token, only the first caller refreshes, because the rest see
    /// a token different from the rejected one.
    /// </summary>
    internal async Task<string> Access(AuthLease lease,
        string rejectedToken)
    {
        var epoch = lease.Epoch;
        var token = lease.Cancellation;
        await gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            Check(epoch);
            string refreshToken;
            lock (sync)
            {
                if (refresh == null)
                {
                    throw new DirectFailure("auth-required",
                        "Za naročila se prijavi z e-pošto in"
                        + " geslom za Pretok.");
                }
                // The current token is reused unless the caller
                // reports exactly this token as rejected.
                if (access != null
                    && expiry > DateTime.UtcNow.AddSeconds(60)
                    && (rejectedToken == null
                        || rejectedToken != access))
                {
                    return access;
                }
                refreshToken = refresh;
            }
            var reply = await Send(lease, new DirectRequest
            {
                Operation = DirectOperation.Refresh,
                Body = new Dictionary<string, object>
                {
                    { "refresh_token", refreshToken },
                },
            }).ConfigureAwait(false);
            Check(epoch);
            if (reply.Status != 200)
            {
                // 400/401/403 terminate the local session only when
                // the request's epoch still matches (expected-epoch
                // logout); 429/5xx leave it active and are
                // displayed as unavailable.
                if (reply.Status == 400 || reply.Status == 401
                    || reply.Status == 403)
                {
                    // Reset throws if the epoch has moved, so a stale 400/401/403 cannot sign out
                    // a newer session. A failed clear surfaces here instead of the status error.
                    Reset(epoch);
                }
                throw AuthError(reply.Status);
            }
            Accept(reply.Body, epoch);
            // The epoch is rechecked, because a reset may have run after Accept released the lock.
            lock (sync) { Check(epoch); return access; }
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// The access token is dropped only if it is still the rejected one, which forces the next
    /// Access call to refresh.
    /// </summary>
    internal void Reject(AuthLease lease, string rejectedToken)
    {
        lock (sync)
        {
            Check(lease);
            if (access == rejectedToken)
            {
                access = null;
                expiry = DateTime.MinValue;
            }
        }
    }

    /// <summary>
    /// The local reset comes first, and a failed clear propagates. The server logout afterwards is
    /// best effort and uses the old access token.
    /// </summary>
    internal async Task SignOut()
    {
        string token;
        lock (sync) { token = Reset(null); }
        if (token != null)
        {
            try
            {
                // The token belongs to the new lifetime, so a later reset or dispose cancels this
                // request.
                await http.Send(new DirectRequest
                {
                    Operation = DirectOperation.Logout,
                    AccessToken = token,
                }, Token).ConfigureAwait(false);
            }
            catch (DirectFailure) { } // logout is best effort
            catch (OperationCanceledException) { }
        }
    }

    // Discards the session locally without a network call.
    internal void Forget()
    {
        Reset(null);
    }

    // Discards only while the upload still owns the lease.
    internal void Forget(AuthLease lease)
    {
        Reset(lease.Epoch);
    }

    /// <summary>
    /// Dispose leaves the stored refresh token on disk. It only invalidates every outstanding lease
    /// and clears memory.
    /// </summary>
    public void Dispose()
    {
        lock (sync)
        {
            disposed = true;
            // A late refresh/sign-in cannot publish a secret
            // into a disposed instance.
            epoch++;
            lifetime.Cancel();
            access = refresh = email = null;
        }
    }
}
