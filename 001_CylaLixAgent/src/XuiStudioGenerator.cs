using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using CylaLix.Protocol;

namespace CylaLix.Agent
{
    /// <summary>
    /// Describes the backpack grid of the XUi inventory for the XUi Studio designer. The grid is
    /// read from the XUi windows files (the mod's own first, then the server's Data/Config);
    /// attributes the files do not set keep the fallback layout.
    /// </summary>
    public static class XuiStudioGenerator
    {
        private const int DefaultColumns = 10, DefaultRows = 6, DefaultCell = 75;

        public static XuiStudioInventoryLayoutDto SnapshotInventoryLayout(string modFolder, bool isV3, XuiStudioInventoryLayoutDto fallback)
        {
            var layout = fallback ?? new XuiStudioInventoryLayoutDto
            {
                BackpackColumns = DefaultColumns,
                BackpackRows = DefaultRows,
                BackpackCellWidth = DefaultCell,
                BackpackCellHeight = DefaultCell,
            };
            foreach (string file in Candidates(modFolder))
            {
                try
                {
                    if (!File.Exists(file)) continue;
                    XElement grid = XDocument.Load(file).Descendants("grid")
                        .FirstOrDefault(g => (g.Attribute("name")?.Value ?? "").IndexOf("backpack", StringComparison.OrdinalIgnoreCase) >= 0
                            || (g.Parent?.Attribute("name")?.Value ?? "").IndexOf("backpack", StringComparison.OrdinalIgnoreCase) >= 0);
                    if (grid == null) continue;
                    layout.BackpackColumns = Int(grid, "cols", layout.BackpackColumns);
                    layout.BackpackRows = Int(grid, "rows", layout.BackpackRows);
                    layout.BackpackCellWidth = Int(grid, "cell_width", layout.BackpackCellWidth);
                    layout.BackpackCellHeight = Int(grid, "cell_height", layout.BackpackCellHeight);
                    break;
                }
                catch (Exception ex) { Log.Warning("[CylaLix] XUi Studio layout (" + file + "): " + ex.Message); }
            }
            if (layout.BackpackWidth <= 0) layout.BackpackWidth = layout.BackpackColumns * layout.BackpackCellWidth;
            if (layout.BackpackViewportHeight <= 0) layout.BackpackViewportHeight = layout.BackpackRows * layout.BackpackCellHeight;
            return layout;
        }

        private static string[] Candidates(string modFolder)
        {
            if (string.IsNullOrEmpty(modFolder)) return Array.Empty<string>();
            string serverRoot = "";
            try { serverRoot = AgentInstallPaths.FromModDirectory(modFolder).ServerRoot ?? ""; } catch { }
            return new[]
            {
                Path.Combine(modFolder, "Config", "XUi", "windows.xml"),
                string.IsNullOrEmpty(serverRoot) ? "" : Path.Combine(serverRoot, "Data", "Config", "XUi", "windows.xml"),
            }.Where(p => p.Length > 0).ToArray();
        }

        private static int Int(XElement e, string attr, int fallback) =>
            int.TryParse(e.Attribute(attr)?.Value, out int v) && v > 0 ? v : fallback;
    }
}
