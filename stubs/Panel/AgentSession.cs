// Stand-in for the panel service that the agent dials: one agent's WebSocket session. Not the
// real service; it welcomes any agent, prints what arrives and forwards typed RPCs.
using System;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CylaLix.Protocol;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CylaLix.PanelStandIn
{
    public sealed class AgentSession
    {
        private readonly WebSocket _socket;
        private readonly string _remote;
        private readonly SemaphoreSlim _sendGate = new SemaphoreSlim(1, 1);
        private readonly ConcurrentDictionary<string, string> _pending = new ConcurrentDictionary<string, string>(StringComparer.Ordinal);
        private readonly ConcurrentDictionary<string, TaskCompletionSource<Envelope>> _results = new ConcurrentDictionary<string, TaskCompletionSource<Envelope>>(StringComparer.Ordinal);

        /// <summary>The agent's Hello.</summary>
        public HelloPayload Hello { get; private set; }

        internal AgentSession(WebSocket socket, string remote)
        {
            _socket = socket;
            _remote = remote;
        }

        /// <summary>
        /// Reads the Hello, answers Welcome, then prints every message until the agent closes.
        /// <paramref name="welcomed"/> is called once the agent is welcomed, so stdin RPCs go to it.
        /// </summary>
        internal async Task RunAsync(Action<AgentSession> welcomed)
        {
            var hello = await WebSocketEnvelopes.ReadAsync(_socket, CancellationToken.None).ConfigureAwait(false);
            if (hello == null || hello.Kind != EnvelopeKind.Hello || hello.Payload == null)
            {
                Program.Print("connection from " + _remote + " sent no Hello; closing");
                await SendAsync(new Envelope { Kind = EnvelopeKind.Error, Error = new ErrorInfo { Code = "hello_required", Message = "The first message must be Hello." } }).ConfigureAwait(false);
                await CloseAsync().ConfigureAwait(false);
                return;
            }
            var info = Hello = hello.Payload.ToObject<HelloPayload>();
            Program.Print("hello from " + _remote + ": host=" + info.Hostname + " agent=" + info.AgentVersion
                + " game=" + info.GameVersion + " boot=" + info.BootId + " config=" + info.ConfigLocation
                + " key=" + Mask(info.AgentKey));
            Program.Print("capabilities: " + string.Join(",", info.Capabilities ?? Array.Empty<string>()));
            if (info.EventContinuity != null)
                Program.Print("event continuity: " + JsonConvert.SerializeObject(info.EventContinuity));

            var welcome = new WelcomePayload
            {
                SessionId = Guid.NewGuid().ToString("N"),
                TenantSlug = "stand-in",
                ServerSlug = string.IsNullOrEmpty(info.Hostname) ? "server" : info.Hostname,
            };
            await SendAsync(new Envelope { Kind = EnvelopeKind.Welcome, Payload = JToken.FromObject(welcome) }).ConfigureAwait(false);
            Program.Print("welcome sent: session=" + welcome.SessionId);
            welcomed(this);

            while (_socket.State == WebSocketState.Open)
            {
                Envelope env;
                try { env = await WebSocketEnvelopes.ReadAsync(_socket, CancellationToken.None).ConfigureAwait(false); }
                catch (Exception ex)
                {
                    Program.Print("bad message: " + ex.Message);
                    break;
                }
                if (env == null) break;
                switch (env.Kind)
                {
                    case EnvelopeKind.Event:
                        Program.Events.Enqueue(env);
                        Program.Print("event " + env.Name
                            + (env.EventInfo != null ? " [" + env.EventInfo.Lane + "#" + env.EventInfo.Sequence + "]" : "")
                            + " " + Json(env.Payload));
                        break;
                    case EnvelopeKind.Ping:
                        await SendAsync(new Envelope { Kind = EnvelopeKind.Pong, Id = env.Id }).ConfigureAwait(false);
                        Program.Print("ping " + Json(env.Payload) + " -> pong");
                        break;
                    case EnvelopeKind.RpcResult:
                        _pending.TryRemove(env.Id ?? "", out _);
                        if (_results.TryRemove(env.Id ?? "", out var waiter)) waiter.TrySetResult(env);
                        if (env.Error != null)
                            Program.Print("result " + env.Name + " error " + env.Error.Code + ": " + env.Error.Message);
                        else
                            Program.Print("result " + env.Name + " " + Json(env.Payload));
                        break;
                    default:
                        Program.Print("message " + env.Kind + " " + Json(env.Payload));
                        break;
                }
            }
            Program.Print("agent " + _remote + " disconnected" + (_pending.IsEmpty ? "" : " with " + _pending.Count + " RPC(s) unanswered"));
            await CloseAsync().ConfigureAwait(false);
        }

        /// <summary>Sends an RPC and completes with the agent's result envelope.</summary>
        public async Task<Envelope> CallAsync(string name, JToken payload)
        {
            var waiter = new TaskCompletionSource<Envelope>(TaskCreationOptions.RunContinuationsAsynchronously);
            string id = await SendRpcAsync(name, payload, waiter).ConfigureAwait(false);
            return await waiter.Task.ConfigureAwait(false);
        }

        internal Task SendRpcAsync(string name, JToken payload) => SendRpcAsync(name, payload, null);

        private async Task<string> SendRpcAsync(string name, JToken payload, TaskCompletionSource<Envelope> waiter)
        {
            string id = Guid.NewGuid().ToString("N");
            if (waiter != null) _results[id] = waiter;
            _pending[id] = name;
            Program.Print("rpc " + name + " sent (id " + id + ")");
            await SendAsync(new Envelope { Kind = EnvelopeKind.Rpc, Id = id, Name = name, Payload = payload }).ConfigureAwait(false);
            return id;
        }

        /// <summary>One text frame per envelope, one sender at a time.</summary>
        private async Task SendAsync(Envelope env)
        {
            byte[] data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(env));
            await _sendGate.WaitAsync().ConfigureAwait(false);
            try { await _socket.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false); }
            finally { _sendGate.Release(); }
        }

        private async Task CloseAsync()
        {
            try
            {
                if (_socket.State == WebSocketState.Open || _socket.State == WebSocketState.CloseReceived)
                    await _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None).ConfigureAwait(false);
            }
            catch { }
            _socket.Dispose();
        }

        private static string Json(JToken token) => token == null ? "null" : token.ToString(Formatting.None);

        private static string Mask(string key) =>
            string.IsNullOrEmpty(key) ? "(none)" : key.Length <= 4 ? "****" : key.Substring(0, 4) + "…";
    }
}
