/*
 * Keeps a reconnecting WebSocket session between the game server and the service. Start and Stop
 * only set a requested state under a lock, and each run-loop generation drives RunForever, which
 * retries ConnectOnce with a doubling, jittered backoff. ConnectOnce does a hello/welcome
 * handshake within 30 seconds and publishes the welcome identity. It then runs a read loop beside
 * send and ping loops that share one linked cancellation source, so when any of them ends the
 * others stop too. Events from RaiseEvent go into a bounded buffer, and a one-slot signal channel
 * wakes the sender, which sends queued RPC replies and pings ahead of buffered events.
 */
namespace CylaLix.Agent
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Net.WebSockets;
    using System.Text;
    using System.Threading;
    using System.Threading.Channels;
    using System.Threading.Tasks;
    using Newtonsoft.Json.Linq;
    using CylaLix.Protocol;

    /// <summary>
    /// Persistent <c>v3-agent</c> WebSocket client embedded in the V3 server mod.
    /// </summary>
    public sealed class AgentClient
    {
        private readonly string _serviceUrl;
        private readonly string _agentKey;
        private readonly string _agentVersion;
        private readonly string _hostname;
        private readonly string _configLocation;
        /// <summary>
        /// Random per instance and kept across every reconnect of this client; it is sent in each
        /// hello, passed to the event buffer and audit journal, and exposed as BloodmoonBootId.
        /// </summary>
        private readonly string _bootId = Guid.NewGuid().ToString("N");
        private readonly string _modFolder;
        private readonly Action<string> _log;
        private readonly CommandRouter _router;
        /// <summary>
        /// Guards _cts, _runLoop and _startRequested, and the identity write that ends a handshake,
        /// so Start, Stop and run-loop teardown see a consistent generation.
        /// </summary>
        private readonly object _lifecycle = new object();
        /// <summary>
        /// Both this and _runLoop belong to the current generation and are null together once its
        /// teardown has finished.
        /// </summary>
        private CancellationTokenSource? _cts;
        private Task? _runLoop;
        private bool _startRequested;
        /// <summary>
        /// Welcome payload of the live session, or null while disconnected; accessed through
        /// Volatile so the property getters see writes made on the loop thread without taking the
        /// lock.
        /// </summary>
        private WelcomePayload? _identity;
        /// <summary>
        /// Caps concurrent RPC dispatches at 16; ReadLoop waits for a slot before dispatching, so
        /// while every slot is taken it stops reading further messages.
        /// </summary>
        private readonly SemaphoreSlim _rpcSlots = new SemaphoreSlim(16, 16);
        /// <summary>
        /// A wake-up signal, not data: capacity one with DropOldest makes any number of TryWrite
        /// calls collapse into a single pending wake-up, and writers never block.
        /// </summary>
        private readonly Channel<bool> _outboundReady = Channel.CreateBounded<bool>(
            new BoundedChannelOptions(1)
            {
                SingleReader = true,
                FullMode = BoundedChannelFullMode.DropOldest,
            });
        private readonly AgentEventBuffer _outbound;
        private readonly AgentAuditJournal? _audit;
        private readonly AgentBloodmoonJournal? _bloodmoon;

        public AgentClient(
            string serviceUrl,
            string agentKey,
            string agentVersion,
            string hostname,
            CommandRouter router,
            Action<string>? log = null,
            string? modFolder = null,
            string? configLocation = null,
            string? auditJournalRoot = null,
            string? bloodmoonJournalRoot = null
        )
        {
            _serviceUrl = serviceUrl ?? throw new ArgumentNullException(nameof(serviceUrl));
            _agentKey = agentKey ?? throw new ArgumentNullException(nameof(agentKey));
            _agentVersion = agentVersion ?? "0.0.0";
            _hostname = hostname ?? Environment.MachineName;
            _configLocation = AgentConfigLocations.Normalize(configLocation);
            _modFolder = modFolder;
            _router = router ?? throw new ArgumentNullException(nameof(router));
            _router.BindSupplyRelayAuthority(SupplyRelayOperation.Hash(_serviceUrl.TrimEnd('/') + "\n" + _agentKey));
            _log = log ?? delegate { };
            // Holds at most 512 records, 1536 payload bytes per record and 4 MiB in total.
            _outbound = new AgentEventBuffer(
                _bootId,
                maxRecords: 512,
                maxPayloadBytes: 1536,
                maxBytes: 4 * 1024 * 1024
            );
            if (!string.IsNullOrEmpty(auditJournalRoot))
            {
                _audit = new AgentAuditJournal(
                    auditJournalRoot,
                    _serviceUrl.TrimEnd('/') + "\n" + _agentKey,
                    _bootId
                );
                // Missing payloads become a default request, so the journal always receives a
                // request object.
                _router.Register("audit_journal", async (JToken? payload) =>
                    JToken.FromObject(
                        await _audit.ExchangeAsync(
                            payload?.ToObject<AuditJournalRequest>() ?? new AuditJournalRequest()
                        )
                            .ConfigureAwait(false)
                    )
                );
            }
            if (!string.IsNullOrEmpty(bloodmoonJournalRoot))
            {
                _bloodmoon = new AgentBloodmoonJournal(
                    bloodmoonJournalRoot,
                    _serviceUrl.TrimEnd('/') + "\n" + _agentKey
                );
                _router.Register("bloodmoon_journal", async (JToken? payload) =>
                    JToken.FromObject(await _bloodmoon.ExchangeAsync(
                        payload?.ToObject<BloodmoonJournalRequest>()
                        ?? new BloodmoonJournalRequest()).ConfigureAwait(false))
                );
            }
        }

        internal string BloodmoonBootId => _bootId;

        /// <summary>
        /// Returns false when no Blood Moon journal was configured, as well as when the journal
        /// declines the write.
        /// </summary>
        internal bool CaptureBloodmoon(BloodmoonRewardCheckpoint checkpoint)
            => _bloodmoon?.TryWrite(checkpoint) == true;

        internal void ObserveBloodmoon(BloodmoonObservationStatus observation)
            => _bloodmoon?.Observe(observation);

        /// <summary>
        /// True from the moment a welcome is stored until Stop, a failed attempt or teardown clears
        /// it.
        /// </summary>
        public bool Connected => Volatile.Read(ref _identity) != null;
        public string? SessionId => Volatile.Read(ref _identity)?.SessionId;
        public string? TenantSlug => Volatile.Read(ref _identity)?.TenantSlug;
        public string? ServerSlug => Volatile.Read(ref _identity)?.ServerSlug;

        /// <summary>
        /// Writes the event to the local audit journal when one is configured and queues
        /// it for delivery to the service. Returns whether either of them accepted it.
        /// </summary>
        public bool RaiseEvent(string name, object? payload)
        {
            // Encoded once so the journal and the outbound buffer receive the same token.
            var encoded = payload == null ? null : JToken.FromObject(payload);
            bool auditWritten = _audit?.TryWrite(name, encoded) ?? false;
            // The outbound write is attempted even when the journal has already accepted the
            // event, so either store can hold it independently.
            bool triggerAdded = _outbound.TryWrite(name, encoded);
            if (triggerAdded)
            {
                // The sender is signalled only when the buffer accepted the event.
                _outboundReady.Writer.TryWrite(true);
            }
            return triggerAdded || auditWritten;
        }

        /// <summary>Request connection. The first call before teardown starts RunForever;
        /// calls while a run loop object still exists only restore the requested state.
        /// A run loop that finishes while a start is still requested starts a fresh generation.</summary>
        public void Start()
        {
            lock (_lifecycle)
            {
                _startRequested = true;
                // A run loop that still exists, even one already cancelled, is not replaced here;
                // its teardown sees the flag and starts the next generation.
                if (_runLoop == null)
                    StartRun();
            }
        }

        /// <summary>Request teardown without waiting. The owning run loop clears state and starts
        /// the newest requested generation only after all connection tasks/resources are disposed.</summary>
        public void Stop()
        {
            lock (_lifecycle)
            {
                _startRequested = false;
                // Cleared at once, so Connected turns false before the connection has actually
                // torn down.
                Volatile.Write(ref _identity, null);
                _cts?.Cancel();
            }
        }

        /// <summary>
        /// Both callers hold _lifecycle while calling this, which keeps _cts and _runLoop from
        /// being set by two threads at once.
        /// </summary>
        private void StartRun()
        {
            // Captured by the closure so teardown cancels and disposes this generation's source
            // rather than whatever _cts holds later.
            var owner = new CancellationTokenSource();
            _cts = owner;
            _runLoop = Task.Run(async () =>
            {
                // The journal background loops live exactly as long as this generation and stop
                // through the same token.
                Task? auditLoop = _audit?.RunAsync(owner.Token);
                Task? bloodmoonLoop = _bloodmoon?.RunAsync(owner.Token);
                try
                {
                    await RunForever(owner.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (owner.IsCancellationRequested) { }
                catch (Exception e)
                {
                    // An unexpected failure waits 60 seconds (unless cancelled) before the finally
                    // block, which may start a new generation.
                    SafeLog("Agent run loop failed: " + e.Message + "; retrying in 60000 ms");
                    try { await Task.Delay(60000, owner.Token).ConfigureAwait(false); }
                    catch (OperationCanceledException) when (owner.IsCancellationRequested) { }
                }
                finally
                {
                    // Cancelling first lets the journal loops finish, so the awaits below can
                    // complete.
                    owner.Cancel();
                    if (auditLoop != null)
                    {
                        try { await auditLoop.ConfigureAwait(false); }
                        catch (Exception e) { SafeLog("Audit journal stopped: " + e.GetType().Name); }
                    }
                    if (bloodmoonLoop != null)
                    {
                        try { await bloodmoonLoop.ConfigureAwait(false); }
                        catch (Exception e) { SafeLog("Blood Moon journal stopped: " + e.GetType().Name); }
                    }
                    // Teardown and restart happen under the lock, so a racing Start sees either
                    // this loop still present, and only sets the flag read below, or no loop at
                    // all.
                    lock (_lifecycle)
                    {
                        Volatile.Write(ref _identity, null);
                        _runLoop = null;
                        _cts = null;
                        owner.Dispose();
                        if (_startRequested)
                            StartRun();
                    }
                }
            });
        }

        private async Task RunForever(CancellationToken ct)
        {
            // Starts at one second and doubles after each failed attempt up to 60 seconds.
            int backoffMs = 1_000;
            var rng = new Random();

            while (!ct.IsCancellationRequested)
            {
                try
                {
                    bool connected = await ConnectOnce(ct).ConfigureAwait(false);
                    if (connected)
                    {
                        // Reset only when ConnectOnce reports a session that lasted at least 30
                        // seconds after its welcome.
                        backoffMs = 1_000;
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception e)
                {
                    SafeLog("AgentClient error: " + e.Message);
                }
                finally
                {
                    // Identity is cleared after every attempt, whether it succeeded, failed or
                    // threw.
                    Volatile.Write(ref _identity, null);
                }

                if (ct.IsCancellationRequested)
                {
                    break;
                }

                // Random extra delay below half the backoff: with backoffMs = 4000, jitter is 0 to
                // 1999, so the sleep is 4000 to 5999 ms.
                int jitter = rng.Next(0, backoffMs / 2);
                int sleepMs = backoffMs + jitter;
                SafeLog("Reconnecting in " + sleepMs + " ms");
                try
                {
                    await Task.Delay(sleepMs, ct).ConfigureAwait(false);
                }
                catch
                {
                    // Any failure of the delay, cancellation included, ends the retry loop.
                    break;
                }

                // Sequence 1000, 2000, 4000 and so on up to 32000; the next doubling (64000) is
                // capped at 60000.
                backoffMs = Math.Min(backoffMs * 2, 60_000);
            }
        }

        private static string HostTimeZoneId()
        {
            try
            {
                string id = TimeZoneInfo.Local.Id ?? "";
                // An ID longer than 64 characters is sent as an empty string, as is one whose
                // lookup throws.
                return id.Length <= 64 ? id : "";
            }
            catch
            {
                return "";
            }
        }

        private static int? HostUtcOffset()
        {
            try
            {
                // Rounded to whole minutes, so a +5:30 offset gives 330; null when the lookup
                // throws.
                return (int)Math.Round(
                    TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalMinutes
                );
            }
            catch
            {
                return null;
            }
        }

        private async Task<string[]> RuntimeCapabilities(CancellationToken ct)
        {
            List<string> capabilities = new List<string>(
                AgentCapabilities.Current
            );
            if (_router.Has("supply_relay_receipt")) capabilities.Add(
                "supply-relay-receipts.v1"
            );
            if (_audit != null) capabilities.Add("audit-journal.v1");
            if (_bloodmoon != null)
            {
                capabilities.Add("bloodmoon-checkpoint.v1");
                capabilities.Add("native-world-epoch.v1");
            }
            if (_router.Has("native_readiness")) capabilities.Add(
                "native-readiness.v1"
            );
            // Waits up to 10 seconds for the three patch initializations; WhenAny never rethrows a
            // faulted initialization, so only the Ready flags below decide what is advertised.
            await Task.WhenAny(
                Task.WhenAll(
                    ClaimWorldProtection.Initialization,
                    ContainerAuditPatch.Initialization,
                    ItemProvenancePatch.Initialization
                ),
                Task.Delay(10_000, ct)
            ).ConfigureAwait(false);
            // Cancellation ends the delay early; this turns it into an exception instead of
            // advertising capabilities.
            ct.ThrowIfCancellationRequested();
            if (ClaimWorldProtection.Ready)
                capabilities.Add("claim-world-protection.v1");
            if (ContainerAuditPatch.Ready)
                capabilities.Add("container-audit.v1");
            if (ItemProvenancePatch.Ready)
                capabilities.Add("item-provenance.v1");
            return capabilities.ToArray();
        }

        private async Task<bool> ConnectOnce(CancellationToken ct)
        {
            // A fresh socket on each attempt, disposed when this method returns.
            using var ws = new ClientWebSocket();
            ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);

            string baseUrl = _serviceUrl.TrimEnd('/');
            if (baseUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                baseUrl = "wss://" + baseUrl.Substring("https://".Length);
            else if (baseUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                baseUrl = "ws://" + baseUrl.Substring("http://".Length);
            var url = new Uri(baseUrl + "/agent/ws");
            SafeLog("Dialing " + url);
            WelcomePayload? id;
            using (var bounded = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                // One 30-second budget covers the connect, the capability wait (up to 10 s), the
                // hello send and the welcome read.
                bounded.CancelAfter(TimeSpan.FromSeconds(30));
                var bytes = bounded.Token;
                try
                {
                    await ws.ConnectAsync(url, bytes).ConfigureAwait(false);
                    // Besides identity and capabilities, the hello carries a snapshot of the
                    // outbound buffer and the host's time zone data.
                    var hello = new HelloPayload
                    {
                        AgentKey = _agentKey,
                        AgentVersion = _agentVersion,
                        GameVersion = V3Compat.GetGameVersion(),
                        Hostname = _hostname,
                        BootId = _bootId,
                        EventContinuity = _outbound.Snapshot(),
                        ConfigLocation = _configLocation,
                        ExternalAutoSorterDetected = LegacySorterMigration.ExternalRuntimePresent,
                        Capabilities = await RuntimeCapabilities(bytes).ConfigureAwait(false),
                        HostTimeZone = HostTimeZoneId(),
                        HostUtcOffsetMinutes = HostUtcOffset(),
                    };

                    var helloEnvelope = new Envelope
                    {
                        Kind = EnvelopeKind.Hello,
                        Payload = JToken.FromObject(hello),
                    };

                    await SendRaw(ws, helloEnvelope, bytes).ConfigureAwait(false);

                    var welcome = await WebSocketEnvelopes.ReadAsync(ws, bytes).ConfigureAwait(false);
                    bytes.ThrowIfCancellationRequested();
                    // A missing, wrong-kind or empty reply counts as a failed attempt, so
                    // RunForever keeps growing the backoff.
                    if (welcome == null || welcome.Kind != EnvelopeKind.Welcome || welcome.Payload == null)
                    {
                        SafeLog("No Welcome from Service" + (welcome?.Error != null ? " — " + welcome.Error.Code : ""));
                        return false;
                    }

                    id = welcome.Payload.ToObject<WelcomePayload>();
                    bytes.ThrowIfCancellationRequested();
                }
                catch (OperationCanceledException e) when (
                    bounded.IsCancellationRequested && !ct.IsCancellationRequested)
                {
                    // Only expiry of the 30-second budget becomes a TimeoutException, which
                    // RunForever logs before retrying; outer cancellation propagates unchanged.
                    throw new TimeoutException(
                        "Agent handshake timed out after 30 seconds", e);
                }
            }

            // A welcome whose payload deserializes to null is treated like no welcome.
            if (id == null)
            {
                return false;
            }
            lock (_lifecycle)
            {
                // Rechecked under the lock: Stop cancels under the same lock, so a stale identity
                // cannot be published after Stop has run.
                ct.ThrowIfCancellationRequested();
                Volatile.Write(ref _identity, id);
            }
            SafeLog("Welcomed as " + TenantSlug + "/" + ServerSlug + " session=" + SessionId);

            // Measured from the welcome; it decides the return value that resets the backoff.
            var uptime = Stopwatch.StartNew();

            // Confirm a pending update, then check for a newer one in the background.
            if (!string.IsNullOrEmpty(_modFolder))
            {
                // Failures are ignored so update handling can never prevent the session from
                // running.
                try { DllUpdateManager.ConfirmArmedUpdate(_modFolder, _agentVersion); }
                catch { }
                _ = Task.Run(
                    () => SelfUpdater.Check(_serviceUrl, _agentVersion, _modFolder, SafeLog)
                );
            }

            // Shared by the send, ping and read loops; cancelling it stops all three while the
            // outer token stays intact.
            var connection = CancellationTokenSource.CreateLinkedTokenSource(ct);
            try
            {
                // Replies from RPC dispatch and pings; with FullMode.Wait their writers wait when
                // 16 are queued.
                var replies = Channel.CreateBounded<Envelope>(
                    new BoundedChannelOptions(16)
                    {
                        SingleReader = true,
                        SingleWriter = false,
                        FullMode = BoundedChannelFullMode.Wait,
                    }
                );
                // Initial wake-up so events buffered while disconnected are sent straight away.
                _outboundReady.Writer.TryWrite(true);
                Task sender = SendLoop(ws, replies.Reader, connection);
                Task pinger = PingLoop(ws, replies.Writer, connection);
                try
                {
                    // Read errors other than outer cancellation are logged and end only this
                    // session, not the retry loop.
                    try { await ReadLoop(ws, replies.Writer, connection.Token).ConfigureAwait(false); }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                    catch (Exception e) { SafeLog("AgentClient error: " + e.Message); }
                }
                finally
                {
                    // Cancelling and completing the channel releases waiting writers; awaiting
                    // sender and pinger keeps them from using the socket after its disposal at
                    // method exit.
                    connection.Cancel();
                    replies.Writer.TryComplete();
                    try { await sender.ConfigureAwait(false); } catch { }
                    try { await pinger.ConfigureAwait(false); } catch { }
                }
                // True only for sessions of 30 seconds or longer, so a session that drops quickly
                // keeps the backoff growing.
                return uptime.Elapsed >= TimeSpan.FromSeconds(30);
            }
            finally
            {
                connection.Dispose();
            }
        }

        private async Task SendLoop(
            ClientWebSocket ws,
            ChannelReader<Envelope> replies,
            CancellationTokenSource connection)
        {
            CancellationToken ct = connection.Token;
            try
            {
                // Every send after the hello goes through this loop one at a time, so two sends
                // never overlap on the socket.
                while (!ct.IsCancellationRequested && ws.State == WebSocketState.Open)
                {
                    // Waits for the one-slot signal; a single wake-up drains everything queued.
                    await _outboundReady.Reader.ReadAsync(ct).ConfigureAwait(false);
                    // Short-circuit order makes queued replies and pings go before buffered
                    // events; the buffer is read only while the reply channel is empty.
                    while (replies.TryRead(out Envelope? reply)
                           || _outbound.TryRead(out reply))
                    {
                        await SendRaw(ws, reply, ct).ConfigureAwait(false);
                    }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
            catch (Exception e) { SafeLog("Agent send loop error: " + e.Message); }
            finally { connection.Cancel(); }
        }

        private async Task PingLoop(
            ClientWebSocket ws,
            ChannelWriter<Envelope> replies,
            CancellationTokenSource connection)
        {
            CancellationToken ct = connection.Token;
            try
            {
                while (!ct.IsCancellationRequested && ws.State == WebSocketState.Open)
                {
                    // Sends a ping every 25 seconds, on top of the socket's own 20-second
                    // keep-alive.
                    await Task.Delay(TimeSpan.FromSeconds(25), ct).ConfigureAwait(false);
                    if (ws.State != WebSocketState.Open)
                        return;

                    // The ping's payload is a current snapshot of the outbound buffer.
                    JToken status = JToken.FromObject(_outbound.Snapshot());
                    await replies.WriteAsync(
                        new Envelope
                        {
                            Kind = EnvelopeKind.Ping,
                            Id = Guid.NewGuid().ToString("N"),
                            Payload = status,
                        },
                        ct
                    ).ConfigureAwait(false);
                    // The ping sits in the reply channel until the sender is woken.
                    _outboundReady.Writer.TryWrite(true);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
            finally { connection.Cancel(); }
        }

        private async Task ReadLoop(
            ClientWebSocket ws,
            ChannelWriter<Envelope> replies,
            CancellationToken ct)
        {
            while (!ct.IsCancellationRequested && ws.State == WebSocketState.Open)
            {
                Envelope? env = await WebSocketEnvelopes.ReadAsync(ws, ct).ConfigureAwait(false);
                // A null envelope ends the session normally.
                if (env == null)
                    return;

                switch (env.Kind)
                {
                    case EnvelopeKind.Rpc:
                        // The slot taken here is released in DispatchRpc's finally block on every
                        // path.
                        await _rpcSlots.WaitAsync(ct).ConfigureAwait(false);
                        // Runs off the read loop so slow RPCs do not hold up reading; ct is the
                        // connection token, so replies stop once the session ends.
                        _ = Task.Run(() => DispatchRpc(env, replies, ct));
                        break;
                    case EnvelopeKind.Error:
                        SafeLog("Service error: " + (env.Error?.Code ?? "?"));
                        // A service error ends this session; RunForever then reconnects after the
                        // backoff.
                        return;
                    case EnvelopeKind.Pong:
                        break;
                }
            }
        }

        private async Task DispatchRpc(Envelope env, ChannelWriter<Envelope> replies, CancellationToken ct)
        {
            try
        {
            ct.ThrowIfCancellationRequested();
            // The router reports success, result and optional error code and message, which are
            // turned into one RpcResult envelope echoing the request's Id and Name.
            var (ok, result, errCode, errMsg) = await _router
                .DispatchAsync(env.Name, env.Payload)
                .ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            await replies
                .WriteAsync(
                    new Envelope
                    {
                        Kind = EnvelopeKind.RpcResult,
                        Id = env.Id,
                        Name = env.Name,
                        Payload = ok ? result : null,
                        Error = !ok
                            ? new ErrorInfo
                            {
                                Code = errCode ?? "rpc_failed",
                                Message = errMsg ?? "",
                            }
                            : null,
                    },
                    ct
                )
                .ConfigureAwait(false);
            // Wakes the sender so the reply goes out without waiting for another event or ping.
            _outboundReady.Writer.TryWrite(true);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (ChannelClosedException) when (ct.IsCancellationRequested)
        {
            // The owning connection closed while an RPC completion was waiting
            // to reserve the bounded reply slot.
        }
        catch (Exception e)
        {
            SafeLog("Agent RPC reply error: " + e.Message);
        }
        finally
        {
            // Always releases the slot, so failed or cancelled RPCs still free room for new ones.
            _rpcSlots.Release();
        }
        }

        private static Task SendRaw(ClientWebSocket ws, Envelope env,
            CancellationToken ct = default(CancellationToken)
        )
        {
            // The whole envelope is serialized as one UTF-8 text message with endOfMessage set.
            string json = Newtonsoft.Json.JsonConvert.SerializeObject(env);
            byte[] buf = Encoding.UTF8.GetBytes(json);
            return ws.SendAsync(new ArraySegment<byte>(buf), WebSocketMessageType.Text, true, ct);
        }

        private void SafeLog(string message)
        {
            try
            {
                // The logger comes from outside, so any exception it throws is swallowed here.
                _log(message);
            }
            catch
            {
                // never let logging take down the reconnect loop
            }
        }
    }
}
