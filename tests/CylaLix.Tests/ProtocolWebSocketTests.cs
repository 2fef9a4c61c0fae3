/*
 * Tests WebSocketEnvelopes.ReadAsync against a real WebSocket pair. LoopbackWebSocket accepts one
 * loopback TCP connection and wraps each end with WebSocket.CreateFromStream: the client end sends
 * and the server end reads. The tests write messages in chosen frame sizes and check the resulting
 * envelope. They also check that binary or over-limit messages throw, and that a close or a
 * cancellation ends with null. Each read is bounded by WaitAsync, so a hung read fails the test
 * instead of blocking.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CylaLix.Protocol;
using Xunit;

namespace CylaLix.Tests
{
    /// <summary>
    /// Both ends of a WebSocket over a loopback TCP connection: the test writes frames on the
    /// client end and reads envelopes on the server end.
    /// </summary>
    public sealed class LoopbackWebSocket : IDisposable
    {
        readonly TcpListener _listener;
        readonly TcpClient _client;
        readonly TcpClient _accepted;
        public WebSocket Sender { get; }
        public WebSocket Reader { get; }

        public LoopbackWebSocket()
        {
            // Port 0 lets the system pick a free port, which is then read back from LocalEndpoint
            // for the connect.
            _listener = new TcpListener(IPAddress.Loopback, 0);
            _listener.Start();
            _client = new TcpClient();
            // The accept starts before Connect so that the pending accept takes this connection,
            // and GetResult then blocks until it completes.
            var accept = _listener.AcceptTcpClientAsync();
            _client.Connect(IPAddress.Loopback, ((IPEndPoint)_listener.LocalEndpoint).Port);
            _accepted = accept.GetAwaiter().GetResult();
            // The sender is the client side, which masks its frames as the protocol requires of
            // clients, and the reader is the server side. A zero keep-alive interval sends no
            // pings between the test frames.
            Sender = WebSocket.CreateFromStream(_client.GetStream(), false, null, TimeSpan.Zero);
            Reader = WebSocket.CreateFromStream(_accepted.GetStream(), true, null, TimeSpan.Zero);
        }

        public Task Send(string text, WebSocketMessageType type = WebSocketMessageType.Text, int frameBytes = int.MaxValue)
            => Send(Encoding.UTF8.GetBytes(text), type, frameBytes);

        public async Task Send(byte[] bytes, WebSocketMessageType type, int frameBytes)
        {
            // Each pass sends up to frameBytes bytes and marks the last pass as the end of the
            // message. For example, 70 bytes in 7-byte frames make ten frames, and an empty array
            // makes one empty end frame. With the int.MaxValue default, everything goes in one
            // frame, and the method returns before the offset could overflow.
            for (int offset = 0; ; offset += frameBytes)
            {
                int count = Math.Min(frameBytes, bytes.Length - offset);
                bool end = offset + count >= bytes.Length;
                await Sender.SendAsync(new ArraySegment<byte>(bytes, offset, count), type, end, CancellationToken.None);
                if (end) return;
            }
        }

        public void Dispose()
        {
            Sender.Dispose();
            Reader.Dispose();
            _client.Dispose();
            _accepted.Dispose();
            _listener.Stop();
        }
    }

    public class ProtocolWebSocketTests
    {
        /// <summary>
        /// This caps each read, so a stuck read fails instead of stalling the sequential run.
        /// </summary>
        static readonly TimeSpan Limit = TimeSpan.FromSeconds(10);

        [Fact]
        public async Task ReadAsyncJoinsFramesIntoOneEnvelope()
        {
            using var ws = new LoopbackWebSocket();
            // The multi-byte character is split across frames.
            await ws.Send("{\"v\":1,\"k\":3,\"id\":\"r1\",\"name\":\"chat_say\",\"payload\":{\"text\":\"grüße\"}}", frameBytes: 7);
            var env = await WebSocketEnvelopes.ReadAsync(ws.Reader, CancellationToken.None).WaitAsync(Limit);
            // k 3 is the Rpc kind, and the two-byte ü arrives intact only if the frames are joined
            // before decoding.
            Assert.Equal(EnvelopeKind.Rpc, env.Kind);
            Assert.Equal("r1", env.Id);
            Assert.Equal("chat_say", env.Name);
            Assert.Equal("grüße", (string)env.Payload["text"]);
        }

        [Fact]
        public async Task ReadAsyncLeavesDateLikeTextAsSent()
        {
            using var ws = new LoopbackWebSocket();
            // Json.NET turns ISO-8601 strings into DateTime values by default, so these must come
            // back character for character.
            await ws.Send("{\"k\":3,\"name\":\"chat_say\",\"payload\":{\"text\":\"2030-01-01T00:00:00Z\",\"notAfterUtc\":\"2030-01-01T00:00:00+00:00\"}}");
            var env = await WebSocketEnvelopes.ReadAsync(ws.Reader, CancellationToken.None).WaitAsync(Limit);
            Assert.Equal("2030-01-01T00:00:00Z", env.Payload["text"].ToObject<string>());
            Assert.Equal("2030-01-01T00:00:00+00:00", env.Payload["notAfterUtc"].ToObject<string>());
        }

        [Fact]
        public async Task ReadAsyncRefusesBinaryAndOversizedMessages()
        {
            using var ws = new LoopbackWebSocket();
            await ws.Send(new byte[] { 1, 2, 3 }, WebSocketMessageType.Binary, int.MaxValue);
            // A binary message is refused even though it is far under the 1024-byte limit.
            await Assert.ThrowsAsync<InvalidDataException>(() => WebSocketEnvelopes.ReadAsync(ws.Reader, CancellationToken.None, 1024).WaitAsync(Limit));

            using var big = new LoopbackWebSocket();
            // The 600-letter name exceeds 512 only when the 100-byte frames are joined, so the
            // limit applies to the whole message.
            await big.Send("{\"k\":5,\"name\":\"" + new string('x', 600) + "\"}", frameBytes: 100);
            await Assert.ThrowsAsync<InvalidDataException>(() => WebSocketEnvelopes.ReadAsync(big.Reader, CancellationToken.None, 512).WaitAsync(Limit));
            // A limit of 0 is rejected as an argument.
            await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => WebSocketEnvelopes.ReadAsync(big.Reader, CancellationToken.None, 0));
        }

        [Fact]
        public async Task ReadAsyncEndsWithNullOnCloseOrCancel()
        {
            using var ws = new LoopbackWebSocket();
            await ws.Sender.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None);
            // A close from the peer ends the read with null rather than an exception.
            Assert.Null(await WebSocketEnvelopes.ReadAsync(ws.Reader, CancellationToken.None).WaitAsync(Limit));

            using var idle = new LoopbackWebSocket();
            using var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(200));
            // Cancellation after 200 ms with no traffic also ends with null rather than an
            // OperationCanceledException.
            Assert.Null(await WebSocketEnvelopes.ReadAsync(idle.Reader, cancel.Token).WaitAsync(Limit));
        }
    }
}
