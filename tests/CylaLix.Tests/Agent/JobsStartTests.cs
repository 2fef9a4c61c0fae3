using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace CylaLix.Tests.Agent
{
    /// <summary>
    /// The start and the panel link: a staged update confirmed once the panel welcomed the new version, and the agent
    /// dialling again after its panel went away. Each runs in host and panel processes of its own.
    /// </summary>
    public class JobsStartTests
    {
        [Fact]
        public void StagedUpdateIsConfirmedAfterTheHelloOnlyForTheVersionThatRuns()
        {
            string running = (string)XDocument.Load(Path.Combine(AppContext.BaseDirectory, "ModInfo.xml")).Descendants("Version").First().Attribute("value");
            string Staged(string version)
            {
                // The swap left the previous files beside the new ones and the deferred marker for the next boot.
                string data = OwnServer.NewDataFolder(null);
                string mod = Path.Combine(data, "Mods", "CylaLix");
                Directory.CreateDirectory(mod);
                File.WriteAllText(Path.Combine(mod, "ModInfo.xml.rbbak"), "<xml/>");
                File.WriteAllText(Path.Combine(mod, "Added.txt.rbabsent"), "absent-before-update\n");
                File.WriteAllText(Path.Combine(mod, ".update.deferred"), "version=" + version + "\nboots=0\n");
                return data;
            }
            using var confirmed = new OwnServer(OwnServer.Config("update-confirm"), Staged("v" + running));
            using var other = new OwnServer(OwnServer.Config("update-other"), Staged("99.9.9"));
            string mod = Path.Combine(confirmed.Data, "Mods", "CylaLix"), otherMod = Path.Combine(other.Data, "Mods", "CylaLix");

            confirmed.Host.WaitLine(l => l.Contains("v" + running + " is running for the first time"));
            confirmed.Host.WaitLine(l => l.Contains("update: confirmed — v" + running + " connected successfully."));
            Assert.False(File.Exists(Path.Combine(mod, ".update.armed")));
            Assert.Empty(Directory.GetFiles(mod, "*.rb*"));

            // A staged version that is not the one running keeps its rollback files after the hello.
            other.Host.WaitLine(l => l.Contains("running v" + running + " does not match staged v99.9.9"));
            Assert.StartsWith("version=99.9.9\nboots=1", File.ReadAllText(Path.Combine(otherMod, ".update.armed")));
            Assert.True(File.Exists(Path.Combine(otherMod, "ModInfo.xml.rbbak")));
        }

        [Fact]
        public void AgentDialsAgainWhenThePanelComesBack()
        {
            using var run = new OwnServer(OwnServer.Config("redial-key"));
            run.Welcomed();
            int from = run.Host.Lines.Count;
            run.Panel.Dispose();
            run.Host.WaitLine(l => l.Contains("Reconnecting in"), from: from);

            using var back = new StandInProcess("CylaLix.PanelStandIn.dll", "--port " + run.PanelPort);
            back.WaitLine(l => l.Contains("welcome sent"), 60);
            back.Send("world_stats");
            Assert.Contains("\"worldReady\":true", back.WaitLine(l => l.StartsWith("[panel] result world_stats ", StringComparison.Ordinal)).Replace(" ", ""));
        }
    }
}
