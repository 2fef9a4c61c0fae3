// Stand-in of the game server program: its command line and stdin loop over ServerHost.
// Usage: <data folder> [--agent <agent build folder>] [-configfile=<serverconfig.xml>]
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;

namespace CylaLix.ServerStandIn
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            string dataFolder = null, agentDir = null, configFile = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--agent" && i + 1 < args.Length) agentDir = args[++i];
                else if (args[i].StartsWith("-configfile=", StringComparison.OrdinalIgnoreCase)) configFile = args[i].Substring("-configfile=".Length);
                else if (dataFolder == null) dataFolder = args[i];
            }
            if (dataFolder == null)
            {
                Console.Error.WriteLine("usage: CylaLix.ServerStandIn <data folder> [--agent <agent build folder>] [-configfile=<serverconfig.xml>]");
                return 2;
            }

            // The data folder is the server's root folder for the process, as the game folder is for the game; the
            // agent build is still taken from beside this program.
            agentDir = ServerHost.AgentBuildDir(agentDir);
            AppContext.SetData("APP_CONTEXT_BASE_DIRECTORY", Path.GetFullPath(dataFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar);
            var host = new ServerHost();
            host.Boot(dataFolder, agentDir, configFile);

            // Stdin is read on its own thread; the main thread ticks and runs each line.
            var lines = new BlockingCollection<string>();
            var reader = new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null) lines.Add(line);
                lines.CompleteAdding();
            }) { IsBackground = true, Name = "stdin" };
            reader.Start();

            while (!host.IsShutDown)
            {
                while (lines.TryTake(out string line))
                {
                    foreach (var o in host.HandleLine(line)) Console.WriteLine(o);
                    if (host.IsShutDown) break;
                }
                if (host.IsShutDown) break;
                if (lines.IsCompleted) { host.Shutdown(); break; }
                host.Tick();
                foreach (var o in host.ReceivedLines()) Console.WriteLine(o);
                Thread.Sleep(ServerHost.TickMilliseconds);
            }
            foreach (var o in host.ReceivedLines()) Console.WriteLine(o);
            Console.Out.Flush();
            // The process ends with the server, whatever threads the mods still run.
            Environment.Exit(0);
            return 0;
        }
    }
}
