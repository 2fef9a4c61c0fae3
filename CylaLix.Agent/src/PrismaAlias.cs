namespace CylaLix.Agent;

using System;
using System.Collections.Generic;

/// <summary>
/// Compatibility for PrismaTalia's day-to-day user commands.
///
/// The leading token is rewritten before native dispatch, so the player's existing
/// muscle memory keeps working:
///
///   /day7            -> /stats
///   /get  <player>   -> /pull  <player>
///   /mv   <player>   -> /tp    <player>
///   /mvw  <target>   -> /ftw   <target>
///   /listwp <player> -> /wplist <player>
///   /tb              -> /return
///   /ls              -> /seen
/// </summary>
public static class PrismaAlias
{
    // PRISMA → NATIVE. Exact-match on the first whitespace-delimited token, so names with
    // arguments (e.g. /day7 7, /get Bob) are handled, and anything we don't alias falls
    // straight through to native dispatch untouched.
    static readonly Dictionary<string, string> _map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        { "day7", "stats" },   // day-to-day player info
        { "get", "pull" },     // pull a player's items
        { "mv",  "tp" },       // teleport to a player
        { "mvw", "ftw" },      // teleport to a waypoint
        { "listwp", "wplist" },// list a player's waypoints
        { "tb",  "return" },   // teleport back to your pre-warp position
        { "ls",  "seen" },     // last logout time of a player
    };

    /// <summary>True if `head` IS a Prisma shortcut we rewrite.</summary>
    public static bool IsPrismaToken(string head) =>
        !string.IsNullOrEmpty(head) && _map.ContainsKey(head);

    /// <summary>
    /// Rewrite a leading Prisma token to its native equivalent, preserving the rest of the
    /// line verbatim. Returns null when the line doesn't lead with a Prisma shortcut, so the
    /// caller can run the original line unchanged.
    /// </summary>
    public static string Rewrite(string head, string rawMsg)
    {
        // An empty head or line yields null, so the caller runs the original line unchanged.
        if (string.IsNullOrEmpty(head)) return null;
        if (string.IsNullOrEmpty(rawMsg)) return null;

        string native;
        // Lookup ignores case, so "/MV Bob" maps the same as "/mv Bob".
        if (!_map.TryGetValue(head, out native) || string.IsNullOrEmpty(native)) return null;

        // Find where the operator's original token ends (preserving spacing/case of args).
        int sp = rawMsg.IndexOfAny(new[] { ' ', '\t' }, 1);
        // Searching from index 1 skips the prefix character; with no separator there are no
        // arguments, so "/tb" becomes just "/return".
        string rest = sp < 0 ? "" : rawMsg.Substring(sp + 1);

        // The rewritten line always uses "/", whatever the configured command prefix is.
        string rewritten = "/" + native;
        if (!string.IsNullOrEmpty(rest)) rewritten += " " + rest;
        return rewritten;
    }

    /// <summary>The Prisma shortcut tokens we rewrite.</summary>
    public static IEnumerable<string> ActiveTokens => _map.Keys;
}
