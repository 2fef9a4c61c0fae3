using System;

namespace CylaLix.Agent
{
    /// <summary>Map a client token (Steam id, EOS platform user id, etc.) to a live ClientInfo/EntityPlayer.</summary>
    public static class PlayerResolve
    {
        /// <summary>Find the online client for a token. Returns null if the player is offline. When online,
        /// resolves the player entity too (may still be null if not yet spawned). Tries the game's lookup
        /// first, then compares connected clients' platform ids / crossplatform ids / internal ids directly.</summary>
        public static ClientInfo Online(string token, out EntityPlayer player)
        {
            player = null;
            if (string.IsNullOrEmpty(token)) return null;
            ClientInfo ci = null;
            // Any exception from the game lookup is swallowed and treated as no match, leaving the
            // fallback scan to decide.
            try { ci = SingletonMonoBehaviour<ConnectionManager>.Instance?.Clients?.GetForNameOrId(token, true, false); } catch { }
            player = ResolveFromClient(ci);
            // The game lookup can return a client whose entity is not yet in the world, so the
            // manual scan also runs when ci is set but player is null; if the scan finds nothing,
            // the game's ci is still returned.
            if (ci == null || (UnityEngine.Object)player == (UnityEngine.Object)null)
            {
                try
                {
                    var clients = SingletonMonoBehaviour<ConnectionManager>.Instance?.Clients?.List;
                    if (clients != null)
                    {
                        foreach (var c in clients)
                        {
                            if (c == null) continue;
                            var pid = c.PlatformId?.ReadablePlatformUserIdentifier;
                            var iid = c.InternalId?.ReadablePlatformUserIdentifier;
                            var pidC = c.PlatformId?.CombinedString;
                            var cpid = c.CrossplatformId?.ReadablePlatformUserIdentifier;
                            var cpidC = c.CrossplatformId?.CombinedString;
                            // Matching is case-insensitive across readable and combined forms of
                            // platform, internal and cross-platform ids, so a caller may pass any
                            // of them; the first matching client wins.
                            if (string.Equals(pid, token, StringComparison.OrdinalIgnoreCase)
                                || string.Equals(iid, token, StringComparison.OrdinalIgnoreCase)
                                || string.Equals(pidC, token, StringComparison.OrdinalIgnoreCase)
                                || string.Equals(cpid, token, StringComparison.OrdinalIgnoreCase)
                                || string.Equals(cpidC, token, StringComparison.OrdinalIgnoreCase))
                            { ci = c; player = ResolveFromClient(c); break; }
                        }
                    }
                }
                catch { }
            }
            return ci;
        }

        public static ClientInfo Online(string token) => Online(token, out _);

        public static string PlatformIdString(ClientInfo ci)
        {
            try { var s = ci?.PlatformId?.CombinedString; if (!string.IsNullOrEmpty(s)) return s; } catch { }
            return "";
        }
        /// <summary>What to persist as the player's unique identity. Prefers the cross-platform ("EOS_...") id,
        /// falling back to the platform id.</summary>
        public static string SaveFileToken(ClientInfo ci)
        {
            // Order matters: a full cross-platform id, then "EOS_" plus its readable part, then
            // the platform id. Changing it would change which key existing saves are found under.
            try { var cp = ci?.CrossplatformId?.CombinedString; if (!string.IsNullOrEmpty(cp)) return cp; } catch { }
            try { var cp = ci?.CrossplatformId?.ReadablePlatformUserIdentifier; if (!string.IsNullOrEmpty(cp)) return "EOS_" + cp; } catch { }
            try { var pid = ci?.PlatformId?.CombinedString; if (!string.IsNullOrEmpty(pid)) return pid; } catch { }
            // An empty string means no usable id; callers must not save under it.
            return "";
        }

        internal static EntityPlayer ResolveFromClient(ClientInfo c)
        {
            if (c == null) return null;
            try
            {
                var w = GameManager.Instance?.World;
                // An entityId of zero or less means the client has no spawned entity yet.
                if (w != null && c.entityId > 0 && w.Players.dict.TryGetValue(c.entityId, out var p) && (UnityEngine.Object)p != (UnityEngine.Object)null) return p;
            }
            catch { }
            return null;
        }
    }
}
