using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace CylaLix.Agent
{
    /// <summary>
    /// At game start, adds the agent's game-event sequences to the game's static data, so that
    /// remove_item, rii, banned-item removal and the live inventory wipe can take items from a
    /// player through GameEventManager on the client, without a relog:
    ///   action_rb_&lt;item&gt;                 remove the item from belt and bag (carried)
    ///   action_rb_&lt;section&gt;_&lt;item&gt;       remove the item from one section (belt, bag, equipment)
    ///   action_rb_clear_&lt;section&gt;         clear a whole section
    /// The sequences go into the game's "gameevents" static data as one XML document, handed to
    /// the game's static-data reload (<c>WorldStaticData.ReplaceXml(string name, string xml)</c>),
    /// which also sends it to the clients. When that entry point is missing, the hook stays
    /// disabled and FailureReason says why; the callers then refuse their removal.
    /// </summary>
    public static class WorldStaticDataHook
    {
        private static readonly string[] Sections = { "belt", "bag", "equipment" };

        public static volatile bool Enabled;
        public static volatile string FailureReason;

        public static string SectionActionName(string itemName, string section) => "action_rb_" + section + "_" + itemName;

        public static string ClearSectionActionName(string section) => "action_rb_clear_" + section;

        private static string CarriedActionName(string itemName) => "action_rb_" + itemName;

        private static XElement Sequence(string name, string item, string sections) =>
            new XElement("sequence", new XAttribute("name", name),
                new XElement("remove", new XAttribute("item", item), new XAttribute("sections", sections)));

        private static Type FindType(string name)
        {
            Type t = Type.GetType(name + ", Assembly-CSharp");
            if (t != null) return t;
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                try { t = a.GetType(name, false); } catch { t = null; }
                if (t != null) return t;
            }
            return null;
        }

        public static void ReplaceXmls()
        {
            Enabled = false;
            try
            {
                MethodInfo replace = FindType("WorldStaticData")?.GetMethod("ReplaceXml",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, new[] { typeof(string), typeof(string) }, null);
                if (replace == null) { FailureReason = "game static-data reload not found"; Log.Warning("[CylaLix] WorldStaticDataHook: " + FailureReason); return; }

                var names = new SortedSet<string>(StringComparer.Ordinal);
                foreach (ItemClass ic in ItemClass.list ?? Array.Empty<ItemClass>())
                {
                    string name = ic?.Name;
                    if (!string.IsNullOrEmpty(name)) names.Add(name);
                }
                var root = new XElement("sequences");
                foreach (string item in names)
                {
                    root.Add(Sequence(CarriedActionName(item), item, "belt,bag"));
                    foreach (string section in Sections) root.Add(Sequence(SectionActionName(item, section), item, section));
                }
                foreach (string section in Sections) root.Add(Sequence(ClearSectionActionName(section), "*", section));
                replace.Invoke(null, new object[] { "gameevents", new XDocument(root).ToString(SaveOptions.DisableFormatting) });

                // One name is probed, so a reload that silently dropped the document is caught.
                string probe = ClearSectionActionName("belt");
                if (!GameEventManager.GameEventSequences.ContainsKey(probe)) { FailureReason = "sequences not registered after reload"; Log.Warning("[CylaLix] WorldStaticDataHook: " + FailureReason); return; }
                FailureReason = null;
                Enabled = true;
                Log.Out("[CylaLix] WorldStaticDataHook: " + (names.Count * 4 + Sections.Length) + " game-event sequences installed for " + names.Count + " item(s).");
            }
            catch (Exception ex)
            {
                Exception inner = ex is TargetInvocationException tie && tie.InnerException != null ? tie.InnerException : ex;
                FailureReason = inner.GetType().Name + ": " + inner.Message;
                Log.Warning("[CylaLix] WorldStaticDataHook.ReplaceXmls: " + FailureReason);
            }
        }
    }
}
