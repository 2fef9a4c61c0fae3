using System;
using System.Net;
using System.Threading;

namespace CylaLix.Agent
{
    /// <summary>
    /// "Your server is now joinable!" banner. We watch the log for a cue line that
    /// appears once the server is up, make a bounded public-IP lookup, then print the
    /// poster. One-shot: fired by the cue line or by the 8 s fallback, whichever
    /// comes first; the log listener is detached when it fires.
    /// </summary>
    public static class JoinableBanner
    {
        /// <summary>
        /// 0 means not yet fired; the first Fire caller swaps it to 1 and everyone else returns.
        /// </summary>
        static int _fired;                 // 0/1 via Interlocked — belt-and-suspenders against double print
        static string _name = "", _world = "", _seed = "", _config = "";
        /// <summary>
        /// Read once in Arm so the banner shows boot-time values even if it prints 8 s later.
        /// </summary>
        static int _port, _maxPlayers, _day;   // captured at Arm — no race with late log traffic
        static bool _hasPassword, _eac;
        /// <summary>The address the banner's ip service reported, if any.</summary>
        internal static string LastPublicIp;

        // Log text that triggers the banner.
        const string CueText = "imposterBlock";

        // ASCII logo printed above the banner via Log.Out.
        static readonly string[] Art =
        {
            @"    ____       ____                 ____        __ ",
            @"   / __ \___  / __/_  ______ ____  / __ )____  / /_",
            @"  / /_/ / _ \/ /_/ / / / __ `/ _ \/ __  / __ \/ __/",
            @" / _, _/  __/ __/ /_/ / /_/ /  __/ /_/ / /_/ / /_  ",
            @"/_/ |_|\___/_/  \__,_/\__, /\___/_____/\____/\__/  ",
            @"                     /____/                        ",
        };

        /// <summary>Capture boot stats immediately, then start listening. Any failure is
        /// swallowed with a warning — this is a courtesy, never a fatal path.</summary>
        public static void Arm()
        {
            try
            {
                _name = Safe(() => WorldStatsHelper.PrefString("ServerName"));
                _world = Safe(() => WorldStatsHelper.PrefString("GameWorld"));
                _seed = Safe(() => WorldStatsHelper.PrefString("WorldGenSeed"));
                _port = SafeInt(() => WorldStatsHelper.PrefInt("ServerPort"));
                _maxPlayers = SafeInt(() => WorldStatsHelper.PrefInt("ServerMaxPlayerCount"));
                // Only presence is recorded; the password text itself is never kept.
                _hasPassword = Safe(() => WorldStatsHelper.PrefString("ServerPassword")).Length > 0;
                _eac = SafeBool(() => WorldStatsHelper.PrefBool("EACEnabled"));
                _day = SafeInt(() => GameUtils.WorldTimeToDays(GameManager.Instance.World.worldTime));
                _config = Safe(ResolveConfigPath);
                // Whichever comes first, the cue line or the 8 s timer, wins the Interlocked race
                // in Fire.
                Log.LogCallbacksExtended += OnLog;
                ThreadPool.QueueUserWorkItem(_ => { try { Thread.Sleep(8000); } catch { } Fire(); });   // fallback if the cue line changes
            }
            catch (Exception ex) { Log.Warning("[CylaLix] JoinableBanner.Arm: " + ex.Message); }
        }

        static void OnLog(string formatted, string plain, string trace, UnityEngine.LogType type, DateTime ts, long uptime)
        {
            try
            {
                // Cheap early exit; the authoritative once-only guard is the Interlocked check in
                // Fire.
                if (_fired != 0 || string.IsNullOrEmpty(plain)) return;
                if (plain.IndexOf(CueText, StringComparison.OrdinalIgnoreCase) >= 0) Fire();
            }
            catch { }
        }

        /// <summary>Detach, resolve the WAN address (bounded ~8 s total worst case, IPv4),
        /// print. Off the game's log thread so the join isn't delayed.</summary>
        static void Fire()
        {
            // Guarantees a single print even if the log cue and the fallback timer race.
            if (Interlocked.Exchange(ref _fired, 1) != 0) return;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                // Unsubscribes from the pool thread, not inside the log callback that triggered
                // the fire.
                try { Log.LogCallbacksExtended -= OnLog; } catch { }
                var ip = FetchPublicIp();
                if (ip != null) LastPublicIp = ip;
                // With no address found, a placeholder is printed rather than skipping the banner.
                Print(ip ?? "<your-public-ip>");
            });
        }

        static void Print(string ip)
        {
            try
            {
                string name = string.IsNullOrEmpty(_name) ? "7 Days to Die Server" : _name;
                string world = string.IsNullOrEmpty(_world) ? "(unknown)" : _world;
                if (!string.IsNullOrEmpty(_seed)) world += "  (seed: " + _seed + ")";
                // Falls back to 26900 when the pref is unreadable or 0.
                string port = _port > 0 ? _port.ToString() : "26900";

                Log.Out(" ");
                foreach (var line in Art) Log.Out(line);
                Log.Out(" ");
                Log.Out("  >> Your 7 Days to Die server is now JOINABLE! <<");
                Log.Out("  ===================================================");
                Log.Out("   Server : " + name);
                Log.Out("   Connect: " + ip + ":" + port);
                Log.Out("   World  : " + world);
                Log.Out("   Slots  : " + (_maxPlayers > 0 ? _maxPlayers.ToString() : "?") + " max   |   Password: " + (_hasPassword ? "Yes" : "No") + "   |   EAC: " + (_eac ? "ON" : "OFF"));
                Log.Out("   Day    : " + _day.ToString());
                if (!string.IsNullOrEmpty(_config)) Log.Out("   Config : " + _config);
                string tenant = Safe(() => AgentMod.TenantSlugOrNull);
                string bot = Safe(() => AgentMod.ServerSlugOrNull);
                if (!string.IsNullOrEmpty(tenant) || !string.IsNullOrEmpty(bot))
                {
                    Log.Out("  ---------------------------------------------------");
                    if (!string.IsNullOrEmpty(tenant)) Log.Out("   Tenant : " + tenant);
                    if (!string.IsNullOrEmpty(bot)) Log.Out("   RB Srv : " + bot);
                }
                string rv = Safe(() => AgentMod.RunningVersion);
                if (string.IsNullOrEmpty(rv)) rv = "?";
                string latest = SelfUpdater.LatestVersion;
                string vline = "   CylaLix v" + rv;
                if (!string.IsNullOrEmpty(latest))
                {
                    if (SelfUpdater.UpdateAvailable)
                        vline += "   |   ** UPDATE AVAILABLE: v" + latest + " — restart to apply (or download from your panel) **";
                    else vline += "   |   up to date";
                }
                Log.Out(vline);
                Log.Out("  ===================================================");
                Log.Out("   Powered by CylaLix - cylalix.example");
                Log.Out(" ");
            }
            catch (Exception ex) { Log.Warning("[CylaLix] JoinableBanner print: " + ex.Message); }
        }

        /// <summary>ipify, icanhazip fallback — unauthenticated GET, ~4 s timeout each.
        /// Null if neither answered.</summary>
        static string FetchPublicIp()
        {
            // Tried in order, each up to 4 s, giving a worst case of about 8 s before falling
            // back.
            string[] urls = { "http://api.ipify.org", "http://icanhazip.com" };
            foreach (var url in urls)
            {
                try
                {
                    var req = (HttpWebRequest)WebRequest.Create(url);
                    req.Timeout = 4000;
                    req.ReadWriteTimeout = 4000;
                    req.Method = "GET";
                    req.UserAgent = "CylaLix";
                    using (var resp = req.GetResponse())
                    using (var reader = new System.IO.StreamReader(resp.GetResponseStream()))
                    {
                        string body = reader.ReadToEnd()?.Trim();
                        // 7 to 45 characters with a dot past the first character. An HTML error
                        // page or an empty body is rejected, but the check doesn't fully validate
                        // an IPv4 address.
                        if (!string.IsNullOrEmpty(body) && body.Length >= 7 && body.Length <= 45
                            && body.IndexOf('.') > 0) return body;   // crude IPv4 sanity
                    }
                }
                catch { /* timeout / offline — try the next provider */ }
            }
            return null;
        }

        /// <summary>The real -configfile path, as a full path when it can be resolved.</summary>
        static string ResolveConfigPath()
        {
            var r = ConfigFileArg.Resolve();
            if (r == null || string.IsNullOrEmpty(r.Path)) return "";
            // GetFullPath can throw on bad path characters, so the raw value is kept in that case.
            try { return System.IO.Path.GetFullPath(r.Path); }
            catch { return r.Path; }
        }

        /// <summary>
        /// These wrappers turn any failure into an empty or zero default so a single missing pref
        /// can't stop the banner.
        /// </summary>
        static string Safe(Func<string> f) { try { return f() ?? ""; } catch { return ""; } }
        static int SafeInt(Func<int> f) { try { return f(); } catch { return 0; } }
        static bool SafeBool(Func<bool> f) { try { return f(); } catch { return false; } }
    }
}
