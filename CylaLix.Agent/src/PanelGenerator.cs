using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using CylaLix.Protocol;

namespace CylaLix.Agent
{
    /// <summary>
    /// Writes the in-game panel windows (Config/XUi/windows.xml in the mod folder) from the panel
    /// settings of sync_panel: header, the welcome, commands and links tabs, one
    /// <c>customlink&lt;id&gt;</c> window per link command, and the XUi Studio window when the
    /// studio is enabled (<see cref="XuiStudioGenerator.StudioWindow"/>). The game reads the mod's XUi files
    /// only at boot, so the windows present then are the only ones a client can open
    /// (<see cref="BootWindowNames"/>, <see cref="BootLinkWindowIds"/>); new ones need a restart. Also applies the Bazaar crate
    /// policy of sync_market_policy.
    /// </summary>
    public static class PanelGenerator
    {
        private const int PanelWidth = 900;
        private const int ContentHeight = 560;

        private static string _modFolder;
        private static readonly object _sync = new object();

        /// <summary>Ids N of the customlinkN windows that were in windows.xml at boot.</summary>
        public static ICollection<string> BootLinkWindowIds { get; private set; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Names of the windows that were in windows.xml at boot.</summary>
        public static ICollection<string> BootWindowNames { get; private set; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private static string XuiPath => Path.Combine(_modFolder ?? AgentMod.ResolveModFolder(), "Config", "XUi", "windows.xml");

        public static void Initialize(string modFolder)
        {
            _modFolder = modFolder;
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (File.Exists(XuiPath))
                    foreach (XElement w in XDocument.Load(XuiPath).Descendants("window"))
                    {
                        names.Add(w.Attribute("name")?.Value ?? "");
                        Match m = Regex.Match(w.Attribute("name")?.Value ?? "", "^customlink(\\d+)$", RegexOptions.IgnoreCase);
                        if (m.Success) ids.Add(m.Groups[1].Value);
                    }
            }
            catch (Exception ex) { Log.Warning("[CylaLix] PanelGenerator boot read: " + ex.Message); }
            BootLinkWindowIds = ids;
            BootWindowNames = names;
        }

        /// <summary>
        /// Regenerates windows.xml. RestartRequired is set when any window written is new since boot.
        /// Status is "restart_required" when a link window is new since boot, "disabled" when the
        /// panel is switched off (the file then holds no panel or link windows; the studio window is
        /// written whenever the studio is enabled).
        /// </summary>
        public static SyncPanelResponse Apply(SyncPanelRequest req)
        {
            req = req ?? new SyncPanelRequest();
            var resp = new SyncPanelResponse { XuiPath = XuiPath };
            try
            {
                var root = new XElement("windows");
                if (req.PanelEnabled)
                {
                    root.Add(PanelWindow(req));
                    foreach (PanelLinkCommandDto link in req.LinkCommands ?? Array.Empty<PanelLinkCommandDto>())
                        if (link != null) root.Add(LinkWindow(link));
                }
                if (req.XuiStudio?.Enabled == true) root.Add(XuiStudioGenerator.StudioWindow(req));
                string xml = new XDocument(root).ToString();
                lock (_sync)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(XuiPath));
                    string temp = XuiPath + ".tmp";
                    File.WriteAllText(temp, xml, new UTF8Encoding(false));
                    File.Copy(temp, XuiPath, true);
                    File.Delete(temp);
                }
                bool newWindow = (req.LinkCommands ?? Array.Empty<PanelLinkCommandDto>())
                    .Any(l => l != null && !BootLinkWindowIds.Contains(l.Id.ToString()));
                resp.Ok = true;
                resp.Status = !req.PanelEnabled ? "disabled" : newWindow ? "restart_required" : "ok";
                resp.RestartRequired = root.Elements("window").Any(w => !BootWindowNames.Contains((string)w.Attribute("name")));
                resp.StudioApplied = req.XuiStudio?.Enabled == true;
                resp.ItemsWritten = root.Elements("window").Count();
                Log.Out("[CylaLix] Panel XUi written: " + XuiPath + " (" + resp.Status + ")");
            }
            catch (Exception ex)
            {
                resp.Ok = false;
                resp.Status = "write_failed";
                Log.Warning("[CylaLix] PanelGenerator.Apply: " + ex.Message);
            }
            return resp;
        }

        internal static XElement Label(string name, string text, int x, int y, int width, int height, int font) =>
            new XElement("label", new XAttribute("name", name), new XAttribute("depth", "3"), new XAttribute("pos", x + "," + y),
                new XAttribute("width", width), new XAttribute("height", height), new XAttribute("font_size", font),
                new XAttribute("text", text ?? ""), new XAttribute("color", "[white]"));

        internal static XElement Tab(string name, string title, string content, string contentRight, int index)
        {
            var tab = new XElement("rect", new XAttribute("name", "content" + index), new XAttribute("tab_key", "btnTab" + index),
                new XAttribute("pos", "0,-60"), new XAttribute("width", PanelWidth), new XAttribute("height", ContentHeight),
                new XAttribute("tab_name", name ?? ""),
                Label("title" + index, title, 12, -12, PanelWidth - 24, 30, 22),
                Label("text" + index, content, 12, -50, string.IsNullOrEmpty(contentRight) ? PanelWidth - 24 : PanelWidth / 2 - 18, ContentHeight - 60, 16));
            if (!string.IsNullOrEmpty(contentRight))
                tab.Add(Label("textRight" + index, contentRight, PanelWidth / 2 + 6, -50, PanelWidth / 2 - 18, ContentHeight - 60, 16));
            return tab;
        }

        private static XElement PanelWindow(SyncPanelRequest req)
        {
            var window = new XElement("window", new XAttribute("name", "cylalixPanel"), new XAttribute("width", PanelWidth),
                new XAttribute("height", ContentHeight + 60), new XAttribute("anchor", "CenterCenter"),
                Label("headerTitle", req.HeaderTitle, 12, -8, PanelWidth - 24, 28, 26),
                Label("headerMotto", req.HeaderMotto, 12, -36, PanelWidth - 24, 20, 16),
                Tab(req.Tab1Name, req.Tab1Title, req.Tab1Content, null, 1),
                Tab(req.Tab2Name, req.Tab2Title, req.Tab2Content, req.Tab2ContentRight, 2),
                Tab(req.Tab4Name, req.Tab4Title, req.Tab4Content, null, 4));
            if (!string.IsNullOrEmpty(req.AccentColor)) window.Add(new XAttribute("accent_color", req.AccentColor));
            if (!string.IsNullOrEmpty(req.HeaderLogoUrl)) window.Add(new XElement("texture", new XAttribute("name", "headerLogo"), new XAttribute("url", req.HeaderLogoUrl)));
            // The links tab markup is built by PanelLinksRenderer as text; it is parsed into the
            // window so the file stays one well-formed document.
            string links = PanelLinksRenderer.Render(req, PanelWidth, ContentHeight, "[black]", "0,0,0,200", string.IsNullOrEmpty(req.AccentColor) ? "[white]" : req.AccentColor, "0,0,0,120", key => AgentMessages.T(key, null));
            window.Add(XElement.Parse(links));
            return window;
        }

        private static XElement LinkWindow(PanelLinkCommandDto link) =>
            new XElement("window", new XAttribute("name", "customlink" + link.Id), new XAttribute("width", 420), new XAttribute("height", 180),
                new XAttribute("anchor", "CenterCenter"), new XAttribute("trigger", link.Trigger ?? ""),
                Label("title", link.Title, 12, -12, 396, 30, 22),
                Label("sub", link.Sub, 12, -50, 396, 60, 16),
                new XElement("sprite", new XAttribute("name", "icon"), new XAttribute("sprite", link.Sprite ?? "")),
                new XElement("button", new XAttribute("name", "btnOpen"), new XAttribute("url", link.Url ?? "")));

        /// <summary>Sets the Bazaar crate rules (claim and access modes, item name and description).</summary>
        public static object ApplyMarketPolicy(SyncMarketPolicyRequest req)
        {
            MarketCratePolicy.Set(req);
            Log.Out("[CylaLix] Market policy: claim=" + MarketCratePolicy.ClaimMode + " access=" + MarketCratePolicy.AccessMode);
            return new { ok = true, claimMode = MarketCratePolicy.ClaimMode, accessMode = MarketCratePolicy.AccessMode };
        }
    }
}
