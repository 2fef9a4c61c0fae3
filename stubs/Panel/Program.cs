// Stand-in for the panel service that the agent dials. Not the real service: a plain local
// program that speaks the agent protocol through the protocol library's own types, for trying
// the link by hand and from tests.
//
// Usage: dotnet run --project stubs/Panel -- [--port 8765] [--downloads <folder>] [--https-port <port> --cert <pem file>]
//   ws://127.0.0.1:<port>/agent/ws   the agent's WebSocket: Hello -> Welcome, events printed,
//                                    pings answered, RPCs typed on stdin sent
//   http://127.0.0.1:<port>/downloads/<file>   files from the downloads folder (latest.json, zips)
//   https://127.0.0.1:<https port>/downloads/<file>   the same files over TLS, with a certificate made at
//                                    start and written (PEM) to the cert file, for a client to trust
// Each stdin line "<rpc name> [json]" is sent to the connected agent as an RPC; its result is
// printed when it comes back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CylaLix.Protocol;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CylaLix.PanelStandIn
{
    public static class Program
    {
        private static readonly object OutputGate = new object();
        private static AgentSession _current;

        /// <summary>The welcomed agent's session, or null while none is connected.</summary>
        public static AgentSession Current => Volatile.Read(ref _current);

        /// <summary>Every event envelope the agent has sent, in arrival order.</summary>
        public static readonly System.Collections.Concurrent.ConcurrentQueue<Envelope> Events = new System.Collections.Concurrent.ConcurrentQueue<Envelope>();

        private static async Task<int> Main(string[] args)
        {
            int port = 8765;
            string downloads = null, certFile = null;
            int httpsPort = 0;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--port" && i + 1 < args.Length && int.TryParse(args[i + 1], out var p)) { port = p; i++; }
                else if (args[i] == "--downloads" && i + 1 < args.Length) { downloads = Path.GetFullPath(args[i + 1]); i++; }
                else if (args[i] == "--https-port" && i + 1 < args.Length && int.TryParse(args[i + 1], out var h)) { httpsPort = h; i++; }
                else if (args[i] == "--cert" && i + 1 < args.Length) { certFile = Path.GetFullPath(args[i + 1]); i++; }
                else
                {
                    Console.Error.WriteLine("usage: Panel [--port <port>] [--downloads <folder>] [--https-port <port> --cert <pem file>]");
                    return 2;
                }
            }
            if (httpsPort > 0 && certFile == null)
            {
                Console.Error.WriteLine("--https-port needs --cert <pem file>");
                return 2;
            }

            Start(port, downloads, httpsPort, certFile);
            await ReadCommands().ConfigureAwait(false);
            // With stdin closed (e.g. run in the background) the stand-in keeps serving until killed.
            await Task.Delay(Timeout.Infinite).ConfigureAwait(false);
            return 0;
        }

        /// <summary>Serves the agent WebSocket and the downloads folder on 127.0.0.1:<paramref name="port"/>, and
        /// the downloads folder over https on <paramref name="httpsPort"/> when it is given.</summary>
        public static void Start(int port, string downloads, int httpsPort = 0, string certFile = null)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            if (httpsPort > 0) StartHttps(httpsPort, downloads, certFile);
            Print("listening on http://127.0.0.1:" + port + "/ (agent: ws://127.0.0.1:" + port + "/agent/ws"
                + (downloads != null ? ", downloads: " + downloads : "") + ")");
            _ = Task.Run(() => AcceptLoop(listener, downloads));
        }

        /// <summary>
        /// Serves the downloads folder on https://127.0.0.1:<paramref name="port"/>/downloads/ with a self-signed
        /// certificate for 127.0.0.1 and localhost, made now; its PEM goes to <paramref name="certFile"/>.
        /// </summary>
        private static void StartHttps(int port, string downloads, string certFile)
        {
            var request = new CertificateRequest("CN=127.0.0.1", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            names.AddIpAddress(IPAddress.Loopback);
            names.AddDnsName("localhost");
            request.CertificateExtensions.Add(names.Build());
            var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
            File.WriteAllText(certFile, certificate.ExportCertificatePem());
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Print("downloads over https on https://127.0.0.1:" + port + "/downloads/ (certificate: " + certFile + ")");
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient client;
                    try { client = await listener.AcceptTcpClientAsync().ConfigureAwait(false); }
                    catch { return; }
                    _ = Task.Run(() => HandleHttps(client, certificate, downloads));
                }
            });
        }

        /// <summary>One request over TLS: a GET of /downloads/&lt;file&gt; gets the file, anything else 404.</summary>
        private static async Task HandleHttps(TcpClient client, X509Certificate2 certificate, string downloads)
        {
            using (client)
            using (var tls = new SslStream(client.GetStream()))
            {
                try
                {
                    await tls.AuthenticateAsServerAsync(certificate).ConfigureAwait(false);
                    var reader = new StreamReader(tls, Encoding.ASCII);
                    var request = ((await reader.ReadLineAsync().ConfigureAwait(false)) ?? "").Split(' ');
                    while (!string.IsNullOrEmpty(await reader.ReadLineAsync().ConfigureAwait(false))) { }
                    string path = request.Length > 1 ? Uri.UnescapeDataString(request[1].Split('?')[0]) : "";
                    string file = request[0] == "GET" && path.StartsWith("/downloads/", StringComparison.Ordinal) ? DownloadFile(downloads, path.Substring("/downloads/".Length)) : null;
                    byte[] body = file != null ? File.ReadAllBytes(file) : Encoding.UTF8.GetBytes("not found");
                    string head = (file != null ? "HTTP/1.1 200 OK" : "HTTP/1.1 404 Not Found") + "\r\nContent-Type: " + (file != null ? ContentType(file) : "text/plain; charset=utf-8")
                        + "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n";
                    await tls.WriteAsync(Encoding.ASCII.GetBytes(head)).ConfigureAwait(false);
                    await tls.WriteAsync(body).ConfigureAwait(false);
                    Print("GET https " + path + " -> " + (file != null ? "200 (" + body.Length + " bytes)" : "404"));
                }
                catch (Exception ex) { Print("https request failed: " + ex.Message); }
            }
        }

        internal static void Print(string line)
        {
            lock (OutputGate)
            {
                Console.Out.WriteLine("[panel] " + line);
                Console.Out.Flush();
            }
        }

        private static async Task AcceptLoop(HttpListener listener, string downloads)
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await listener.GetContextAsync().ConfigureAwait(false); }
                catch { return; }
                _ = Task.Run(() => Handle(ctx, downloads));
            }
        }

        private static async Task Handle(HttpListenerContext ctx, string downloads)
        {
            string path = ctx.Request.Url.AbsolutePath;
            try
            {
                if (path == "/agent/ws")
                {
                    if (!ctx.Request.IsWebSocketRequest)
                    {
                        Reply(ctx.Response, 400, "WebSocket required");
                        return;
                    }
                    var wsContext = await ctx.AcceptWebSocketAsync(null).ConfigureAwait(false);
                    var session = new AgentSession(wsContext.WebSocket, ctx.Request.RemoteEndPoint?.ToString() ?? "?");
                    await session.RunAsync(s => Interlocked.Exchange(ref _current, s)).ConfigureAwait(false);
                    Interlocked.CompareExchange(ref _current, null, session);
                    return;
                }
                if (path.StartsWith("/downloads/", StringComparison.Ordinal))
                {
                    ServeDownload(ctx, downloads, Uri.UnescapeDataString(path.Substring("/downloads/".Length)));
                    return;
                }
                Reply(ctx.Response, 404, "not found");
            }
            catch (Exception ex)
            {
                Print("request " + path + " failed: " + ex.Message);
                try { ctx.Response.Abort(); } catch { }
            }
        }

        /// <summary>Serves a file from the downloads folder; names outside the folder are not found.</summary>
        private static void ServeDownload(HttpListenerContext ctx, string downloads, string relative)
        {
            string file = DownloadFile(downloads, relative);
            if (file == null)
            {
                Print("GET /downloads/" + relative + " -> 404");
                Reply(ctx.Response, 404, "not found");
                return;
            }
            byte[] body = File.ReadAllBytes(file);
            ctx.Response.StatusCode = 200;
            ctx.Response.ContentType = ContentType(file);
            ctx.Response.ContentLength64 = body.Length;
            ctx.Response.OutputStream.Write(body, 0, body.Length);
            ctx.Response.Close();
            Print("GET /downloads/" + relative + " -> 200 (" + body.Length + " bytes)");
        }

        /// <summary>The file of that name in the downloads folder, or null for a missing file or a name outside the folder.</summary>
        private static string DownloadFile(string downloads, string relative)
        {
            string file = downloads == null ? null : Path.GetFullPath(Path.Combine(downloads, relative));
            return file == null || !file.StartsWith(downloads + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(file) ? null : file;
        }

        private static string ContentType(string file)
            => file.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ? "application/json"
                : file.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) ? "application/zip" : "application/octet-stream";

        private static void Reply(HttpListenerResponse response, int status, string text)
        {
            byte[] body = System.Text.Encoding.UTF8.GetBytes(text);
            response.StatusCode = status;
            response.ContentType = "text/plain; charset=utf-8";
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
            response.Close();
        }

        /// <summary>
        /// Each line is "<rpc name> [json]". A name the protocol's <see cref="Rpc"/> table does not
        /// list is still sent (the agent answers unknown_rpc), with a note.
        /// </summary>
        private static async Task ReadCommands()
        {
            var known = new HashSet<string>(typeof(Rpc).GetFields(BindingFlags.Public | BindingFlags.Static)
                .Where(f => f.IsLiteral && f.FieldType == typeof(string))
                .Select(f => (string)f.GetRawConstantValue()), StringComparer.Ordinal);
            string line;
            while ((line = await Console.In.ReadLineAsync().ConfigureAwait(false)) != null)
            {
                line = line.Trim();
                if (line.Length == 0) continue;
                int space = line.IndexOf(' ');
                string name = space < 0 ? line : line.Substring(0, space);
                string json = space < 0 ? "" : line.Substring(space + 1).Trim();
                JToken payload = null;
                if (json.Length > 0)
                {
                    try { payload = JToken.Parse(json); }
                    catch (JsonException ex)
                    {
                        Print("bad json: " + ex.Message);
                        continue;
                    }
                }
                var session = Volatile.Read(ref _current);
                if (session == null)
                {
                    Print("no agent connected");
                    continue;
                }
                if (!known.Contains(name)) Print("note: " + name + " is not a protocol RPC name; sending anyway");
                try { await session.SendRpcAsync(name, payload).ConfigureAwait(false); }
                catch (Exception ex) { Print("send failed: " + ex.Message); }
            }
        }
    }
}
