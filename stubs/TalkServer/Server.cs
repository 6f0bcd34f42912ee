// Stand-in for the servers the code calls: one small HTTP/1.1 server on 127.0.0.1 that answers by
// path, whatever the Host header. Talk's services (configuration, notifications, documents) are in
// TalkServices.cs, TALK's chat endpoints in ChatServices.cs. It also accepts requests sent
// proxy-style (absolute URI in the request line), as clients do through http_proxy.
// Tests host it in-process: Server.Start(port) ... Stop().
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace TalkServer
{
    public sealed class Server : IDisposable
    {
        public const int DefaultPort = 8765;

        private readonly TcpListener listener;
        private readonly Thread acceptThread;
        private volatile bool stopping;

        /// <summary>Where each served request is printed (one line); null prints nothing.</summary>
        public TextWriter Log { get; set; } = Console.Out;

        public int Port { get; }

        public TalkServices Talk { get; }

        private readonly ChatServices chat = new ChatServices();

        private Server(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Talk = new TalkServices();
            acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "TalkServer" };
            acceptThread.Start();
        }

        /// <summary>Starts listening on 127.0.0.1:port (0 picks a free port, see Port).</summary>
        public static Server Start(int port = DefaultPort) => new Server(port);

        /// <summary>The port from TALK_SERVER_PORT, or 8765.</summary>
        public static int PortSetting()
        {
            var value = Environment.GetEnvironmentVariable("TALK_SERVER_PORT");
            return int.TryParse(value, out var port) ? port : DefaultPort;
        }

        /// <summary>The data folder (TALK_DATA, else LocalApplicationData/Talk), read at each use.</summary>
        public static string DataFolder
        {
            get
            {
                var folder = Environment.GetEnvironmentVariable("TALK_DATA");
                if (string.IsNullOrEmpty(folder))
                    folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Talk");
                return folder;
            }
        }

        /// <summary>The server's own sub-folder of the data folder, created on demand.</summary>
        public static string Folder(params string[] parts)
        {
            var folder = Path.Combine(DataFolder, "server");
            foreach (var part in parts)
                folder = Path.Combine(folder, part);
            Directory.CreateDirectory(folder);
            return folder;
        }

        public void Stop()
        {
            if (stopping) return;
            stopping = true;
            listener.Stop();
            acceptThread.Join(5000);
        }

        public void Dispose() => Stop();

        private void AcceptLoop()
        {
            while (!stopping)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    if (stopping) return;
                    continue;
                }
                // Its own thread, not the pool's: each reply waits a moment (see Serve), and hosted in a
                // test's process those waits would hold the pool threads that the app's HTTP calls need.
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    client.ReceiveTimeout = 10000;
                    client.SendTimeout = 10000;
                    var stream = client.GetStream();
                    var request = Request.Read(new BufferedStream(stream), stream);
                    if (request == null) return;
                    Response response;
                    try
                    {
                        response = Route(request);
                    }
                    catch (Exception e)
                    {
                        response = Response.Text("KO", 500, e.GetType().Name + ": " + e.Message);
                    }
                    // A reply takes a moment, as over a network. Without it Mono's HttpClient often
                    // has the reply from this machine before its call returns, which no phone does:
                    // Talk's start relies on its first page appearing before the configuration's reply.
                    Thread.Sleep(50);
                    response.Write(stream);
                    var line = DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + " " + request.Method + " "
                        + request.Host + request.Path + " -> " + response.Status + " (" + response.Body.Length + " bytes)"
                        + (string.IsNullOrEmpty(response.Note) ? "" : " " + response.Note);
                    var log = Log;
                    if (log != null)
                        lock (log) log.WriteLine(line);
                }
                catch (Exception)
                {
                    // A client that hangs up or sends garbage gets no answer.
                }
            }
        }

        private Response Route(Request request)
        {
            var path = request.Path;
            switch (path.ToLowerInvariant())
            {
                case "/appprod/talkrealmconf":
                case "/talkrealmconfprod":
                    return Talk.Configuration(request, false);
                case "/apptest/talkrealmconf":
                case "/talkrealmconftest":
                    return Talk.Configuration(request, true);
                case "/talknotification":
                    return Talk.Notification(request);
                case "/talkdocumentpdf":
                    return Talk.Document(request, false);
                case "/talkdocumentexcel":
                    return Talk.Document(request, true);
            }
            if (path.StartsWith("/Talk/", StringComparison.OrdinalIgnoreCase))
                return chat.Handle(request, path.Substring("/Talk/".Length));
            // A document asked for at its own address (a talk outline's Pdf): named by the path.
            if (path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase))
                return Talk.Document(request, false);
            return Response.Text("Not found", 404);
        }
    }

    /// <summary>One HTTP request: request line, headers, body, and its form fields.</summary>
    public sealed class Request
    {
        public string Method { get; private set; }
        public string Host { get; private set; }
        public string Path { get; private set; }
        public Dictionary<string, string> Headers { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public byte[] Body { get; private set; } = new byte[0];

        /// <summary>Form fields: the query string, then the url-encoded or multipart body (later wins).</summary>
        public Dictionary<string, string> Form { get; } = new Dictionary<string, string>();

        /// <summary>Uploaded files of a multipart body: (field name, file name, bytes).</summary>
        public List<Tuple<string, string, byte[]>> Files { get; } = new List<Tuple<string, string, byte[]>>();

        public string this[string field] => Form.TryGetValue(field, out var value) ? value : "";

        internal static Request Read(Stream stream, Stream output)
        {
            var first = ReadLine(stream);
            if (string.IsNullOrEmpty(first)) return null;
            var parts = first.Split(' ');
            if (parts.Length < 2) return null;
            var request = new Request { Method = parts[0].ToUpperInvariant() };
            string line;
            while (!string.IsNullOrEmpty(line = ReadLine(stream)))
            {
                var colon = line.IndexOf(':');
                if (colon > 0)
                    request.Headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
            }

            // Proxy-style requests carry the whole address; others the path, with the host in Host.
            var target = parts[1];
            string query = "";
            if (Uri.TryCreate(target, UriKind.Absolute, out var uri) && (uri.Scheme == "http" || uri.Scheme == "https"))
            {
                request.Host = uri.Authority;
                request.Path = Uri.UnescapeDataString(uri.AbsolutePath);
                query = uri.Query.TrimStart('?');
            }
            else
            {
                request.Host = request.Headers.TryGetValue("Host", out var host) ? host : "";
                var queryStart = target.IndexOf('?');
                request.Path = Uri.UnescapeDataString(queryStart < 0 ? target : target.Substring(0, queryStart));
                query = queryStart < 0 ? "" : target.Substring(queryStart + 1);
            }

            if (request.Headers.TryGetValue("Expect", out var expect) && expect.Equals("100-continue", StringComparison.OrdinalIgnoreCase))
            {
                var go = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
                output.Write(go, 0, go.Length);
            }
            request.Body = ReadBody(stream, request.Headers);

            ParseUrlEncoded(query, request.Form);
            request.Headers.TryGetValue("Content-Type", out var type);
            type = type ?? "";
            if (type.StartsWith("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase))
                ParseUrlEncoded(Encoding.UTF8.GetString(request.Body), request.Form);
            else if (type.StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase))
                request.ParseMultipart(type);
            return request;
        }

        private static string ReadLine(Stream stream)
        {
            var bytes = new List<byte>();
            int b;
            while ((b = stream.ReadByte()) >= 0 && b != '\n')
                bytes.Add((byte)b);
            if (b < 0 && bytes.Count == 0) return null;
            return Encoding.UTF8.GetString(bytes.ToArray()).TrimEnd('\r');
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            var read = 0;
            while (read < count)
            {
                var n = stream.Read(buffer, read, count - read);
                if (n <= 0) throw new EndOfStreamException();
                read += n;
            }
            return buffer;
        }

        private static byte[] ReadBody(Stream stream, Dictionary<string, string> headers)
        {
            if (headers.TryGetValue("Transfer-Encoding", out var encoding) && encoding.IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                var body = new MemoryStream();
                while (true)
                {
                    var sizeLine = ReadLine(stream) ?? "0";
                    var size = int.Parse(sizeLine.Split(';')[0].Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                    if (size == 0) break;
                    var chunk = ReadExactly(stream, size);
                    body.Write(chunk, 0, chunk.Length);
                    ReadLine(stream);
                }
                while (!string.IsNullOrEmpty(ReadLine(stream))) { }
                return body.ToArray();
            }
            if (headers.TryGetValue("Content-Length", out var length) && int.TryParse(length, out var count) && count > 0)
                return ReadExactly(stream, count);
            return new byte[0];
        }

        private static void ParseUrlEncoded(string text, Dictionary<string, string> form)
        {
            foreach (var pair in text.Split('&'))
            {
                if (pair.Length == 0) continue;
                var eq = pair.IndexOf('=');
                var key = WebUtility.UrlDecode(eq < 0 ? pair : pair.Substring(0, eq));
                form[key] = eq < 0 ? "" : WebUtility.UrlDecode(pair.Substring(eq + 1));
            }
        }

        private static readonly Regex HeaderParameter = new Regex("(\\w+\\*?)\\s*=\\s*(\"([^\"]*)\"|[^;\\s]*)");

        private static Dictionary<string, string> Parameters(string header)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (Match m in HeaderParameter.Matches(header))
                result[m.Groups[1].Value] = m.Groups[3].Success ? m.Groups[3].Value : m.Groups[2].Value;
            return result;
        }

        private void ParseMultipart(string contentType)
        {
            if (!Parameters(contentType).TryGetValue("boundary", out var boundary) || boundary.Length == 0) return;
            var body = Body;
            var delimiter = Encoding.ASCII.GetBytes("--" + boundary);
            var position = IndexOf(body, delimiter, 0);
            while (position >= 0)
            {
                var start = position + delimiter.Length;
                if (start + 2 <= body.Length && body[start] == '-' && body[start + 1] == '-') break;
                start += 2; // CRLF after the delimiter
                var next = IndexOf(body, delimiter, start);
                if (next < 0) break;
                var end = next - 2; // CRLF before the next delimiter
                var headerEnd = IndexOf(body, Encoding.ASCII.GetBytes("\r\n\r\n"), start);
                if (headerEnd < 0 || headerEnd > end)
                {
                    position = next;
                    continue;
                }
                var partHeaders = Encoding.UTF8.GetString(body, start, headerEnd - start);
                var content = new byte[Math.Max(0, end - (headerEnd + 4))];
                Array.Copy(body, headerEnd + 4, content, 0, content.Length);
                string disposition = null;
                foreach (var line in partHeaders.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
                    if (line.StartsWith("Content-Disposition:", StringComparison.OrdinalIgnoreCase))
                        disposition = line.Substring("Content-Disposition:".Length);
                if (disposition != null)
                {
                    var parameters = Parameters(disposition);
                    parameters.TryGetValue("name", out var name);
                    if (parameters.TryGetValue("filename*", out var encoded))
                        parameters["filename"] = Uri.UnescapeDataString(encoded.Substring(encoded.IndexOf("''", StringComparison.Ordinal) + 2));
                    if (parameters.TryGetValue("filename", out var fileName))
                        Files.Add(Tuple.Create(name ?? "", fileName, content));
                    else if (name != null)
                        Form[name] = Encoding.UTF8.GetString(content);
                }
                position = next;
            }
        }

        private static int IndexOf(byte[] data, byte[] pattern, int from)
        {
            for (var i = from; i <= data.Length - pattern.Length; i++)
            {
                var j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j]) j++;
                if (j == pattern.Length) return i;
            }
            return -1;
        }
    }

    /// <summary>One HTTP answer; Note is added to the printed line.</summary>
    public sealed class Response
    {
        public int Status { get; set; } = 200;
        public string ContentType { get; set; } = "text/plain; charset=utf-8";
        public byte[] Body { get; set; } = new byte[0];
        public string Note { get; set; }

        /// <summary>A plain text answer, exactly the given text (no newline).</summary>
        public static Response Text(string text, int status = 200, string note = null) =>
            new Response { Status = status, Body = new UTF8Encoding(false).GetBytes(text), Note = note };

        public static Response Bytes(byte[] body, string contentType, string note = null) =>
            new Response { Body = body, ContentType = contentType, Note = note };

        internal void Write(Stream stream)
        {
            var reason = Status == 200 ? "OK" : Status == 404 ? "Not Found" : Status == 400 ? "Bad Request" : "Error";
            var head = "HTTP/1.1 " + Status + " " + reason + "\r\nContent-Type: " + ContentType + "\r\nContent-Length: "
                + Body.Length + "\r\nConnection: close\r\n\r\n";
            var bytes = Encoding.ASCII.GetBytes(head);
            stream.Write(bytes, 0, bytes.Length);
            stream.Write(Body, 0, Body.Length);
            stream.Flush();
        }
    }
}
