/*
 * Runs a single boot-time update check. It fetches the latest.json manifest from the service and
 * compares its version with the running one through IsNewer. If auto-update is on and
 * DllUpdateManager has not rejected that version, it downloads the zip to a temp file, checks its
 * leading bytes and optional SHA-256, extracts it to a fresh temp folder and passes the mod folder
 * found there to DllUpdateManager.ApplyExtractedUpdate. Network calls block on HttpClient's async
 * methods. LatestVersion and UpdateAvailable record the outcome, _checkedThisBoot makes every
 * later call return at once, and nested finally blocks remove the temp zip and the extraction
 * folder on every exit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace CylaLix.Agent;

/// <summary>
/// In-game agent auto-update, checked once at boot. It reads <c>/downloads/latest.json</c>.
/// When a newer version is listed and auto-update is enabled, it downloads and verifies the
/// zip, then hands the extracted mod folder to <c>DllUpdateManager</c>. The new version loads
/// after one more server restart.
///
/// Every failure path logs and returns. A botched update must never leave a server unable
/// to boot.
/// </summary>
internal static class SelfUpdater
{
    /// <summary>
    /// Sent on every request by NewHttpClient; it is added with TryParseAdd, so a value the header
    /// parser rejects is dropped rather than thrown.
    /// </summary>
    private const string UserAgent = "CylaLix-SelfUpdate/1.0 (+https://updates.example)";
    /// <summary>
    /// 0 until the first Check call; Interlocked.Exchange sets it to 1 atomically, so repeated or
    /// concurrent calls see a non-zero old value and skip.
    /// </summary>
    private static int _checkedThisBoot;

    /// <summary>One-shot update check at boot. The network I/O is synchronous.</summary>
    internal static void Check(string serviceUrl, string currentVersion, string modFolder, Action<string> log)
    {
        try
        {
            // The flag is set before any work, so a check that fails later still counts as done
            // and is not retried in this process.
            if (Interlocked.Exchange(ref _checkedThisBoot, 1) != 0)
                return; // one check per process, ever
            // OR-ing adds TLS 1.2 to the protocols ServicePointManager already allows instead of
            // replacing them.
            EnableTls12();
            // Trimming the trailing slash keeps a single slash when a path is appended; a null or
            // empty service URL turns the whole check off.
            var baseUrl = (serviceUrl ?? "").TrimEnd('/');
            if (string.IsNullOrEmpty(baseUrl))
                return;

            string latestJson;
            using (var http = NewHttpClient())
            {
                // Blocks until the manifest arrives; a non-success status or a timeout throws into
                // the outer catch.
                latestJson = http.GetStringAsync(baseUrl + "/downloads/latest.json").GetAwaiter().GetResult();
            }
            var latest = JObject.Parse(latestJson);
            var version = (string?)latest["version"];
            var url = (string?)latest["url"];
            // A missing sha256 becomes empty; trimming and lowercasing prepare it for the
            // comparison with the computed hash.
            var sha = (((string?)latest["sha256"]) ?? "").Trim().ToLowerInvariant();
            if (string.IsNullOrEmpty(version) || string.IsNullOrEmpty(url))
                return;
            // Set whenever the manifest has both version and url, even if nothing is installed
            // afterwards.
            LatestVersion = version;
            // E.g. IsNewer("1.4.0", "1.3.9") is true, and so is "1.4.0" against "1.4.0-beta",
            // because a release outranks its pre-release.
            UpdateAvailable = IsNewer(version, currentVersion);
            if (!UpdateAvailable)
            {
                SafeLog(log, "[CylaLix] update check: already on the latest version (v" + currentVersion + ").");
                return;
            }
            // The config is read only once an update exists; a null config counts as auto-update
            // off.
            var config = AgentConfig.Load(modFolder);
            if (config == null || !config.AutoUpdate)
            {
                SafeLog(log, "[CylaLix] update check: v" + version + " is available (running v" + currentVersion + "). Auto-update is off — download from your panel + restart, or enable auto-update.");
                return;
            }
            // A version DllUpdateManager has recorded as rejected for this mod folder is not
            // downloaded again automatically.
            if (DllUpdateManager.IsRejectedAutoUpdate(modFolder, version))
            {
                SafeLog(log, "[CylaLix] auto-update: v" + version + " previously failed to start. Automatic retry is suppressed; use a newer release or explicitly recover/retry it manually.");
                return;
            }
            SafeLog(log, "[CylaLix] auto-update: v" + version + " is available (running v" + currentVersion + ") — downloading…");
            // An absolute http(s) url is used as is; anything else is appended to baseUrl, e.g.
            // "/files/x.zip" becomes baseUrl + "/files/x.zip".
            var tmpZip = DownloadToTempFile(url.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? url : baseUrl + url);
            // Always delete the downloaded zip, whatever happens below.
            try
            {
                // A zip starts with the bytes 'P','K', so an HTML error page or other non-zip body
                // is rejected before hashing.
                if (!IsZipFile(tmpZip)) { SafeLog(log, "[CylaLix] auto-update: download wasn't a valid .zip — aborting."); return; }
                // Hash verification runs only when the manifest carries a real value; an empty
                // value or the literal "placeholder" skips it, and only the zip signature is
                // checked.
                if (!string.IsNullOrEmpty(sha) && sha != "placeholder")
                {
                    var got = DllUpdateManager.Sha256Hex(tmpZip);
                    if (!string.Equals(got, sha, StringComparison.OrdinalIgnoreCase))
                    {
                        // Only the first 12 hex characters of each hash are logged.
                        SafeLog(log, "[CylaLix] auto-update: checksum mismatch (expected " + sha.Substring(0, Math.Min(12, sha.Length)) + "…, got " + got.Substring(0, 12) + "…) — aborting, no changes made.");
                        return;
                    }
                }
                else { SafeLog(log, "[CylaLix] auto-update: manifest has no sha256 — proceeding on zip-validity only."); }
                // Extract into a unique temp dir per attempt.
                var extractDir = Path.Combine(Path.GetTempPath(), "cylalix-update-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(extractDir);
                try
                {
                    // ExtractNormalized unpacks the zip into extractDir and FindModDir looks there
                    // for the mod folder; a null result aborts before modFolder is touched.
                    UpdateZipLayout.ExtractNormalized(tmpZip, extractDir);
                    var srcModDir = UpdateZipLayout.FindModDir(extractDir);
                    if (srcModDir == null) { SafeLog(log, "[CylaLix] auto-update: zip has no zzzzzzzCylaLix mod folder — aborting."); return; }
                    // Only a true result is reported as success; a false return logs nothing here.
                    if (DllUpdateManager.ApplyExtractedUpdate(srcModDir, modFolder, version, true))
                        SafeLog(log, "[CylaLix] ✅ CylaLix updated to " + version + " — restart your server once more to apply the update.");
                }
                finally { TryDeleteDir(extractDir); }
            }
            finally { try { File.Delete(tmpZip); } catch { } }
        }
        catch (Exception ex)
        {
            // Never break boot.
            try { SafeLog(log, "[CylaLix] auto-update check failed (non-fatal): " + ex.Message); }
            catch { }
        }
    }

    /// <summary>
    /// Shields the update flow from a null or throwing logger, so logging can never abort Check or
    /// boot.
    /// </summary>
    private static void SafeLog(Action<string> log, string message)
    {
        try { log?.Invoke(message); }
        catch { }
    }

    /// <summary>True when <paramref name="candidate"/> is a higher major.minor.patch than
    /// <paramref name="current"/>; on equal numbers a release outranks a pre-release.</summary>
    internal static bool IsNewer(string candidate, string current)
    {
        // Fields are compared as numbers, so "1.10.0" beats "1.9.0", unlike a string comparison;
        // any exception returns false, meaning no update.
        try
        {
            var (candMajor, candMinor, candPatch, candPre) = Parse(candidate);
            var (curMajor, curMinor, curPatch, curPre) = Parse(current);
            if (candMajor != curMajor) return candMajor > curMajor;
            if (candMinor != curMinor) return candMinor > curMinor;
            if (candPatch != curPatch) return candPatch > curPatch;
            bool candHasPre = !string.IsNullOrEmpty(candPre);
            bool curHasPre = !string.IsNullOrEmpty(curPre);
            // Exactly one side has a pre-release, so the one without it is newer, e.g. "2.0.0"
            // against "2.0.0-rc.1" returns true and the reverse returns false.
            if (candHasPre != curHasPre) return !candHasPre;
            if (candHasPre && curHasPre) return ComparePrerelease(candPre, curPre) > 0;
            // Identical numbers with no pre-release on either side are not newer.
            return false;
        }
        catch { return false; }
    }

    /// <summary>Compares pre-release tags part by part on '.': numeric parts by value (so
    /// "beta.10" is newer than "beta.9"), a numeric part below a word, words ordinally, and a
    /// tag that runs out first is the older one.</summary>
    private static int ComparePrerelease(string a, string b)
    {
        string[] pa = a.Split('.'), pb = b.Split('.');
        for (int i = 0; i < Math.Min(pa.Length, pb.Length); i++)
        {
            bool na = long.TryParse(pa[i], out long va), nb = long.TryParse(pb[i], out long vb);
            // E.g. "beta.10" against "beta.9": "beta" is equal ordinally, then 10 > 9 gives 1; "1"
            // against "alpha" gives -1 because a numeric part ranks below a word.
            int c = na && nb ? va.CompareTo(vb) : na ? -1 : nb ? 1 : string.CompareOrdinal(pa[i], pb[i]);
            if (c != 0) return c;
        }
        // All shared parts are equal, so the longer tag is newer, e.g. "rc.1" over "rc".
        return pa.Length.CompareTo(pb.Length);
    }

    private static (int Major, int Minor, int Patch, string Prerelease) Parse(string v)
    {
        // Leading 'v'/'V' characters are stripped, so "v1.2.3" and "1.2.3" parse the same; null
        // becomes empty and yields 0.0.0.
        v = (v ?? "").Trim().TrimStart('v', 'V');
        var prerelease = "";
        // Everything after the first '-' is the pre-release, e.g. "1.2.3-beta.2" gives (1, 2, 3,
        // "beta.2"); text after '+' without a dash stays in the patch field, where IntOr0 ignores
        // it.
        int dash = v.IndexOf('-');
        if (dash >= 0)
        {
            prerelease = v.Substring(dash + 1);
            v = v.Substring(0, dash);
        }
        var parts = v.Split('.');
        // Missing fields count as 0, so "2" parses as 2.0.0, and fields after the third are
        // ignored.
        int major = parts.Length > 0 ? IntOr0(parts[0]) : 0;
        int minor = parts.Length > 1 ? IntOr0(parts[1]) : 0;
        int patch = parts.Length > 2 ? IntOr0(parts[2]) : 0;
        return (major, minor, patch, prerelease);
    }

    private static int IntOr0(string s)
    {
        // Only the leading digits are read, so "3rc" gives 3 and "x" gives 0; a digit run too
        // large for int fails TryParse and also gives 0.
        int.TryParse(new string(s.TakeWhile(char.IsDigit).ToArray()), out var n);
        return n;
    }

    private static string DownloadToTempFile(string url)
    {
        // A GUID name per call keeps concurrent or leftover downloads from sharing a path.
        var path = Path.Combine(Path.GetTempPath(), "cylalix-upd-" + Guid.NewGuid().ToString("N") + ".zip");
        // Completing at the headers lets the body stream straight to disk instead of being
        // buffered in memory first.
        using (var http = NewHttpClient())
        using (var response = http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult())
        {
            // A non-2xx status throws before any file is created.
            response.EnsureSuccessStatusCode();
            using (var body = response.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
            using (var file = File.Create(path))
            {
                body.CopyTo(file);
            }
        }
        // Anything under 1024 bytes is rejected as too small to be the update zip.
        if (new FileInfo(path).Length < 1024L)
            throw new InvalidDataException("Download too small — server may have returned an error page.");
        return path;
    }

    private static HttpClient NewHttpClient()
    {
        // Each call builds its own client and handler, which the caller's using disposes;
        // redirects are followed and a request may run up to five minutes.
        var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = true });
        http.Timeout = TimeSpan.FromMinutes(5);
        http.DefaultRequestHeaders.UserAgent.TryParseAdd(UserAgent);
        return http;
    }

    private static void EnableTls12()
    {
        // Any exception from setting the protocol is ignored, and requests go ahead with the
        // existing settings.
        try { System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12; }
        catch { }
    }

    private static bool IsZipFile(string path)
    {
        try
        {
            // Reads just two bytes; a missing, unreadable or shorter file returns false, since
            // ReadByte gives -1 at the end.
            using (var stream = File.OpenRead(path))
            {
                int first = stream.ReadByte();
                int second = stream.ReadByte();
                return first == 'P' && second == 'K';
            }
        }
        catch { return false; }
    }

    private static void TryDeleteDir(string dir)
    {
        try
        {
            // Best-effort recursive delete; errors are swallowed so cleanup inside a finally
            // cannot replace the real outcome with an exception.
            if (Directory.Exists(dir))
                Directory.Delete(dir, true);
        }
        catch { }
    }

    /// <summary>
    /// Empty until Check reads a manifest with both version and url.
    /// </summary>
    internal static string LatestVersion = "";
    /// <summary>
    /// True only when IsNewer placed the manifest version above the running one, whether or not the
    /// update was then installed.
    /// </summary>
    internal static bool UpdateAvailable = false;
}
