/*
 * Builds XUi XML for the studio designer. StudioWindow turns a SyncPanelRequest into one window
 * element, checking the case-insensitive disabled set before each part is added.
 * SnapshotInventoryLayout fills a layout object with backpack grid sizes from windows.xml files
 * and then derives pixel sizes from them. The actions strip and the quick links both draw on one
 * filtered list of actions. Disabling an action id therefore also hides every quick link to it,
 * even when the actions strip itself is still shown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using CylaLix.Protocol;

namespace CylaLix.Agent
{
    /// <summary>
    /// Describes the backpack grid of the XUi inventory for the XUi Studio designer. The grid is
    /// read from the XUi windows files (the mod's own first, then the server's Data/Config);
    /// attributes the files do not set keep the fallback layout. Also builds the studio window of
    /// sync_panel: title, subtitle, tabs, actions, quick links, and the inventory hub and players
    /// scoreboard as labels bound to the rb_xui_* cvars the agent publishes to each player.
    /// </summary>
    public static class XuiStudioGenerator
    {
        /// <summary>
        /// Grid used when no fallback layout is passed: 10 columns by 6 rows of 75-pixel cells.
        /// Once the derived sizes are filled in, this gives 750 by 450.
        /// </summary>
        private const int DefaultColumns = 10, DefaultRows = 6, DefaultCell = 75;
        /// <summary>
        /// The window is 900 wide and ContentHeight + 100 (660) tall. The actions and quick-links
        /// strips sit at y -620 and -640, below the content area.
        /// </summary>
        private const int Width = 900, ContentHeight = 560;

        /// <summary>
        /// Public so callers can use the same name that StudioWindow writes on the window element.
        /// </summary>
        public const string WindowName = "cylalixStudio";

        /// <summary>
        /// The studio window. An element named in disabledElements (title, subtitle, tabs, actions,
        /// quickLinks, inventoryHub, playersScoreboard, or a tab or action id) is left out.
        /// </summary>
        public static XElement StudioWindow(SyncPanelRequest req)
        {
            // XuiStudio is read without a null check, so the request must carry it.
            XuiStudioConfigDto studio = req.XuiStudio;
            // A missing labels object is replaced by a default one, so every labels.* read below
            // has an object to read from.
            XuiStudioLabelsDto labels = studio.Labels ?? new XuiStudioLabelsDto();
            // Ignores case, so "Title" or "QUICKLINKS" also disable their parts. A null list
            // disables nothing.
            var off = new HashSet<string>(studio.DisabledElements ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            var window = new XElement("window", new XAttribute("name", WindowName), new XAttribute("width", Width),
                new XAttribute("height", ContentHeight + 100), new XAttribute("anchor", "CenterCenter"));
            if (!off.Contains("title")) window.Add(PanelGenerator.Label("studioTitle", studio.Title, 12, -8, Width - 24, 28, 26));
            if (!off.Contains("subtitle")) window.Add(PanelGenerator.Label("studioSubtitle", studio.Subtitle, 12, -36, Width - 24, 20, 16));
            // The background is added only when a URL is given; no entry in the disabled set
            // controls it.
            if (!string.IsNullOrEmpty(studio.BackgroundUrl)) window.Add(new XElement("texture", new XAttribute("name", "studioBackground"), new XAttribute("url", studio.BackgroundUrl)));

            // Actions are filtered once, before any strip is built: null entries and those whose
            // id is disabled are removed. The quick links below look actions up in this same list,
            // even when the "actions" strip itself is disabled.
            var actions = (studio.Actions ?? Array.Empty<XuiStudioActionDto>()).Where(a => a != null && !off.Contains(a.Id)).ToList();
            if (!off.Contains("tabs"))
            {
                // Numbering starts at 1 and advances only for tabs actually added, so skipped tabs
                // leave no gap. With tabs a, b, c and b disabled, a gets 1 and c gets 2.
                int index = 1;
                foreach (XuiStudioTabDto tab in studio.Tabs ?? Array.Empty<XuiStudioTabDto>())
                {
                    if (tab == null || off.Contains(tab.Id)) continue;
                    // An empty tab label uses labels.TabFallback.
                    XElement rect = PanelGenerator.Tab(string.IsNullOrEmpty(tab.Label) ? labels.TabFallback : tab.Label, tab.Heading, tab.Body, null, index++);
                    // A missing icon still writes an empty tab_icon attribute.
                    rect.Add(new XAttribute("tab_icon", tab.Icon ?? ""));
                    window.Add(rect);
                }
            }
            if (!off.Contains("actions"))
            {
                // With the default constants the strip is placed at "0,-620".
                var strip = new XElement("rect", new XAttribute("name", "actions"), new XAttribute("pos", "0," + -(ContentHeight + 60)));
                // Each button name is "action" followed by the action id. The loop index picks the
                // horizontal slot.
                for (int i = 0; i < actions.Count; i++) strip.Add(ActionButton("action" + actions[i].Id, actions[i], labels, i));
                window.Add(strip);
            }
            if (!off.Contains("quickLinks"))
            {
                // A quick link shows the action it names; one naming no (enabled) action is skipped.
                var strip = new XElement("rect", new XAttribute("name", "quickLinks"), new XAttribute("pos", "0," + -(ContentHeight + 80)));
                // The counter advances only when a button is added, so skipped links leave no hole
                // in the row.
                int i = 0;
                foreach (XuiStudioQuickLinkDto link in studio.QuickLinks ?? Array.Empty<XuiStudioQuickLinkDto>())
                {
                    // The id match ignores case; when two actions share an id, the first one wins.
                    XuiStudioActionDto action = link == null ? null : actions.FirstOrDefault(a => string.Equals(a.Id, link.ActionId, StringComparison.OrdinalIgnoreCase));
                    // The button name comes from link.Slot, not from the link's position. Two
                    // links with the same Slot therefore give two buttons with the same name.
                    if (action != null) strip.Add(ActionButton("quick" + link.Slot, action, labels, i++));
                }
                window.Add(strip);
            }
            // Shown only when its flag is on and "inventoryHub" is not disabled. It is anchored
            // 220 in from the right edge, at x 680, y -60.
            if (studio.InventoryHubEnabled && !off.Contains("inventoryHub"))
                window.Add(CvarLabels("inventoryHub", Width - 220, -60,
                    (req.CoinName, "rb_xui_coins"), (req.GoldName, "rb_xui_gold"), (labels.LevelColumn, "rb_xui_level"), (labels.GameStageColumn, "rb_xui_gamestage")));
            // Rows are online count, then "/" as the caption of the max-players cvar, then kills
            // and deaths. Placed at x 680, y -200, below the hub.
            if (studio.PlayersScoreboardEnabled && !off.Contains("playersScoreboard"))
                window.Add(CvarLabels("playersScoreboard", Width - 220, -200,
                    (labels.OnlineTitle, "rb_xui_online"), ("/", "rb_xui_max"), (labels.ZombieKillsColumn, "rb_xui_kills"), (labels.DeathsColumn, "rb_xui_deaths")));
            return window;
        }

        /// <summary>
        /// Buttons are 140 wide on a 150 step from x 12: index 0 at 12, index 2 at 312. Null texts
        /// become empty attributes, so every button carries the same attribute set.
        /// </summary>
        private static XElement ActionButton(string name, XuiStudioActionDto action, XuiStudioLabelsDto labels, int index) =>
            new XElement("button", new XAttribute("name", name), new XAttribute("pos", 12 + index * 150 + ",0"), new XAttribute("width", 140), new XAttribute("height", 18),
                new XAttribute("text", string.IsNullOrEmpty(action.Label) ? labels.ActionFallback ?? "" : action.Label),
                new XAttribute("tooltip", action.Description ?? ""), new XAttribute("sprite", action.Icon ?? ""),
                new XAttribute("kind", action.Kind ?? ""), new XAttribute("url", action.Url ?? ""));

        /// <summary>One label per cvar: its caption, then the value the client reads from the cvar.</summary>
        private static XElement CvarLabels(string name, int x, int y, params (string Caption, string Cvar)[] rows)
        {
            // Row i is placed 24 lower than the row before it, at y -24 * i, so a fourth row sits
            // at -72. Each label is named after its cvar.
            var rect = new XElement("rect", new XAttribute("name", name), new XAttribute("pos", x + "," + y));
            for (int i = 0; i < rows.Length; i++)
                rect.Add(PanelGenerator.Label(rows[i].Cvar, (rows[i].Caption ?? "") + " {cvar(" + rows[i].Cvar + ")}", 0, -24 * i, 208, 22, 16));
            return rect;
        }

        public static XuiStudioInventoryLayoutDto SnapshotInventoryLayout(string modFolder, bool isV3, XuiStudioInventoryLayoutDto fallback)
        {
            // A passed fallback is the very object that is updated and returned, so the caller's
            // instance changes in place.
            var layout = fallback ?? new XuiStudioInventoryLayoutDto
            {
                BackpackColumns = DefaultColumns,
                BackpackRows = DefaultRows,
                BackpackCellWidth = DefaultCell,
                BackpackCellHeight = DefaultCell,
            };
            // Candidates are tried in order, mod file first, and the loop stops at the first file
            // that has a backpack grid. A later file is read only when an earlier one is missing,
            // fails to load or has no such grid.
            foreach (string file in Candidates(modFolder))
            {
                // A load or parse failure is logged, and the next candidate is tried.
                try
                {
                    if (!File.Exists(file)) continue;
                    // Takes the first grid whose own name, or whose parent's name, contains
                    // "backpack" in any letter case.
                    XElement grid = XDocument.Load(file).Descendants("grid")
                        .FirstOrDefault(g => (g.Attribute("name")?.Value ?? "").IndexOf("backpack", StringComparison.OrdinalIgnoreCase) >= 0
                            || (g.Parent?.Attribute("name")?.Value ?? "").IndexOf("backpack", StringComparison.OrdinalIgnoreCase) >= 0);
                    if (grid == null) continue;
                    // Each attribute replaces the current value only when it parses to a positive
                    // integer.
                    layout.BackpackColumns = Int(grid, "cols", layout.BackpackColumns);
                    layout.BackpackRows = Int(grid, "rows", layout.BackpackRows);
                    layout.BackpackCellWidth = Int(grid, "cell_width", layout.BackpackCellWidth);
                    layout.BackpackCellHeight = Int(grid, "cell_height", layout.BackpackCellHeight);
                    break;
                }
                catch (Exception ex) { Log.Warning("[CylaLix] XUi Studio layout (" + file + "): " + ex.Message); }
            }
            // Derived only when not already positive: 10 columns × 75 gives 750, and 6 rows × 75
            // gives 450. A fallback that already carries these sizes keeps them, even when the
            // grid read above changed columns or cell size.
            if (layout.BackpackWidth <= 0) layout.BackpackWidth = layout.BackpackColumns * layout.BackpackCellWidth;
            if (layout.BackpackViewportHeight <= 0) layout.BackpackViewportHeight = layout.BackpackRows * layout.BackpackCellHeight;
            return layout;
        }

        /// <summary>
        /// An empty mod folder yields no candidates, so only the derived sizes can change the
        /// layout.
        /// </summary>
        private static string[] Candidates(string modFolder)
        {
            if (string.IsNullOrEmpty(modFolder)) return Array.Empty<string>();
            string serverRoot = "";
            // Any failure while resolving the server root is swallowed, and only the mod's own
            // file is tried.
            try { serverRoot = AgentInstallPaths.FromModDirectory(modFolder).ServerRoot ?? ""; } catch { }
            return new[]
            {
                Path.Combine(modFolder, "Config", "XUi", "windows.xml"),
                string.IsNullOrEmpty(serverRoot) ? "" : Path.Combine(serverRoot, "Data", "Config", "XUi", "windows.xml"),
            }.Where(p => p.Length > 0).ToArray();
        }

        /// <summary>
        /// Missing, non-numeric, zero or negative values all return the fallback.
        /// </summary>
        private static int Int(XElement e, string attr, int fallback) =>
            int.TryParse(e.Attribute(attr)?.Value, out int v) && v > 0 ? v : fallback;
    }
}
