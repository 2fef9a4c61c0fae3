// Stand-in for the panel service that the agent dials. Not the real service: a plain local
// program that speaks the agent protocol through the protocol library's own types, for trying
// the link by hand and from tests.
//
// Usage: dotnet run --project stubs/Panel -- [--port 8765] [--downloads <folder>]
//   ws://127.0.0.1:<port>/agent/ws   the agent's WebSocket: Hello -> Welcome, events printed,
//                                    pings answered, RPCs typed on stdin sent
//   http://127.0.0.1:<port>/downloads/<file>   files from the downloads folder (latest.json, zips)
// Each stdin line "<rpc name> [json]" is sent to the connected agent as an RPC; its result is
// printed when it comes back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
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
            string downloads = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--port" && i + 1 < args.Length && int.TryParse(args[i + 1], out var p)) { port = p; i++; }
                else if (args[i] == "--downloads" && i + 1 < args.Length) { downloads = Path.GetFullPath(args[i + 1]); i++; }
                else
                {
                    Console.Error.WriteLine("usage: Panel [--port <port>] [--downloads <folder>]");
                    return 2;
                }
            }

            Start(port, downloads);
            await ReadCommands().ConfigureAwait(false);
            // With stdin closed (e.g. run in the background) the stand-in keeps serving until killed.
            await Task.Delay(Timeout.Infinite).ConfigureAwait(false);
            return 0;
        }

        /// <summary>Serves the agent WebSocket and the downloads folder on 127.0.0.1:<paramref name="port"/>.</summary>
        public static void Start(int port, string downloads)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Print("listening on http://127.0.0.1:" + port + "/ (agent: ws://127.0.0.1:" + port + "/agent/ws"
                + (downloads != null ? ", downloads: " + downloads : "") + ")");
            _ = Task.Run(() => AcceptLoop(listener, downloads));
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
            string file = downloads == null ? null : Path.GetFullPath(Path.Combine(downloads, relative));
            if (file == null || !file.StartsWith(downloads + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(file))
            {
                Print("GET /downloads/" + relative + " -> 404");
                Reply(ctx.Response, 404, "not found");
                return;
            }
            byte[] body = File.ReadAllBytes(file);
            ctx.Response.StatusCode = 200;
            ctx.Response.ContentType = file.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ? "application/json"
                : file.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) ? "application/zip" : "application/octet-stream";
            ctx.Response.ContentLength64 = body.Length;
            ctx.Response.OutputStream.Write(body, 0, body.Length);
            ctx.Response.Close();
            Print("GET /downloads/" + relative + " -> 200 (" + body.Length + " bytes)");
        }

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
