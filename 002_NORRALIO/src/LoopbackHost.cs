/*
 * Runs a minimal HTTP/1.x file server bound to the loopback address. Start binds the listener and
 * starts a background accept thread. Each accepted connection is served on the thread pool: Serve
 * reads the request head, Respond validates it and picks a file under the web root, and Write
 * sends exactly one response before the connection closes. If the port passed in is 0, Start
 * replaces Port with the bound port, and Respond's Host and Origin checks use that value. Dispose
 * sets the flag and stops the listener, which ends the accept loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

// Serves the local web UI to the WebView on 127.0.0.1 only: GET and HEAD of plain paths under the web root.
internal sealed class LoopbackHost : IDisposable
{
    /// <summary>
    /// Caps the request head, including its blank line; a head that does not end within this many
    /// bytes gets a 431 response.
    /// </summary>
    internal const int MaximumHeaderBytes = 16384;
    private readonly string root;
    private readonly TcpListener listener;
    private volatile bool disposed;

    internal LoopbackHost(string webRoot, int port)
    {
        // Resolved to an absolute path once, so every file lookup combines onto a fixed directory.
        root = Path.GetFullPath(webRoot);
        Port = port;
        listener = new TcpListener(IPAddress.Loopback, port);
    }

    internal int Port { get; private set; }

    internal void Start()
    {
        try { listener.Start(); }
        catch (SocketException error) { throw new InvalidOperationException("Lokalnih vrat " + Port + " ni mogoče odpreti. Zapri drug NORRALIO.", error); }
        // Read back after binding, so a requested port of 0 becomes the actual port the operating
        // system assigned.
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        new Thread(Accept) { IsBackground = true, Name = "NORRALIO loopback" }.Start();
    }

    private void Accept()
    {
        while (!disposed)
        {
            TcpClient client;
            // A SocketException only retries the accept, while the other two exceptions come from
            // a stopped listener and end the thread.
            try { client = listener.AcceptTcpClient(); }
            catch (SocketException) { continue; }
            catch (ObjectDisposedException) { return; }
            catch (InvalidOperationException) { return; }
            // Each client is declared inside the loop, so every queued work item captures its own
            // connection, and a slow client cannot block later accepts.
            ThreadPool.QueueUserWorkItem(delegate { Serve(client); });
        }
    }

    private void Serve(TcpClient client)
    {
        using (client)
        {
            try
            {
                // A client that stalls for 10 seconds causes an IOException, which is caught
                // below, and the connection is then closed.
                client.ReceiveTimeout = 10000;
                client.SendTimeout = 10000;
                NetworkStream stream = client.GetStream();
                byte[] buffer = new byte[MaximumHeaderBytes];
                int length = 0, end = -1;
                // Reads until a blank line appears or the buffer is full, rescanning from the
                // start after each read; any body bytes after the head are ignored.
                while (end < 0 && length < buffer.Length)
                {
                    int read = stream.Read(buffer, length, buffer.Length - length);
                    // If the peer closes before the head is complete, the connection is dropped
                    // without any response.
                    if (read == 0) return;
                    length += read;
                    end = Encoding.ASCII.GetString(buffer, 0, length).IndexOf("\r\n\r\n", StringComparison.Ordinal);
                }
                if (end < 0) Write(stream, 431, "Request Header Fields Too Large", null, null, false);
                else Respond(stream, Encoding.ASCII.GetString(buffer, 0, end));
                // Shutting down the send side marks the end of the response before the client is
                // disposed.
                client.Client.Shutdown(SocketShutdown.Send);
            }
            catch (IOException) { }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    private void Respond(Stream stream, string head)
    {
        // The head stops before the final blank line, so lines[0] is the request line and every
        // later line must be a header.
        string[] lines = head.Split(new[] { "\r\n" }, StringSplitOptions.None);
        string[] request = lines[0].Split(' ');
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Computed before any validation, so even error replies to a HEAD request leave out the
        // body.
        bool headOnly = request[0] == "HEAD";
        // Requires exactly three space-separated parts; a doubled space creates an empty extra
        // part and makes the request invalid.
        bool valid = request.Length == 3 && (request[2] == "HTTP/1.1" || request[2] == "HTTP/1.0");
        for (int i = 1; valid && i < lines.Length; i++)
        {
            int colon = lines[i].IndexOf(':');
            string name = colon > 0 ? lines[i].Substring(0, colon).Trim() : null;
            // A line with no name before its colon, or a name repeated in any letter case, makes
            // the whole request invalid.
            valid = name != null && name.Length != 0 && !headers.ContainsKey(name);
            if (valid) headers.Add(name, lines[i].Substring(colon + 1).Trim());
        }
        string contentLength;
        // Refuses any request body: any Transfer-Encoding header, or a Content-Length other than
        // the literal "0".
        if (!valid || headers.ContainsKey("Transfer-Encoding") ||
            headers.TryGetValue("Content-Length", out contentLength) && contentLength != "0")
        {
            Write(stream, 400, "Bad Request", null, null, headOnly);
            return;
        }
        string host = "127.0.0.1:" + Port, value;
        if (!headers.TryGetValue("Host", out value) || value != host ||
            headers.TryGetValue("Origin", out value) && value != "http://" + host ||
            headers.TryGetValue("Sec-Fetch-Site", out value) && string.Equals(value, "cross-site", StringComparison.OrdinalIgnoreCase))
        {
            Write(stream, 403, "Forbidden", null, null, headOnly);
            return;
        }
        // The method is checked after the origin checks, so a cross-origin POST gets 403 rather
        // than 405.
        if (request[0] != "GET" && !headOnly)
        {
            Write(stream, 405, "Method Not Allowed", null, null, headOnly);
            return;
        }
        string target = request[1];
        int query = target.IndexOf('?');
        string path = query < 0 ? target : target.Substring(0, query);
        // Refuses percent-encoding, backslashes, fragments and NUL anywhere in the target,
        // including the query. Every segment must be letters, digits, underscores or hyphens, with
        // non-empty dot-separated parts, so "/app.js" passes while "/a/../b" and "/a..b" fail.
        if (target.IndexOfAny(new[] { '#', '\\', '%', '\0' }) >= 0 ||
            path != "/" && !Regex.IsMatch(path, @"\A(/[A-Za-z0-9_-]+(\.[A-Za-z0-9_-]+)*)+\z"))
        {
            Write(stream, 400, "Bad Request", null, null, headOnly);
            return;
        }
        // The query string is dropped, and both "/" and "/narocila" serve index.html.
        string file = path == "/" || path == "/narocila" ? Path.Combine(root, "index.html")
            : Path.Combine(root, path.Substring(1).Replace('/', Path.DirectorySeparatorChar));
        if (!File.Exists(file))
        {
            Write(stream, 404, "Not Found", null, null, headOnly);
            return;
        }
        string extension = Path.GetExtension(file).ToLowerInvariant();
        // Only .html and .js get text types; every other file is sent as application/octet-stream.
        string type = extension == ".html" ? "text/html; charset=utf-8"
            : extension == ".js" ? "text/javascript; charset=utf-8" : "application/octet-stream";
        Write(stream, 200, "OK", type, File.ReadAllBytes(file), headOnly);
    }

    private static void Write(Stream stream, int status, string reason, string type, byte[] body, bool headOnly)
    {
        // Responses without a file body carry the reason phrase as plain text, for example "Not
        // Found\n".
        if (body == null)
        {
            type = "text/plain; charset=utf-8";
            body = Encoding.ASCII.GetBytes(reason + "\n");
        }
        byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + " " + reason + "\r\n" +
            "Content-Type: " + type + "\r\n" +
            "Content-Length: " + body.Length + "\r\n" +
            (status == 405 ? "Allow: GET, HEAD\r\n" : "") +
            "Cache-Control: no-store\r\n" +
            "Connection: close\r\n\r\n");
        stream.Write(head, 0, head.Length);
        // For HEAD, the headers still give the Content-Length of the body that a GET would
        // receive.
        if (!headOnly) stream.Write(body, 0, body.Length);
        stream.Flush();
    }

    public void Dispose()
    {
        // Set before Stop, so if the blocked accept ends with a SocketException, the loop's
        // continue sees the flag and exits instead of retrying.
        disposed = true;
        listener.Stop();
    }
}
