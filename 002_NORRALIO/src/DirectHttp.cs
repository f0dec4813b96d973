/*
 * Sends authentication and order requests over HTTPS through one shared client, and keeps a
 * refresh token on disk encrypted with Windows DPAPI for the current user. Send takes its URL from
 * Endpoint and its verb from the operation, then adds headers. It checks the status and content
 * type before reading the body, then streams the body into memory under DirectJson.MaximumBytes
 * and parses it. DpapiRefreshStore checks tokens with ValidToken both when saving and when
 * loading. It writes through a uniquely named temporary file that then replaces or becomes the
 * stored file.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using Microsoft.Web.WebView2.Core;

    internal sealed class DirectHttp : IDirectHttp, IDisposable {
        internal const string AuthOrigin = "https://auth-project.example";
        private const string PublishableKey = "<PUBLISHABLE_KEY>";
        private readonly HttpClient client;
        internal DirectHttp() {
            // The client timeout is infinite because Send applies its own 15-second limit through
            // a linked token, which lets the catch blocks tell a timeout apart from the caller
            // cancelling.
            client = new HttpClient(DirectNetwork.CreateHandler()) { Timeout = Timeout.InfiniteTimeSpan };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("NORRALIO/1.6.3");
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        }
        /// <summary>
        /// Maps each operation to a fixed URL. Read with a non-null OrderId must pass DirectJson.Id
        /// and is appended as an escaped query value, while a null OrderId gives the bare URL. Any
        /// operation not listed throws ArgumentException.
        /// </summary>
        internal static Uri Endpoint(DirectRequest request) {
            switch (request.Operation) {
                case DirectOperation.Password: return new Uri(AuthOrigin + "/auth/v1/token?grant_type=password");
                case DirectOperation.Refresh: return new Uri(AuthOrigin + "/auth/v1/token?grant_type=refresh_token");
                case DirectOperation.Logout: return new Uri(AuthOrigin + "/auth/v1/logout?scope=local");
                case DirectOperation.AuthHealth: return new Uri(AuthOrigin + "/auth/v1/health");
                case DirectOperation.Read:
                    if (request.OrderId != null && !DirectJson.Id(request.OrderId)) throw new ArgumentException("Neveljavna oznaka naročila.");
                    return new Uri("https://orders-data.example/api/norralio" + (request.OrderId == null ? "" : "?order=" + Uri.EscapeDataString(request.OrderId)));
                case DirectOperation.Report: return new Uri("https://orders-data.example/api/norralio");
                default: throw new ArgumentException("Nepodprta zahteva.");
            }
        }
        public async Task<DirectReply> Send(DirectRequest request, CancellationToken cancellation) {
            // Rejects an AuthHealth request that carries a token or a body before any network work
            // starts.
            if (request.Operation == DirectOperation.AuthHealth && (request.AccessToken != null || request.Body != null)) throw new ArgumentException("Preverjanje povezave mora biti anonimno.");
            using (var timed = CancellationTokenSource.CreateLinkedTokenSource(cancellation)) {
                timed.CancelAfter(15000);
                // Read and AuthHealth use GET, and every other operation uses POST.
                var method = request.Operation == DirectOperation.Read || request.Operation == DirectOperation.AuthHealth ? HttpMethod.Get : HttpMethod.Post;
                using (var message = new HttpRequestMessage(method, Endpoint(request))) {
                    // The publishable key header goes only on password, refresh and logout calls.
                    if (request.Operation == DirectOperation.Password || request.Operation == DirectOperation.Refresh || request.Operation == DirectOperation.Logout) message.Headers.Add("apikey", PublishableKey);
                    if (request.AccessToken != null) message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", request.AccessToken);
                    if (request.Body != null) message.Content = new StringContent(NativeBridgePolicy.Json(request.Body), Encoding.UTF8, "application/json");
                    // Each catch block checks the caller's token first, so the caller's
                    // cancellation surfaces as-is. Otherwise a fired 15-second timer becomes
                    // DirectNetwork.Timeout, and anything else becomes DirectNetwork.Transport.
                    try {
                        // ResponseHeadersRead returns once headers arrive, so the status, length
                        // and type checks below run before any body bytes are downloaded.
                        using (var response = await client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, timed.Token).ConfigureAwait(false)) {
                            int status = (int)response.StatusCode;
                            // DirectNetwork.Response yields an exception to throw for the status,
                            // or null to continue.
                            var failure = DirectNetwork.Response(status, request.Operation);
                            if (failure != null) throw failure;
                            // When ContentLength is absent, the comparison with null is false and
                            // this check is skipped; the read loop below still enforces the cap.
                            if (response.Content.Headers.ContentLength > DirectJson.MaximumBytes) throw new DirectFailure("unavailable", "Odgovor strežnika je prevelik.");
                            // A 204 returns an empty dictionary without any content-type check.
                            if (status == 204) return new DirectReply { Status = status, Body = new Dictionary<string, object>() };
                            string mediaType = response.Content.Headers.ContentType == null ? null : response.Content.Headers.ContentType.MediaType;
                            // Accepts exactly "application/json", compared case-sensitively, or
                            // any media type ending in "+json" in any case, such as
                            // "application/problem+json".
                            if (mediaType != "application/json" && (mediaType == null || !mediaType.EndsWith("+json", StringComparison.OrdinalIgnoreCase))) throw new DirectFailure("unavailable", "Povezava s strežnikom trenutno ni na voljo.");
                            using (var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                            using (var destination = new MemoryStream()) {
                                var buffer = new byte[8192]; int read;
                                while ((read = await source.ReadAsync(buffer, 0, buffer.Length, timed.Token).ConfigureAwait(false)) != 0) {
                                    // The check runs before writing. For example, if the buffer
                                    // already holds 100 bytes below the cap and a read returns
                                    // 200, the call throws rather than storing the extra bytes.
                                    if (destination.Length + read > DirectJson.MaximumBytes) throw new DirectFailure("unavailable", "Odgovor strežnika je prevelik.");
                                    destination.Write(buffer, 0, read);
                                }
                                Dictionary<string, object> body;
                                // The decoder is built to throw on invalid UTF-8, and that
                                // DecoderFallbackException is turned into the invalid-reply
                                // failure.
                                try { body = DirectJson.Parse(new UTF8Encoding(false, true).GetString(destination.ToArray())); }
                                catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException || ex is DecoderFallbackException) { throw new DirectFailure("unavailable", "Strežnik je vrnil neveljaven odgovor."); }
                                // A null result from Parse is treated like a parse error.
                                if (body == null) throw new DirectFailure("unavailable", "Strežnik je vrnil neveljaven odgovor.");
                                return new DirectReply { Status = status, Body = body };
                            }
                        }
                    } catch (HttpRequestException ex) { cancellation.ThrowIfCancellationRequested(); if (timed.IsCancellationRequested) throw DirectNetwork.Timeout(request.Operation); throw DirectNetwork.Transport(ex, request.Operation); }
                    catch (IOException ex) { cancellation.ThrowIfCancellationRequested(); if (timed.IsCancellationRequested) throw DirectNetwork.Timeout(request.Operation); throw DirectNetwork.Transport(ex, request.Operation); }
                    catch (OperationCanceledException ex) { if (cancellation.IsCancellationRequested) throw; if (timed.IsCancellationRequested) throw DirectNetwork.Timeout(request.Operation); throw DirectNetwork.Transport(ex, request.Operation); }
                }
            }
        }
        public void Dispose() { client.Dispose(); }
    }
    /// <summary>
    /// Keeps one refresh token in a single file. The file is encrypted with DPAPI in CurrentUser
    /// scope plus fixed entropy, so only the same Windows user can decrypt it.
    /// </summary>
    internal sealed class DpapiRefreshStore : IRefreshStore {
        private readonly string path;
        /// <summary>
        /// Save and Load must use the same entropy; changing it leaves existing files
        /// undecryptable.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("NORRALIO-direct-v1:auth-project");
        /// <summary>
        /// GetFullPath resolves a relative path against the current directory once, here.
        /// </summary>
        internal DpapiRefreshStore(string path) { this.path = Path.GetFullPath(path); }
        /// <summary>
        /// Accepts 8 to 16384 characters drawn from letters, digits and "_.~-". The anchors \A and
        /// \z cover the whole string, so a trailing newline fails.
        /// </summary>
        internal static bool ValidToken(string token) { return token != null && token.Length >= 8 && token.Length <= 16384 && System.Text.RegularExpressions.Regex.IsMatch(token, @"\A[A-Za-z0-9_.~-]+\z"); }
        /// <summary>
        /// Creates the parent directory if needed and refuses a reparse point. It then replaces the
        /// directory's ACL with a single rule giving the current user full control, inherited by
        /// subfolders and files.
        /// </summary>
        private void EnsureDirectory() {
            var directory = Path.GetDirectoryName(path);
            Directory.CreateDirectory(directory);
            if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) throw new IOException("Neveljavna mapa prijave.");
            var security = new System.Security.AccessControl.DirectorySecurity();
            // Blocks inherited rules and discards them rather than copying them in, so only the
            // rule added next applies.
            security.SetAccessRuleProtection(true, false);
            security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(System.Security.Principal.WindowsIdentity.GetCurrent().User, System.Security.AccessControl.FileSystemRights.FullControl, System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit, System.Security.AccessControl.PropagationFlags.None, System.Security.AccessControl.AccessControlType.Allow));
            Directory.SetAccessControl(directory, security);
        }
        /// <summary>
        /// Returns null when no file exists. It throws for a reparse point or a file over 65536
        /// bytes. The decrypted bytes are cleared in finally, even when decoding or validation
        /// throws.
        /// </summary>
        public string Load() {
            if (!File.Exists(path)) return null;
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0 || new FileInfo(path).Length > 65536) throw new IOException("Neveljaven shranjen račun.");
            byte[] plain = null;
            try {
                plain = System.Security.Cryptography.ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                string token = new UTF8Encoding(false, true).GetString(plain);
                // A decoded token that fails ValidToken is reported as a CryptographicException.
                if (!ValidToken(token)) throw new System.Security.Cryptography.CryptographicException("Neveljaven shranjen račun.");
                return token;
            }
            finally { if (plain != null) Array.Clear(plain, 0, plain.Length); }
        }
        public void Save(string token) {
            // Validation comes first, so a bad token never touches the disk.
            if (!ValidToken(token)) throw new ArgumentException("Neveljavna prijava.");
            EnsureDirectory();
            byte[] plain = Encoding.UTF8.GetBytes(token);
            byte[] encrypted;
            try { encrypted = System.Security.Cryptography.ProtectedData.Protect(plain, Entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser); }
            finally { Array.Clear(plain, 0, plain.Length); }
            // The GUID-named temporary file sits next to the target, so CreateNew does not collide
            // and the swap happens on the same volume.
            var destination = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                // WriteThrough and Flush(true) push the bytes to disk before the swap.
                using (var stream = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough)) { stream.Write(encrypted, 0, encrypted.Length); stream.Flush(true); }
                // An existing file is replaced with no backup, and a missing one is created by
                // Move. After a failure, finally deletes the leftover temporary file.
                if (File.Exists(path)) { if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("Neveljaven shranjen račun."); File.Replace(destination, path, null); }
                else File.Move(destination, path);
            } finally { if (File.Exists(destination)) File.Delete(destination); }
        }
        /// <summary>
        /// Deletes the stored token and does nothing when no file exists.
        /// </summary>
        public void Clear() { if (File.Exists(path)) File.Delete(path); }
    }
    /// <summary>
    /// Holds an epoch number and a cancellation token, both read-only once constructed.
    /// </summary>
    internal sealed class AuthLease { internal readonly long Epoch; internal readonly CancellationToken Cancellation; internal AuthLease(long epoch, CancellationToken cancellation) { Epoch = epoch; Cancellation = cancellation; } }
