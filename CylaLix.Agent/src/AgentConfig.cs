using System;
using System.Collections.Generic;
using System.IO;
using CylaLix.Protocol;
using Newtonsoft.Json;

namespace CylaLix.Agent
{
    /// <summary>
    /// The agent's link settings, kept in <c>cylalix.json</c>. A new setup saves
    /// <c>Saves/cylalix.json</c> in the server's user-data folder, with the server-root
    /// <c>cylalix.json</c> as a fallback. Older installs kept the file in the old
    /// <c>CylaLixData</c> folder, in the mod folder, or in the data-folder mirror; those are still
    /// read, and a loaded file is saved back where it was found.
    /// </summary>
    public sealed class AgentConfig
    {
        public const string FileName = "cylalix.json";

        [JsonProperty("serviceUrl")] public string ServiceUrl { get; set; } = "";
        [JsonProperty("agentKey")] public string AgentKey { get; set; } = "";
        [JsonProperty("autoUpdate")] public bool AutoUpdate { get; set; }

        /// <summary>Both the service URL and the agent key are set.</summary>
        [JsonIgnore]
        public bool IsConfigured => !string.IsNullOrWhiteSpace(ServiceUrl) && !string.IsNullOrWhiteSpace(AgentKey);

        /// <summary>Where the file was loaded from or saved to, as an <see cref="AgentConfigLocations"/> tag; empty when none.</summary>
        [JsonIgnore] public string Location { get; private set; } = "";
        [JsonIgnore] public string FilePath { get; private set; } = "";

        /// <summary>
        /// The first candidate file that parses wins. Never null: with no readable file the
        /// result is an empty, unconfigured config.
        /// </summary>
        public static AgentConfig Load(string modFolder)
        {
            foreach (var (location, path) in Candidates(modFolder))
            {
                try
                {
                    if (string.IsNullOrEmpty(path) || !File.Exists(path)) continue;
                    var cfg = JsonConvert.DeserializeObject<AgentConfig>(File.ReadAllText(path));
                    if (cfg == null) continue;
                    cfg.ServiceUrl = cfg.ServiceUrl ?? "";
                    cfg.AgentKey = cfg.AgentKey ?? "";
                    cfg.Location = location;
                    cfg.FilePath = path;
                    return cfg;
                }
                catch (Exception ex) { Log.Warning("[CylaLix] agent config load (" + path + "): " + ex.Message); }
            }
            return new AgentConfig();
        }

        /// <summary>
        /// Saves to the loaded file; a config that came from no file goes to
        /// <c>Saves/cylalix.json</c>, or to the server-root file when that cannot be written.
        /// Throws when no location could be written.
        /// </summary>
        public void Save(string modFolder)
        {
            string json = JsonConvert.SerializeObject(this, Formatting.Indented);
            var targets = new List<(string location, string path)>();
            if (!string.IsNullOrEmpty(FilePath)) targets.Add((Location, FilePath));
            else
            {
                string saves = SavesPath();
                if (saves != null) targets.Add((AgentConfigLocations.Saves, saves));
                targets.Add((AgentConfigLocations.ServerRoot, ServerRootPath(modFolder)));
            }
            Exception last = null;
            foreach (var (location, path) in targets)
            {
                try
                {
                    string dir = Path.GetDirectoryName(path);
                    if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                    string temp = path + ".tmp";
                    File.WriteAllText(temp, json);
                    File.Move(temp, path, true);
                    Location = location;
                    FilePath = path;
                    return;
                }
                catch (Exception ex)
                {
                    last = ex;
                    Log.Warning("[CylaLix] agent config save (" + path + "): " + ex.Message);
                }
            }
            throw new IOException("The agent config could not be saved.", last);
        }

        private static IEnumerable<(string location, string path)> Candidates(string modFolder)
        {
            string saves = SavesPath();
            if (saves != null) yield return (AgentConfigLocations.Saves, saves);
            yield return (AgentConfigLocations.ServerRoot, ServerRootPath(modFolder));
            yield return (AgentConfigLocations.LegacyCylaLixData, CylaLixPaths.LegacyServerRootFile(modFolder, FileName));
            yield return (AgentConfigLocations.LegacyModFolder, Path.Combine(AgentInstallPaths.FromModDirectory(modFolder).ModDirectory, FileName));
            yield return (AgentConfigLocations.LegacyBackup, CylaLixPaths.DataFile(modFolder, FileName));
        }

        private static string SavesPath()
        {
            try
            {
                string userData = GameIO.GetUserGameDataDir();
                if (!string.IsNullOrEmpty(userData)) return Path.Combine(Path.GetFullPath(userData), "Saves", FileName);
            }
            catch { }
            return null;
        }

        private static string ServerRootPath(string modFolder)
        {
            return Path.Combine(AgentInstallPaths.FromModDirectory(modFolder).ServerRoot, FileName);
        }
    }
}
