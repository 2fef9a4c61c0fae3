using System;
using System.IO;

namespace CylaLix.Agent
{
    /// <summary>
    /// Resolve the serverconfig.xml that the running game actually loaded.
    ///
    /// The config path is often not passed on the command line (for example
    /// when AMP starts the dedicated server with serverconfig.xml in its
    /// working directory). This helper first looks for a
    /// <c>-configfile</c>/<c>--configfile</c> launch argument, then probes a
    /// narrow set of well-known locations.
    /// </summary>
    public static class ConfigFileArg
    {
        /// <summary>
        /// Path stays null and Source stays "none" when neither the launch arguments nor the probes
        /// find a file.
        /// </summary>
        public sealed class Resolved
        {
            /// <summary>Resolved path, or null if nothing was found.</summary>
            public string Path;

            /// <summary>Human-readable description of where the path came from.</summary>
            public string Source = "none";
        }

        // Accepts both `-configfile=/p` (one arg) and `-configfile /p` (two args),
        // with one or two leading dashes, matched case-insensitively. Args are
        // scanned left to right; the first value naming an existing file wins.
        public static Resolved Resolve()
        {
            var r = new Resolved();
            try
            {
                string[] args;
                // If the command line can't be read, the launch-argument scan is skipped and the
                // fixed probes still run.
                try { args = Environment.GetCommandLineArgs(); }
                catch { args = Array.Empty<string>(); }

                for (int i = 0; i < args.Length; i++)
                {
                    // Null entries are treated as empty strings so the StartsWith checks cannot
                    // throw.
                    string raw = args[i] ?? "";
                    // -configfile=/path OR --configfile=/path  (single arg)
                    foreach (var p in new[] { "-configfile=", "--configfile=" })
                    {
                        if (raw.StartsWith(p, StringComparison.OrdinalIgnoreCase))
                        {
                            // Quotes left over from the launcher are stripped before the existence
                            // check, so -configfile="/a b.xml" resolves to /a b.xml.
                            string v = raw.Substring(p.Length).Trim('"', '\'').Trim();
                            // A value naming a missing file is skipped rather than returned, and
                            // scanning goes on to later arguments.
                            if (!string.IsNullOrEmpty(v) && File.Exists(v))
                            {
                                r.Path = v;
                                r.Source = "launch-arg=" + p.TrimStart('-') + "...";
                                return r;
                            }
                        }
                    }
                    // -configfile /path  (separate args)
                    if (string.Equals(raw, "-configfile", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(raw, "--configfile", StringComparison.OrdinalIgnoreCase))
                    {
                        // A trailing -configfile with no following argument is ignored.
                        if (i + 1 < args.Length)
                        {
                            string v = args[i + 1].Trim('"', '\'').Trim();
                            if (!string.IsNullOrEmpty(v) && File.Exists(v))
                            {
                                r.Path = v;
                                // Source records the flag name without dashes plus "<next>", for
                                // example "launch-arg=configfile <next>".
                                r.Source = "launch-arg=" + raw.TrimStart('-') + " <next>";
                                return r;
                            }
                        }
                    }
                }
            }
            catch { /* never block the loader */ }

            // Last resort: a fixed list of direct paths (no directory enumeration):
            // beside the loader DLL, one directory up, and the standard AMP layouts.
            foreach (var loose in new[] {
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "serverconfig.xml"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "serverconfig.xml"),
                "/AMP/seven-days-to-die/294420/serverconfig.xml",
                "/AMP/seven-days-to-die/serverconfig.xml",
            })
            {
                // Each probe has its own catch, so a path that throws does not stop the later
                // probes; the relative "..", probe is normalised to an absolute path.
                try { if (File.Exists(loose)) { r.Path = Path.GetFullPath(loose); r.Source = "probe:" + loose; return r; } }
                catch { }
            }

            return r;
        }
    }
}
