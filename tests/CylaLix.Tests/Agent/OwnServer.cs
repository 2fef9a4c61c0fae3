using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CylaLix.Tests.Agent
{
    /// <summary>
    /// A panel stand-in process and a host process pointed at it, in a data folder of their own: for jobs that end,
    /// restart or reconfigure a whole server and so cannot run on the shared one.
    /// </summary>
    internal sealed class OwnServer : IDisposable
    {
        /// <summary>
        /// Panel stays null when the server is built with panel set to false.
        /// </summary>
        public readonly StandInProcess Panel, Host;
        /// <summary>
        /// Field initializers run before the constructor body, so the port is already chosen when
        /// configFor receives it.
        /// </summary>
        public readonly int PanelPort = FreePort();
        public readonly string Data;

        public OwnServer(Func<int, JObject> configFor = null, string data = null, bool panel = true, string downloads = null, string hostArgs = "", IDictionary<string, string> env = null)
        {
            // A caller-supplied folder is reused as is, and Dispose still deletes it.
            Data = data ??= NewDataFolder(null);
            string saved = Path.Combine(data, "UserData", "Saves", "cylalix.json");
            // A configFor result overwrites any saved config. Without one, a panel-less host must
            // find a cylalix.json already in the folder.
            if (configFor != null) File.WriteAllText(saved, configFor(PanelPort).ToString());
            else if (!panel && !File.Exists(saved)) throw new ArgumentException("a host without a panel needs a config");
            if (panel) Panel = new StandInProcess("CylaLix.PanelStandIn.dll", "--port " + PanelPort + (downloads != null ? " --downloads \"" + downloads + "\"" : ""), env);
            if (panel) Panel.WaitLine(l => l.Contains("listening on"));
            Host = new StandInProcess("CylaLix.ServerStandIn.dll", "\"" + data + "\" --agent \"" + AppContext.BaseDirectory.TrimEnd('/') + "\" " + hostArgs, env);
        }

        /// <summary>An agent config pointing at the panel's port, with the given key.</summary>
        public static Func<int, JObject> Config(string key) => port => new JObject { ["serviceUrl"] = "http://127.0.0.1:" + port, ["agentKey"] = key };

        public static string NewDataFolder(JObject config)
        {
            string data = Path.Combine(Path.GetTempPath(), "cylalix-own-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(data, "UserData", "Saves"));
            if (config != null) File.WriteAllText(Path.Combine(data, "UserData", "Saves", "cylalix.json"), config.ToString());
            return data;
        }

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>Waits until the panel stand-in has welcomed the agent.</summary>
        public void Welcomed() => Panel.WaitLine(l => l.Contains("welcome sent"));

        /// <summary>Sends an RPC line to the panel stand-in and returns the text after "result name ".</summary>
        private string Send(string name, JObject payload)
        {
            // The line count is taken before sending, so an older result line for the same RPC
            // cannot be matched.
            int from = Panel.Lines.Count;
            Panel.Send(name + (payload != null ? " " + payload.ToString(Newtonsoft.Json.Formatting.None) : ""));
            string prefix = "[panel] result " + name + " ";
            // The prefix ends in a space, so a result for an RPC whose name merely starts with
            // this one is not taken.
            string line = Panel.WaitLine(x => x.StartsWith(prefix, StringComparison.Ordinal), from: from);
            return line.Substring(prefix.Length);
        }

        public JToken Rpc(string name, JObject payload = null)
        {
            string rest = Send(name, payload);
            // An error result fails the test with the result text as message; anything else must
            // parse as JSON.
            Assert.False(rest.StartsWith("error ", StringComparison.Ordinal), rest);
            return JToken.Parse(rest);
        }

        public string RpcError(string name, JObject payload = null)
        {
            string rest = Send(name, payload);
            Assert.True(rest.StartsWith("error ", StringComparison.Ordinal), rest);
            // Returns the text between "error " (6 characters) and the first colon, so "error
            // busy: later" gives "busy". A result with no colon after that point makes Substring
            // throw.
            return rest.Substring(6, rest.IndexOf(':') - 6);
        }

        public void Dispose()
        {
            Host?.Dispose();
            Panel?.Dispose();
            // A failed delete, such as one hitting a file still held open, is ignored.
            try { Directory.Delete(Data, true); } catch { }
        }
    }

    /// <summary>One stand-in program run with dotnet; its output lines are kept in order.</summary>
    internal sealed class StandInProcess : IDisposable
    {
        private readonly Process _process;
        private readonly List<string> _lines = new List<string>();

        public StandInProcess(string dll, string args, IDictionary<string, string> env = null)
        {
            // DOTNET_HOST_PATH is used when set, so the child runs on the same dotnet as the
            // tests; otherwise "dotnet" is resolved from PATH.
            var psi = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet",
                "\"" + Path.Combine(AppContext.BaseDirectory, dll) + "\" " + args)
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
            };
            // Given entries override variables the child would inherit.
            foreach (var kv in env ?? new Dictionary<string, string>()) psi.Environment[kv.Key] = kv.Value;
            _process = new Process { StartInfo = psi };
            // Standard output and error feed one list under one lock. Their lines interleave in
            // the order the handlers run.
            _process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
            _process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
            _process.Start();
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        /// <summary>
        /// A copy is returned, so callers can enumerate it while new output arrives.
        /// </summary>
        public IReadOnlyList<string> Lines { get { lock (_lines) return _lines.ToArray(); } }

        public void Send(string line)
        {
            _process.StandardInput.WriteLine(line);
            // Flushing makes the line reach the child at once instead of sitting in the buffer.
            _process.StandardInput.Flush();
        }

        /// <summary>Waits for an output line at or after index <paramref name="from"/> that matches; returns it.</summary>
        public string WaitLine(Func<string, bool> match, int seconds = 30, int from = 0)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < until)
            {
                // Polls a fresh snapshot every 50 ms. Lines before from are skipped.
                var found = Lines.Skip(from).FirstOrDefault(match);
                if (found != null) return found;
                Thread.Sleep(50);
            }
            // The last 80 output lines go into the message to show what the process printed
            // instead.
            throw new TimeoutException("no matching line; output:\n" + string.Join("\n", Lines.TakeLast(80)));
        }

        /// <summary>
        /// Returns false if the process is still running after the given seconds.
        /// </summary>
        public bool WaitExit(int seconds) => _process.WaitForExit(seconds * 1000);
        public int ExitCode => _process.ExitCode;

        public void Dispose()
        {
            // Kill(true) ends the whole process tree. Errors, such as the process exiting between
            // the check and the kill, are ignored.
            try { if (!_process.HasExited) _process.Kill(true); } catch { }
            _process.Dispose();
        }
    }
}
