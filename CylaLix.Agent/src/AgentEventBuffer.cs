using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CylaLix.Protocol;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CylaLix.Agent
{
    /// <summary>
    /// Bounded in-memory queue of outbound events, kept while the link is down and drained by the
    /// send loop. Each event name is its own lane: every event gets the boot id, the lane and the
    /// lane's next sequence number, and each lane counts what it produced, dropped and still holds,
    /// so the service can tell a gap from a quiet period (<see cref="Snapshot"/> goes into Hello and
    /// each Ping).
    /// </summary>
    internal sealed class AgentEventBuffer
    {
        private sealed class Lane
        {
            public string Name = "";
            public long Produced, Dropped, QueuedBytes;
            public int Queued;
        }

        private sealed class Record
        {
            public Envelope Envelope;
            public Lane Lane;
            public int Bytes;
        }

        private readonly string _bootId;
        private readonly int _maxRecords, _maxPayloadBytes;
        private readonly long _maxBytes;
        private readonly object _gate = new object();
        private readonly Queue<Record> _queue = new Queue<Record>();
        private readonly Dictionary<string, Lane> _lanes = new Dictionary<string, Lane>(StringComparer.Ordinal);
        private long _bytes;

        internal AgentEventBuffer(string bootId, int maxRecords, int maxPayloadBytes, int maxBytes)
        {
            if (maxRecords <= 0) throw new ArgumentOutOfRangeException(nameof(maxRecords));
            if (maxPayloadBytes <= 0) throw new ArgumentOutOfRangeException(nameof(maxPayloadBytes));
            if (maxBytes <= 0) throw new ArgumentOutOfRangeException(nameof(maxBytes));
            _bootId = bootId ?? "";
            _maxRecords = maxRecords;
            _maxPayloadBytes = maxPayloadBytes;
            _maxBytes = maxBytes;
        }

        /// <summary>
        /// Queues the event. A payload over the per-payload limit, or one that would pass the record
        /// or byte limit, is counted as dropped in its lane and refused; queued events are never
        /// evicted. The sequence number is taken before that check, so a drop leaves a gap.
        /// </summary>
        internal bool TryWrite(string name, JToken payload)
        {
            if (string.IsNullOrEmpty(name)) return false;
            JToken copy = payload?.DeepClone();
            int bytes = copy == null ? 0 : Encoding.UTF8.GetByteCount(copy.ToString(Formatting.None));
            lock (_gate)
            {
                if (!_lanes.TryGetValue(name, out var lane))
                    _lanes[name] = lane = new Lane { Name = name };
                long sequence = ++lane.Produced;
                if (bytes > _maxPayloadBytes || _queue.Count >= _maxRecords || _bytes + bytes > _maxBytes)
                {
                    lane.Dropped++;
                    return false;
                }
                var envelope = new Envelope
                {
                    Kind = EnvelopeKind.Event,
                    Id = Guid.NewGuid().ToString("N"),
                    Name = name,
                    Payload = copy,
                    EventInfo = new EventContinuityMetadata
                    {
                        BootId = _bootId,
                        Sequence = sequence,
                        CreatedAtUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                        Lane = name,
                    },
                };
                _queue.Enqueue(new Record { Envelope = envelope, Lane = lane, Bytes = bytes });
                lane.Queued++;
                lane.QueuedBytes += bytes;
                _bytes += bytes;
                return true;
            }
        }

        /// <summary>Takes the oldest queued event, if any.</summary>
        internal bool TryRead(out Envelope envelope)
        {
            lock (_gate)
            {
                if (_queue.Count == 0)
                {
                    envelope = null;
                    return false;
                }
                var record = _queue.Dequeue();
                record.Lane.Queued--;
                record.Lane.QueuedBytes -= record.Bytes;
                _bytes -= record.Bytes;
                envelope = record.Envelope;
                return true;
            }
        }

        /// <summary>The per-lane counters, lanes in name order.</summary>
        internal EventContinuitySnapshot Snapshot()
        {
            lock (_gate)
            {
                return new EventContinuitySnapshot
                {
                    BootId = _bootId,
                    Lanes = _lanes.Values
                        .OrderBy(l => l.Name, StringComparer.Ordinal)
                        .Select(l => new EventLaneSnapshot
                        {
                            Lane = l.Name,
                            Produced = l.Produced,
                            Dropped = l.Dropped,
                            Queued = l.Queued,
                            QueuedBytes = l.QueuedBytes,
                        })
                        .ToArray(),
                };
            }
        }
    }
}
