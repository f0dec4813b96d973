/*
 * Fetches a size-limited update manifest and, only when its version is newer than the running one,
 * downloads the installer into a fixed directory under a random .partial name. The download must
 * have an exact length, an MZ header and a matching SHA-256 digest before it is renamed to a name
 * built from the version and hash. A verified file already at that name is reused without
 * downloading, and an unverified one is renamed aside. InstallPlan re-checks the ready result
 * before it builds a hidden process start for the installer, while CanInstall and FrontendIdle are
 * static gates for callers to combine. The instance owns the HttpClient and releases it in
 * Dispose.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

/* Downloads are bounded and kept temporary until size, MZ header and SHA-256
   verification succeed, and installation is refused while user work is active. */
internal sealed class NativeUpdateClient : IDisposable
{
    /// <summary>
    /// Used for both the manifest and installer requests; its 180-second timeout applies alongside
    /// the shorter per-call cancellations.
    /// </summary>
    private readonly HttpClient client;
    /// <summary>
    /// Held as a full path, so the comparison in InstallPlan and the parent walk in EnsureDirectory
    /// always work on absolute paths.
    /// </summary>
    private readonly string directory;

    internal NativeUpdateClient(string directory, HttpMessageHandler handler = null)
    {
        this.directory = Path.GetFullPath(directory);
        // A caller-supplied handler replaces the default one, for example in tests.
        client = new HttpClient(handler ?? DirectNetwork.CreateHandler());
        client.Timeout = TimeSpan.FromSeconds(180);
        client.DefaultRequestHeaders.UserAgent.ParseAdd("NORRALIO/1.6.3");
        client.DefaultRequestHeaders.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
    }

    /// <summary>
    /// Install is allowed only when all five flags are false; any single true flag blocks it.
    /// </summary>
    internal static bool CanInstall(bool generationBusy, bool saving, bool reportBusy,
        bool accountOpen, bool disposing)
    {
        return !generationBusy && !saving && !reportBusy && !accountOpen && !disposing;
    }

    /// <summary>
    /// Accepts only a JSON object with exactly two members: schemaVersion as the integer 1 and busy
    /// as false. For example, {"schemaVersion":1,"busy":false} is idle, while an extra key, busy
    /// true, "1" as a string, or a parse failure all yield false.
    /// </summary>
    internal static bool FrontendIdle(string value)
    {
        // This length check runs before parsing, MaxJsonLength repeats the same 512 cap, and
        // RecursionLimit keeps nesting shallow.
        if (string.IsNullOrEmpty(value) || value.Length > 512) return false;
        try
        {
            Dictionary<string, object> decoded = new JavaScriptSerializer
            {
                MaxJsonLength = 512,
                RecursionLimit = 3,
            }.DeserializeObject(value) as Dictionary<string, object>;
            object schema;
            object busy;
            return decoded != null && decoded.Count == 2
                && decoded.TryGetValue("schemaVersion", out schema) && schema is int && (int)schema == 1
                && decoded.TryGetValue("busy", out busy) && busy is bool && !(bool)busy;
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Requires status 200 and a final request URI exactly equal to the expected one, so a response
    /// that ends at any other address is treated as unavailable.
    /// </summary>
    private static void CheckResponse(HttpResponseMessage response, string expectedUrl)
    {
        if (response.StatusCode != HttpStatusCode.OK || response.RequestMessage == null
            || response.RequestMessage.RequestUri == null
            || response.RequestMessage.RequestUri.AbsoluteUri != expectedUrl)
            throw new IOException("Strežnik posodobitev trenutno ni dosegljiv.");
    }

    /// <summary>
    /// Reads in 4 KB chunks and throws as soon as the total would pass maximum. With maximum 10000,
    /// reads of 4096, 4096 and 2000 reach 10192 on the third read and throw, while a total of
    /// exactly maximum is returned.
    /// </summary>
    internal static async Task<byte[]> ReadBounded(Stream stream, int maximum, CancellationToken token)
    {
        byte[] chunk = new byte[4096];
        using (MemoryStream buffer = new MemoryStream())
        {
            for (;;)
            {
                int count = await stream.ReadAsync(chunk, 0, chunk.Length, token);
                // End of stream; an empty stream yields an empty array.
                if (count == 0) return buffer.ToArray();
                if (buffer.Length + count > maximum)
                    throw new InvalidDataException("Odgovor posodobitve je prevelik.");
                await buffer.WriteAsync(chunk, 0, count, token);
            }
        }
    }

    /// <summary>
    /// Creates the directory, then walks it and every ancestor up to the root, throwing if any of
    /// them is a reparse point such as a junction or symbolic link.
    /// </summary>
    private void EnsureDirectory()
    {
        Directory.CreateDirectory(directory);
        DirectoryInfo current = new DirectoryInfo(directory);
        while (current != null)
        {
            if ((current.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Neveljavna mapa posodobitev.");
            current = current.Parent;
        }
    }

    /// <summary>
    /// Because the name embeds both version and hash, a file downloaded for a different manifest
    /// never matches.
    /// </summary>
    internal string InstallerPath(NativeUpdateManifest manifest)
    {
        return Path.Combine(directory,
            "NORRALIO-Namestitev-" + manifest.VersionText + "-" + manifest.Sha256 + ".exe");
    }

    /// <summary>
    /// Checks existence, then that the file is not a reparse point, then exact length, then the
    /// first two bytes, and finally the uppercase hex SHA-256 of the whole file. The hash is
    /// compared ordinally, so manifest.Sha256 must also be uppercase hex to match. Every mismatch
    /// returns false rather than throwing.
    /// </summary>
    internal static bool VerifyInstaller(string filename, NativeUpdateManifest manifest)
    {
        if (!File.Exists(filename)) return false;
        FileInfo info = new FileInfo(filename);
        if ((info.Attributes & FileAttributes.ReparsePoint) != 0 || info.Length != manifest.SizeBytes)
            return false;
        using (FileStream file = new FileStream(filename, FileMode.Open, FileAccess.Read,
            FileShare.Read))
        {
            if (file.ReadByte() != 'M' || file.ReadByte() != 'Z') return false;
            // Rewinds so the hash also covers the two header bytes just read.
            file.Position = 0;
            using (SHA256 hash = SHA256.Create())
                return string.Equals(BitConverter.ToString(hash.ComputeHash(file))
                    .Replace("-", ""), manifest.Sha256, StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// Returns a result without FilePath when the manifest is not newer, and with FilePath once a
    /// verified installer sits at its final name. Failures surface as exceptions, and the caller's
    /// token or either internal time limit cancels the requests.
    /// </summary>
    internal async Task<NativeUpdateReady> CheckAndDownload(Version currentVersion,
        CancellationToken token)
    {
        NativeUpdateManifest manifest;
        using (CancellationTokenSource metadataLimit =
            CancellationTokenSource.CreateLinkedTokenSource(token))
        {
            // Headers and body of the manifest must both arrive within 20 seconds.
            metadataLimit.CancelAfter(TimeSpan.FromSeconds(20));
            using (HttpResponseMessage response = await client.GetAsync(
                NativeUpdateManifest.ManifestUrl,
                HttpCompletionOption.ResponseHeadersRead, metadataLimit.Token))
            {
                CheckResponse(response, NativeUpdateManifest.ManifestUrl);
                long? length = response.Content.Headers.ContentLength;
                // A declared oversize length is rejected early; a missing length is still capped
                // by ReadBounded.
                if (length > NativeUpdateManifest.MaximumManifestBytes && length.HasValue)
                    throw new InvalidDataException("Opis posodobitve je prevelik.");
                using (Stream stream = await response.Content.ReadAsStreamAsync())
                {
                    byte[] json = await ReadBounded(stream, NativeUpdateManifest.MaximumManifestBytes, metadataLimit.Token);
                    manifest = NativeUpdateManifest.Parse(json);
                }
            }
        }
        // An equal or older version stops here without touching the disk.
        if (manifest.Version <= currentVersion)
            return new NativeUpdateReady { Manifest = manifest };
        EnsureDirectory();
        string final = InstallerPath(manifest);
        // An intact earlier download is reused with no network transfer.
        if (VerifyInstaller(final, manifest))
            return new NativeUpdateReady { Manifest = manifest, FilePath = final };
        // The final name exists but failed verification, so it is moved aside under a unique
        // rejected suffix to free the name; a reparse point there is refused instead.
        if (File.Exists(final))
        {
            if ((File.GetAttributes(final) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Neveljavna datoteka posodobitve.");
            File.Move(final, final + ".rejected-" + Guid.NewGuid().ToString("N"));
        }
        // Each attempt gets a random name, and CreateNew below fails rather than overwrite an
        // existing file.
        string partial = Path.Combine(directory, "pending-" + Guid.NewGuid().ToString("N")
            + ".partial");
        try
        {
            using (CancellationTokenSource downloadLimit =
                CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                // The whole installer transfer must finish within three minutes.
                downloadLimit.CancelAfter(TimeSpan.FromMinutes(3));
                using (HttpResponseMessage package = await client.GetAsync(manifest.Url,
                    HttpCompletionOption.ResponseHeadersRead, downloadLimit.Token))
                {
                    CheckResponse(package, manifest.Url);
                    long? declared = package.Content.Headers.ContentLength;
                    // A declared length must match exactly; an absent one is allowed and checked
                    // while copying.
                    if (declared.HasValue && declared.Value != manifest.SizeBytes)
                        throw new InvalidDataException("Velikost prenosa se ne ujema.");
                    using (Stream input = await package.Content.ReadAsStreamAsync())
                    using (FileStream output = new FileStream(partial, FileMode.CreateNew,
                        FileAccess.Write, FileShare.None))
                    {
                        byte[] chunk = new byte[65536];
                        long copied = 0;
                        for (;;)
                        {
                            int count = await input.ReadAsync(chunk, 0, chunk.Length,
                                downloadLimit.Token);
                            if (count == 0) break;
                            copied += count;
                            // Stops as soon as the count passes either the manifest size or the
                            // global installer cap, so a server sending extra data cannot keep
                            // filling the disk.
                            if (copied > manifest.SizeBytes
                                || copied > NativeUpdateManifest.MaximumInstallerBytes)
                                throw new InvalidDataException(
                                    "Prenos posodobitve je prevelik.");
                            await output.WriteAsync(chunk, 0, count,
                                downloadLimit.Token);
                        }
                        // A short transfer is rejected even when the server declared no length.
                        if (copied != manifest.SizeBytes)
                            throw new InvalidDataException(
                                "Prenos posodobitve ni popoln.");
                        // Flush(true) pushes the data through to disk before the file is closed
                        // and verified.
                        output.Flush(true);
                    }
                }
            }
            // Verifying before the rename means the final name only receives a checked file. The
            // second check after the move re-reads whatever is now at that name.
            if (!VerifyInstaller(partial, manifest))
                throw new InvalidDataException("Posodobitev ni prestala preverjanja. "
                    + "Obstoječi NORRALIO ostaja nespremenjen.");
            File.Move(partial, final);
            if (!VerifyInstaller(final, manifest))
                throw new InvalidDataException(
                    "Posodobitev ni prestala končnega preverjanja.");
            return new NativeUpdateReady { Manifest = manifest, FilePath = final };
        }
        finally
        {
            // Runs on both success and failure. After a successful move the partial file no longer
            // exists, so only abandoned downloads are deleted here.
            if (File.Exists(partial)) File.Delete(partial);
        }
    }

    /// <summary>
    /// Repeats the directory check, then requires a newer version, a positive parent id, a path
    /// equal to the expected installer path, and a fresh verification. Any failure throws and asks
    /// for a new check instead of starting a possibly changed file.
    /// </summary>
    internal ProcessStartInfo InstallPlan(NativeUpdateReady ready, Version currentVersion,
        int parentPid)
    {
        EnsureDirectory();
        if (ready == null || ready.Manifest == null
            || ready.Manifest.Version <= currentVersion || parentPid <= 0
            || ready.FilePath != InstallerPath(ready.Manifest)
            || !VerifyInstaller(ready.FilePath, ready.Manifest))
            throw new InvalidDataException(
                "Posodobitev ni več veljavna. Najprej jo ponovno preveri.");
        // The parent id is formatted with the invariant culture so locale settings cannot alter
        // the digits; with UseShellExecute off, the file is started directly with no window.
        return new ProcessStartInfo(ready.FilePath,
            "/S /WAITPID=" + parentPid.ToString(CultureInfo.InvariantCulture) + " /AUTORESTART")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
        };
    }

    /// <summary>
    /// HttpClient built from a handler also disposes that handler by default.
    /// </summary>
    public void Dispose() { client.Dispose(); }
}
