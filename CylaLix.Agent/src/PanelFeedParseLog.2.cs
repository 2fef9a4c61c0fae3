/*
 * Logs a summary line for the last external links feed parse and, at most, one warning pointing at
 * the likely cause.
 */
using System;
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
            // This check comes first, so a non-empty feed that parsed nothing warns about entry
            // structure even when the code is also fetch_failed or invalid_url.
            if (report.NonEmpty && report.Parsed == 0)
            {
                warning("[CylaLix] External links feed: zero entries parsed from a non-empty feed; " +
                    "check XML entry structure, dates, links and filters.");
            }
            else if (report.Code == "fetch_failed" || report.Code == "invalid_url")
            {
                warning("[CylaLix] External links feed: " + report.Code +
                    "; confirm the public HTTP(S) raw XML URL.");
            }
        }
    }
}
