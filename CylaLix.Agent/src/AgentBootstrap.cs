using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;

namespace CylaLix.Agent
{
    /// <summary>
    /// Starts the panel link at boot: loads the agent config (running the one-shot setup page when
    /// there is none yet), rolls back an interrupted self-update, builds the RPC router with the
    /// agent's handlers, and starts the WebSocket client.
    /// </summary>
    public static class AgentBootstrap
    {
        /// <summary>First port the setup page tries when serverconfig.xml names no web port.</summary>
        public const int DefaultSetupPort = 8080;

        /// <summary>
        /// Returns the started client. Without a configured service URL and agent key this blocks
        /// until the setup page has saved them, so the client can dial as soon as it returns.
        /// </summary>
        public static AgentClient Start(string modFolder, Action<CommandRouter> register, Action<string> log)
        {
            log = log ?? (_ => { });
            AgentConfig config = AgentConfig.Load(modFolder);
            DllUpdateManager.CheckAndRecoverOnBoot(modFolder);

            var router = new CommandRouter(log);
            register?.Invoke(router);

            if (!config.IsConfigured)
                config = RunSetup(modFolder, log);

            string dataDir = CylaLixPaths.DataDir(modFolder);
            var client = new AgentClient(
                config.ServiceUrl.Trim().TrimEnd('/'),
                config.AgentKey.Trim(),
                ReadVersion(modFolder),
                Environment.MachineName,
                router,
                log,
                modFolder,
                config.Location,
                Path.Combine(dataDir, "audit-journal", "v1"),
                Path.Combine(dataDir, "bloodmoon-journal", "v1"));
            client.Start();
            log("Agent link started for " + config.ServiceUrl + " (config: " + (config.Location.Length > 0 ? config.Location : "unsaved") + ")");
            return client;
        }

        /// <summary>
        /// Serves the setup page on the first free port from the server's web port upward, skipping
        /// the ports serverconfig.xml reserves, until a valid form has been saved.
        /// </summary>
        private static AgentConfig RunSetup(string modFolder, Action<string> log)
        {
            log("No agent config found — starting the setup page.");
            var ports = ServerConfigPorts.Read(log);
            int preferred = ports.WebPort > 0 ? ports.WebPort : DefaultSetupPort;
            var setup = new SetupServer(modFolder, log);
            AgentConfig saved = setup.RunAsync(preferred, ports.Reserved, CancellationToken.None).GetAwaiter().GetResult();
            log("Setup saved (" + saved.Location + ").");
            return saved;
        }

        /// <summary>The Version value of ModInfo.xml in the mod folder; "0.0.0" when unreadable.</summary>
        private static string ReadVersion(string modFolder)
        {
            try
            {
                var doc = XDocument.Load(Path.Combine(modFolder ?? "", "ModInfo.xml"));
                string value = doc.Descendants("Version").Select(e => (string)e.Attribute("value")).FirstOrDefault();
                if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
            }
            catch { }
            return "0.0.0";
        }
    }
}
