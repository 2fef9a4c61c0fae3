/*
 * Forwards game console output to the gateway as console_line events. Start stores the AgentClient
 * and registers OnLog with LogCallbackCompat. Stop unregisters it and clears the client. Both run
 * under _subscription so they don't interleave. OnLog reads the client through Volatile.Read,
 * drops empty lines and routine map or manager chatter, maps the log type to a three-letter level
 * and raises the event.
 */
using System;
using System.Threading;
using CylaLix.Protocol;
using UnityEngine;

namespace CylaLix.Agent
{
    /// <summary>Hooks the game's log callbacks (via <see cref="LogCallbackCompat"/>,
    /// preferring <c>Log.LogCallbacksExtended</c> and falling back to
    /// <c>Log.LogCallbacks</c>) and forwards every line out the
    /// <see cref="AgentClient"/> as a <c>console_line</c> event.</summary>
    public static class LogStreamer
    {
        private static readonly object _subscription = new object();
        private static AgentClient _client;

        public static void Start(AgentClient client)
        {
            lock (_subscription)
            {
                // Defensive: detach any leftover first (a second Start without Stop).
                LogCallbackCompat.Remove(OnLog);
                // Set before Add so the first line delivered already sees the client.
                Volatile.Write(ref _client, client);
                LogCallbackCompat.Add(OnLog);
            }
            Log.Out("[CylaLix] LogStreamer hooked Log.LogCallbacksExtended");
        }

        public static void Stop()
        {
            lock (_subscription)
            {
                LogCallbackCompat.Remove(OnLog);
                // A line already in flight may still reach OnLog after Remove; clearing the client
                // makes it return at the null check.
                Volatile.Write(ref _client, null);
            }
        }

        private static void OnLog(string formattedMessage, string plainMessage, string trace,
                                  UnityEngine.LogType type, DateTime timestamp, long uptime)
        {
            try
            {
                // Read once into a local so a concurrent Stop can't null it between the check and
                // RaiseEvent.
                AgentClient c = Volatile.Read(ref _client);
                if (c == null) return;
                if (string.IsNullOrEmpty(plainMessage)) return;

                // Noise filter only: declines to forward ordinary log lines that are
                // map/chunk progress or entity-manager spam. Warnings and errors are
                // always forwarded.
                if (type == UnityEngine.LogType.Log && IsChunkProgressNoise(plainMessage))
                    return;

                // Error and Assert share ERR; any other type, including Log, becomes INF.
                string level = type switch
                {
                    UnityEngine.LogType.Error     => "ERR",
                    UnityEngine.LogType.Assert    => "ERR",
                    UnityEngine.LogType.Warning   => "WRN",
                    UnityEngine.LogType.Exception => "EXC",
                    _                              => "INF",
                };

                // If this is an Exception log, fold the stack trace into the text.
                string text = plainMessage;
                if (type == UnityEngine.LogType.Exception && !string.IsNullOrEmpty(trace))
                    text = plainMessage + "\n" + trace.TrimEnd();

                c.RaiseEvent("console_line", new ConsoleLineEvent
                {
                    TimestampUnixMs = new DateTimeOffset(timestamp.ToUniversalTime()).ToUnixTimeMilliseconds(),
                    Level = level,
                    Text = text,
                });
            }
            catch
            {
                // Never let a buggy log hook crash the agent; a dropped line is a lot
                // better than killing the whole mod.
            }
        }

        // Map render/visit progress and repeated entity-manager lines.
        private static bool IsChunkProgressNoise(string msg)
        {
            // Ordinal prefix matches are case-sensitive, so a line starting "rendermap:" is still
            // forwarded.
            if (msg.StartsWith("RenderMap:", StringComparison.Ordinal)) return true;
            if (msg.StartsWith("Visitmap:", StringComparison.Ordinal)) return true;
            if (msg.StartsWith("VehicleManager ", StringComparison.Ordinal)) return true;
            if (msg.StartsWith("DroneManager ", StringComparison.Ordinal)) return true;
            if (msg.StartsWith("TurretTracker ", StringComparison.Ordinal)) return true;
            return false;
        }
    }
}
