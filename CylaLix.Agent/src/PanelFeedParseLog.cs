/*
 * Reports the last links-feed parse through the supplied info and warning callbacks: one info line
 * with the found count, the parsed count and the status code, then at most one warning.
 */
using System;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using CylaLix.Protocol;

namespace CylaLix.Agent
{
    public static class PanelFeedParseLog
    {
        public static void Write(PanelFeedParseReport report, Action<string> info, Action<string> warning)
        {
            if (report == null) return;
            info("[CylaLix] External links feed: last Service parse found " + report.Found +
                 " entries, parsed " + report.Parsed + " (" + report.Code + ").");
            // A non-empty feed that parsed nothing takes precedence over the fetch_failed and
            // invalid_url warnings.
            if (report.NonEmpty && report.Parsed == 0)
                warning("[CylaLix] External links feed: zero entries parsed from a non-empty feed; check XML entry structure, dates, links and filters.");
            else if (report.Code == "fetch_failed" || report.Code == "invalid_url")
                warning("[CylaLix] External links feed: " + report.Code + "; confirm the public HTTP(S) raw XML URL.");
        }
    }
}
