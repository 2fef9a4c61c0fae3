using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CylaLix.Protocol;
using Newtonsoft.Json.Linq;
using Panel = CylaLix.PanelStandIn.Program;

namespace CylaLix.Tests.Agent
{
    /// <summary>
    /// One stand-in server per test run, started as the program starts: the panel stand-in listens,
    /// the agent's config points at it, and the host boots the agent from its mod folder on a main
    /// thread of its own that ticks the main loop, as a server does. Tests hand work to that thread.
    /// </summary>
    public static class AgentServer
    {
        private static readonly object Gate = new object();
        private static readonly BlockingCollection<Action> Work = new BlockingCollection<Action>();
        private static CylaLix.ServerStandIn.ServerHost _host;
        private static Thread _main;

        public static string DataFolder { get; private set; }
        public static int Port { get; private set; }

        public static CylaLix.ServerStandIn.ServerHost Host { get { Ensure(); return _host; } }

        private static void Ensure()
        {
            lock (Gate)
            {
                if (_host != null) return;
                DataFolder = Path.Combine(Path.GetTempPath(), "cylalix-tests-" + Guid.NewGuid().ToString("N"));
                Port = OwnServer.FreePort();
                Directory.CreateDirectory(Path.Combine(DataFolder, "downloads"));
                Panel.Start(Port, Path.Combine(DataFolder, "downloads"));
                string saves = Path.Combine(DataFolder, "UserData", "Saves");
                Directory.CreateDirectory(saves);
                File.WriteAllText(Path.Combine(saves, "cylalix.json"),
                    new JObject { ["serviceUrl"] = "http://127.0.0.1:" + Port, ["agentKey"] = "test-agent-key" }.ToString());
                var booted = new ManualResetEventSlim();
                Exception failure = null;
                _main = new Thread(() =>
                {
                    var host = new CylaLix.ServerStandIn.ServerHost();
                    try { host.Boot(DataFolder, AppContext.BaseDirectory); _host = host; }
                    catch (Exception e) { failure = e; }
                    booted.Set();
                    if (failure != null) return;
                    while (!host.IsShutDown)
                    {
                        host.Tick();
                        while (Work.TryTake(out var job, 0)) job();
                        Thread.Sleep(CylaLix.ServerStandIn.ServerHost.TickMilliseconds);
                    }
                }) { IsBackground = true, Name = "stand-in main thread" };
                _main.Start();
                booted.Wait();
                if (failure != null) throw new InvalidOperationException("host boot failed", failure);
                WaitFor(() => Panel.Current != null, TimeSpan.FromSeconds(30), "agent welcomed by the panel stand-in");
            }
        }

        /// <summary>Runs <paramref name="job"/> on the server's main thread and returns its result.</summary>
        public static T OnMain<T>(Func<T> job)
        {
            Ensure();
            var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            Work.Add(() => { try { done.SetResult(job()); } catch (Exception e) { done.SetException(e); } });
            return done.Task.GetAwaiter().GetResult();
        }

        public static void OnMain(Action job) => OnMain(() => { job(); return 0; });

        /// <summary>A server console line, as typed on the host's console.</summary>
        public static List<string> Console(string line) => OnMain(() => _host.Console(line));

        /// <summary>An RPC sent by the panel stand-in; returns the agent's result envelope.</summary>
        public static Envelope Call(string name, object payload = null)
        {
            Ensure();
            var task = Panel.Current.CallAsync(name, payload == null ? null : payload as JToken ?? JToken.FromObject(payload));
            if (!task.Wait(TimeSpan.FromSeconds(60))) throw new TimeoutException("no result for " + name);
            return task.Result;
        }

        /// <summary>The result payload of a successful RPC.</summary>
        public static JToken Rpc(string name, object payload = null)
        {
            var env = Call(name, payload);
            if (env.Error != null) throw new InvalidOperationException(name + ": " + env.Error.Code + " " + env.Error.Message);
            return env.Payload;
        }

        /// <summary>Waits for an event of that name, sent after <paramref name="since"/> events, that matches.</summary>
        public static Envelope WaitEvent(string name, int since, Func<JToken, bool> match = null, int seconds = 15)
        {
            Envelope found = null;
            WaitFor(() => (found = Panel.Events.Skip(since).FirstOrDefault(e => e.Name == name && (match == null || match(e.Payload)))) != null,
                TimeSpan.FromSeconds(seconds), "event " + name);
            return found;
        }

        public static int EventCount { get { Ensure(); return Panel.Events.Count; } }

        public static void WaitFor(Func<bool> condition, TimeSpan timeout, string what)
        {
            var until = DateTime.UtcNow + timeout;
            while (!condition())
            {
                if (DateTime.UtcNow > until) throw new TimeoutException("timed out waiting for " + what);
                Thread.Sleep(50);
            }
        }
    }
}
