/*
 * Hooks the game log's extended callback and forwards each non-empty message to the current
 * AgentClient as a console_line event with a three-letter level. Exception messages also carry
 * their stack trace. Start and Stop swap the subscription and the client under one lock, and OnLog
 * reads the client with a volatile read so it can run on whatever thread logs.
 */
using System;
using System.Threading;
using UnityEngine;
using CylaLix.Protocol;

namespace CylaLix.Agent
{
    public static class LogStreamer
    {
        private static AgentClient _client;
        private static readonly object _subscription = new object();

        public static void Start(AgentClient client)
        {
            lock (_subscription)
            {
                // Unsubscribing first keeps a repeated Start from attaching OnLog twice.
                Log.LogCallbacksExtended -= OnLog;
                Volatile.Write(ref _client, client);
                Log.LogCallbacksExtended += OnLog;
            }
            Log.Out("[CylaLix] LogStreamer hooked Log.LogCallbacksExtended");
        }

        public static void Stop()
        {
            lock (_subscription)
            {
                Log.LogCallbacksExtended -= OnLog;
                // Any callback that reads the client after this sees null and returns without
                // sending.
                Volatile.Write(ref _client, null);
            }
        }

        private static void OnLog(string formattedMessage, string plainMessage, string trace, LogType type, DateTime timestamp, long uptime)
        {
            try
            {
                AgentClient client = Volatile.Read(ref _client);
                if (client == null) return;
                if (string.IsNullOrEmpty(plainMessage)) return;

                // Suppress chunk-generation progress lines (RenderMap, Visitmap, manager counts)
                // that would otherwise flood the console stream.
                if (type == LogType.Log && IsChunkProgressNoise(plainMessage)) return;

                // Error and Assert map to ERR, Warning to WRN, Exception to EXC, and everything
                // else to INF.
                string level = type == LogType.Error || type == LogType.Assert ? "ERR"
                    : type == LogType.Warning ? "WRN"
                    : type == LogType.Exception ? "EXC"
                    : "INF";

                string payload = plainMessage;
                // Only exceptions get the trace appended; TrimEnd(null) strips trailing whitespace
                // from it first.
                if (type == LogType.Exception && !string.IsNullOrEmpty(trace))
                    payload = plainMessage + "\n" + trace.TrimEnd(null);

                // The event timestamp is the log entry's time converted to UTC and expressed as
                // Unix milliseconds.
                client.RaiseEvent("console_line", new ConsoleLineEvent
                {
                    TimestampUnixMs = new DateTimeOffset(timestamp.ToUniversalTime()).ToUnixTimeMilliseconds(),
                    Level = level,
                    Text = payload,
                });
            }
            catch
            {
                // never let logging infrastructure break the game
            }
        }

        /// <summary>
        /// Matching is ordinal and case-sensitive on the start of the message. For example,
        /// "VehicleManager saved 3" is dropped, but "vehiclemanager saved 3" and "VehicleManagerX"
        /// are kept.
        /// </summary>
        private static bool IsChunkProgressNoise(string msg)
        {
            if (msg.StartsWith("RenderMap:", StringComparison.Ordinal)) return true;
            if (msg.StartsWith("Visitmap:", StringComparison.Ordinal)) return true;
            if (msg.StartsWith("VehicleManager ", StringComparison.Ordinal)) return true;
            if (msg.StartsWith("DroneManager ", StringComparison.Ordinal)) return true;
            if (msg.StartsWith("TurretTracker ", StringComparison.Ordinal)) return true;
            return false;
        }
    }
}
