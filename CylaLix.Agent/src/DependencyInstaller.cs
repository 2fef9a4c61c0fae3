/*
 * Detects, installs and disables two optional server mods in a server's Mods folder. Detection
 * walks the immediate subfolders of Mods and stops at the first one whose files, folder name or
 * ModInfo.xml match a marker. An install validates the folder, downloads into a temp file and
 * checks the archive's magic bytes. It then moves existing copies to a timestamped backup beside
 * Mods and extracts, deleting the temp file on every path. Public install and disable methods
 * catch all failures and return a DepInstallResponse that carries the message instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using CylaLix.Protocol;

namespace CylaLix.Agent
{
    /// <summary>
    /// Detects and installs two optional crash-protection server mods. CylaLix itself
    /// doesn't need them.
    /// </summary>
    /// <remarks>
    /// 1. PrismaCore (https://github.com/Prisma501/PrismaCore) — installed from its GitHub Release.<br/>
    /// 2. Allocs Fixes (https://illy.bz/fi/7dtd/server_fixes.tar.gz) — single tar.gz, extracted
    ///    into the server root with `tar`.
    /// </remarks>
    public static class DependencyInstaller
    {
        /// <summary>
        /// Owner/name pair used to build the GitHub releases API path in GetLatestPrismaReleaseZip.
        /// </summary>
        private const string PrismaRepo = "Prisma501/PrismaCore";

        // AllocsUrl is always downloaded fresh (no caching).
        private const string AllocsUrl = "https://illy.bz/fi/7dtd/server_fixes.tar.gz";

        /// <summary>
        /// NewHttpClient sends this on every request; the GitHub API rejects requests that carry no
        /// User-Agent header.
        /// </summary>
        private const string UserAgent = "CylaLix-DepInstaller/2.0 (+https://bot-home.example)";

        /// <summary>Run both detectors against the supplied mods folder.</summary>
        public static System.Collections.Generic.List<DepStatus> CheckAll(string modsDir)
        {
            // Returns both statuses in a fixed order, DetectPrismaCore then DetectAllocsFixes.
            // Each detector reports a missing folder through its own Note.
            return new System.Collections.Generic.List<DepStatus>
            {
                DetectPrismaCore(modsDir),
                DetectAllocsFixes(modsDir),
            };
        }

        public static DepStatus DetectPrismaCore(string modsDir)
        {
            var s = new DepStatus { Id = "prismacore", Name = "PrismaCore" };
            // A null or empty folder returns early with only the Note set.
            if (string.IsNullOrEmpty(modsDir)) { s.Note = "Mods folder not found"; return s; }
            string found = null;
            try
            {
                // Only immediate subfolders are scanned and the first match wins. If listing
                // fails, for example because the folder is missing or access is denied, the error
                // is swallowed and the mod is reported as absent.
                foreach (var dir in System.IO.Directory.GetDirectories(modsDir))
                {
                    if (DirectoryHasPrismaMarker(dir)) { found = dir; break; }
                }
            }
            catch { }
            if (found != null)
            {
                s.Present = true;
                s.Location = found;
                // A folder without a readable Version element reports an empty string, not null.
                s.Version = ReadModInfoVersion(found) ?? "";
                var folderName = System.IO.Path.GetFileName(found);
                // Any matched folder name other than the default, compared without regard to case,
                // adds a Note naming the actual folder.
                if (!folderName.Equals("PrismaCore", StringComparison.OrdinalIgnoreCase))
                    s.Note = $"Installed as folder \"{folderName}\" (renamed from default).";
            }
            return s;
        }

        public static DepStatus DetectAllocsFixes(string modsDir)
        {
            var s = new DepStatus { Id = "allocs", Name = "Allocs Fixes" };
            if (string.IsNullOrEmpty(modsDir)) { s.Note = "Mods folder not found"; return s; }
            string found = null;
            try
            {
                foreach (var dir in System.IO.Directory.GetDirectories(modsDir))
                {
                    if (DirectoryHasAllocsMarker(dir)) { found = dir; break; }
                }
            }
            catch { }
            if (found != null)
            {
                s.Present = true;
                s.Location = found;
                s.Version = ReadModInfoVersion(found) ?? "";
                // Note the duplicate-mod risk: Allocs_WebAndMapRendering replaces TFP_MapRendering
                // and TFP_WebServer, so calling out their absence/presence is useful.
                bool tfpMap = System.IO.Directory.Exists(System.IO.Path.Combine(modsDir, "TFP_MapRendering"));
                bool tfpWeb = System.IO.Directory.Exists(System.IO.Path.Combine(modsDir, "TFP_WebServer"));
                if (tfpMap || tfpWeb)
                    s.Note = "TFP_MapRendering / TFP_WebServer also present — Allocs_WebAndMapRendering may conflict.";
            }
            return s;
        }

        public static DepInstallResponse InstallPrismaCore(string modsDir)
        {
            // RestartRequired is true on every path, failures included; Ok is set only after
            // extraction finishes.
            var resp = new DepInstallResponse { RestartRequired = true };
            try
            {
                // Refuse to install into empty/root/non-Mods paths.
                ValidateModsDirectory(modsDir);

                // The steps run in this order so that nothing on disk changes until the folder is
                // validated, the release has a .zip asset, and the download passes its size and
                // magic-byte checks.
                EnableTls12();
                string tag;
                // Blocks on the GitHub API call. The tag is filled from the release even when no
                // .zip asset is found.
                var url = GetLatestPrismaReleaseZip(out tag);
                if (string.IsNullOrEmpty(url))
                {
                    resp.Message = "No .zip asset on the latest PrismaCore release.";
                    return resp;
                }

                Log.Out($"[CylaLix] DepInstaller: downloading PrismaCore {tag} from {url}");
                var tmpZip = DownloadToTempFile(url);
                try
                {
                    if (!IsZipFile(tmpZip))
                    {
                        resp.Message = "Download wasn't a valid .zip (bad magic bytes).";
                        return resp;
                    }

                    // Existing copies are moved out first because ZipFile.ExtractToDirectory
                    // throws when a file it would write already exists. If extraction then fails,
                    // the old copy stays in the backup folder and is not put back in Mods.
                    QuarantineMatching(modsDir, DirectoryHasPrismaMarker, "prismacore-update");

                    ZipFile.ExtractToDirectory(tmpZip, modsDir);
                    Log.Out($"[CylaLix] DepInstaller: PrismaCore {tag} extracted into {modsDir}");

                    resp.Ok = true;
                    resp.InstalledVersion = tag;
                    resp.Message = $"Installed PrismaCore {tag}. Restart the server to activate.";
                    return resp;
                }
                finally { try { File.Delete(tmpZip); } catch { } }
            }
            catch (Exception ex)
            {
                Log.Error($"[CylaLix] DepInstaller PrismaCore: {ex}");
                resp.Message = "PrismaCore install failed: " + ex.Message;
                return resp;
            }
        }

        public static DepInstallResponse InstallAllocsFixes(string modsDir)
        {
            // No checksum check or caching — always download fresh on every install.
            var resp = new DepInstallResponse { RestartRequired = true };
            try
            {
                ValidateModsDirectory(modsDir);

                // Extract into the server root, not inside Mods.
                // Guard against filesystem-root extraction if modsDir is a root.
                var serverRoot = System.IO.Path.GetDirectoryName(modsDir.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar));
                // A Mods folder sitting directly on a drive or filesystem root would make its
                // parent that root, so extraction there is refused before anything is downloaded.
                if (string.IsNullOrEmpty(serverRoot) || AgentInstallPaths.IsFileSystemRoot(serverRoot))
                    throw new InvalidOperationException("Refusing to extract Allocs into a filesystem root.");

                EnableTls12();
                Log.Out($"[CylaLix] DepInstaller: downloading Allocs from {AllocsUrl}");
                var tmpTar = DownloadToTempFile(AllocsUrl);
                try
                {
                    // Just make sure this is a real gzip — no checksum, no cache.
                    if (!IsGzipFile(tmpTar))
                    {
                        resp.Message = "Download wasn't a valid .tar.gz (bad magic bytes).";
                        return resp;
                    }

                    // Quarantine runs only after the gzip check passes, so a bad download leaves
                    // the current install in place.
                    QuarantineMatching(modsDir, DirectoryHasAllocsMarker, "allocs-update");
                    ExtractTarGz(tmpTar, serverRoot);
                    Log.Out($"[CylaLix] DepInstaller: Allocs extracted into {serverRoot}");

                    resp.Ok = true;
                    // No version is read from the archive, so success always reports the literal
                    // "latest".
                    resp.InstalledVersion = "latest";
                    resp.Message = "Installed Allocs Fixes. Restart the server to activate.";
                    return resp;
                }
                finally { try { File.Delete(tmpTar); } catch { } }
            }
            catch (Exception ex)
            {
                Log.Error($"[CylaLix] DepInstaller Allocs: {ex}");
                resp.Message = "Allocs install failed: " + ex.Message;
                return resp;
            }
        }

        /// <summary>Reject empty / filesystem-root / non-Mods paths before any file move, extract, or delete.</summary>
        private static void ValidateModsDirectory(string modsDir)
        {
            // Every install and disable path calls this first. It throws instead of returning a
            // flag, so each caller's catch turns a rejection into a failed response.
            if (string.IsNullOrWhiteSpace(modsDir))
                throw new InvalidOperationException("Mods folder not found.");

            // GetFullPath resolves relative segments first, so "x/Mods/.." is judged as "x" and
            // not as a folder named Mods.
            var full = Path.GetFullPath(modsDir);
            if (AgentInstallPaths.IsFileSystemRoot(full))
                throw new InvalidOperationException("Refusing dependency install outside a validated Mods folder: " + full);

            // The folder must be named "Mods".
            var leaf = Path.GetFileName(full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            // Examples: "/srv/game/Mods/" and "/srv/game/mods" pass, because the trailing
            // separator is trimmed and case is ignored. "/srv/game" and "/srv/game/Mods/Sub"
            // throw.
            if (!string.Equals(leaf, "Mods", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Refusing dependency install outside a validated Mods folder: " + full);
        }

        /// <summary>Move PrismaCore folders from Mods to a backup folder outside Mods so the server no longer loads them.</summary>
        public static DepInstallResponse DisablePrismaCore(string modsDir)
        {
            var resp = new DepInstallResponse { RestartRequired = true };
            try
            {
                ValidateModsDirectory(modsDir);
                // Uses the same quarantine as an update, so the folders are moved into the backup,
                // not deleted.
                var moved = QuarantineMatching(modsDir, DirectoryHasPrismaMarker, "cylalix-native-owner");
                resp.Ok = true;
                // Ok is true even when nothing matched; the moved count only chooses the message.
                resp.Message = moved == 0
                    ? "PrismaCore was not active. Restart the server so CylaLix can own the native commands."
                    : "Disabled PrismaCore outside Mods. Restart the server so CylaLix can own the native commands.";
                return resp;
            }
            catch (Exception ex)
            {
                Log.Error($"[CylaLix] DepInstaller disable PrismaCore: {ex}");
                resp.Message = "Could not disable PrismaCore safely: " + ex.Message;
                return resp;
            }
        }

        private static bool DirectoryHasPrismaMarker(string dir)
        {
            try
            {
                // A top-level DLL matching the file pattern is enough; otherwise the ModInfo.xml
                // name is checked. Any IO error counts as no match.
                if (System.IO.Directory.GetFiles(dir, "PrismaCore*.dll", System.IO.SearchOption.TopDirectoryOnly).Length > 0)
                    return true;
                return ModInfoNameContains(dir, "Prisma");
            }
            catch { }
            return false;
        }

        private static bool DirectoryHasAllocsMarker(string dir)
        {
            var leaf = System.IO.Path.GetFileName(dir);
            // Folder-name prefixes are tested first and need no file access. "Allocs_Foo" and
            // "alloc_foo" both match because case is ignored.
            if (leaf.StartsWith("Allocs_", StringComparison.OrdinalIgnoreCase)) return true;
            if (leaf.StartsWith("Alloc_", StringComparison.OrdinalIgnoreCase)) return true;
            return ModInfoNameContains(dir, "Allocs");
        }

        private static bool ModInfoNameContains(string dir, string needle)
        {
            try
            {
                var modInfo = System.IO.Path.Combine(dir, "ModInfo.xml");
                if (!System.IO.File.Exists(modInfo)) return false;
                // Matches either a <Name ...> element or a <property name="Name" ...> element and
                // captures its value attribute. At least one whitespace character must follow the
                // tag name. Example: <Name value="SomeMod" /> captures "SomeMod".
                var m = System.Text.RegularExpressions.Regex.Match(System.IO.File.ReadAllText(modInfo),
                    @"<(?:Name|property\s+name=""Name"")\s+[^>]*value=""([^""]+)""",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                // Only the first such element is examined, and the needle may appear anywhere in
                // its value, with case ignored.
                return m.Success && m.Groups[1].Value.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch { return false; }
        }

        private static string ReadModInfoVersion(string folder)
        {
            try
            {
                var path = System.IO.Path.Combine(folder, "ModInfo.xml");
                if (!System.IO.File.Exists(path)) return null;
                // Only the <Version value="..."> form is read. Any other layout returns null,
                // which the detectors turn into an empty string.
                var m = System.Text.RegularExpressions.Regex.Match(System.IO.File.ReadAllText(path),
                    @"<Version\s+value=""([^""]+)""",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                if (m.Success) return m.Groups[1].Value;
            }
            catch { }
            return null;
        }

        // ---- PrismaCore GitHub fetch ----------------------------------------

        private static string GetLatestPrismaReleaseZip(out string tag)
        {
            tag = null;
            // The releases/latest endpoint returns the newest published non-prerelease release,
            // whose assets array lists its downloadable files.
            var apiUrl = $"https://api.github.com/repos/{PrismaRepo}/releases/latest";
            using (var http = NewHttpClient())
            {
                http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/vnd.github+json"));
                // Waits synchronously on the async call. A non-success status throws here, and
                // InstallPrismaCore's catch reports it.
                using (var resp = http.GetAsync(apiUrl).GetAwaiter().GetResult())
                {
                    resp.EnsureSuccessStatusCode();
                    var body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    var json = JObject.Parse(body);
                    tag = (string)json["tag_name"];
                    var assets = (JArray)json["assets"];
                    // Takes the first asset whose name ends in .zip, with case ignored, and that
                    // has a download URL. Assets without a URL are skipped, and if none matches
                    // the method returns null.
                    foreach (JToken a in assets)
                    {
                        var name = (string)a["name"];
                        var url = (string)a["browser_download_url"];
                        if (string.IsNullOrEmpty(url)) continue;
                        if (name != null && name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                            return url;
                    }
                }
            }
            return null;
        }

        private static string DownloadToTempFile(string url)
        {
            // A random GUID name in the system temp folder keeps concurrent installs from sharing
            // a file. The caller deletes the file after use.
            var path = Path.Combine(Path.GetTempPath(), "cylalix-dep-" + Guid.NewGuid().ToString("N"));
            try
            {
                using (var http = NewHttpClient())
                using (var resp = http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult())
                {
                    resp.EnsureSuccessStatusCode();
                    using (var src = resp.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
                    using (var dst = File.Create(path))
                    {
                        src.CopyTo(dst);
                    }
                }
                var fi = new FileInfo(path);
                // The size check runs after both streams are closed, so FileInfo sees the final
                // length; any file under 1024 bytes is rejected.
                if (fi.Length < 1024)
                    throw new System.IO.InvalidDataException(
                        $"Download too small ({fi.Length} bytes) — server may have returned an error page.");
                return path;
            }
            catch
            {
                // Any failure, the size check included, removes the partial file before
                // rethrowing, so callers only need to clean up after a success.
                try { File.Delete(path); } catch { }
                throw;
            }
        }

        private static HttpClient NewHttpClient()
        {
            // Each call builds its own client and handler, and disposing the client also disposes
            // this handler. Redirects are followed, which release asset downloads rely on.
            var handler = new HttpClientHandler { AllowAutoRedirect = true };
            var http = new HttpClient(handler);
            // Five minutes covers both the API call and large archive downloads. A slower transfer
            // throws a TaskCanceledException, which the install's catch reports.
            http.Timeout = TimeSpan.FromMinutes(5);
            http.DefaultRequestHeaders.UserAgent.TryParseAdd(UserAgent);
            return http;
        }

        private static void EnableTls12()
        {
            // ORs TLS 1.2 into the process-wide setting without removing protocols already
            // enabled; any failure is ignored.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
        }

        // ---- File-system helpers --------------------------------------------

        private static bool IsZipFile(string path)
        {
            try
            {
                using (var fs = File.OpenRead(path))
                {
                    // ReadByte returns -1 at end of file, so a file shorter than two bytes fails
                    // the check instead of throwing.
                    var b0 = fs.ReadByte();
                    var b1 = fs.ReadByte();
                    return b0 == 0x50 && b1 == 0x4B;  // 'P','K'
                }
            }
            catch { return false; }
        }

        private static bool IsGzipFile(string path)
        {
            try
            {
                using (var fs = File.OpenRead(path))
                {
                    var b0 = fs.ReadByte();
                    var b1 = fs.ReadByte();
                    // Compares against the two-byte gzip signature only; it does not confirm that
                    // the payload is a valid tar.
                    return b0 == 0x1F && b1 == 0x8B;
                }
            }
            catch { return false; }
        }

        /// <summary>Move matching mod folders outside Mods before update/disable; returns move count.</summary>
        private static int QuarantineMatching(string modsDir, Predicate<string> directoryMatch, string reason)
        {
            var moved = 0;
            // Example: "/srv/game/Mods" gives "/srv/game", and the backup goes to
            // "/srv/game/CylaLixDisabledMods/<UTC yyyyMMddHHmmss>-<reason>". That location is
            // outside Mods, so the server no longer loads the moved folders.
            var serverRoot = Path.GetDirectoryName(Path.GetFullPath(modsDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            if (string.IsNullOrWhiteSpace(serverRoot) || AgentInstallPaths.IsFileSystemRoot(serverRoot))
                throw new InvalidOperationException("Could not resolve a safe server root for dependency backup.");
            var backup = Path.Combine(serverRoot, "CylaLixDisabledMods", DateTime.UtcNow.ToString("yyyyMMddHHmmss") + "-" + reason);
            foreach (var dir in Directory.GetDirectories(modsDir))
            {
                var leaf = Path.GetFileName(dir);
                // The predicate receives each full subfolder path; non-matching folders stay where
                // they are.
                if (!directoryMatch(dir)) continue;
                // The backup folder is created only once a match exists, so a call that moves
                // nothing leaves no empty folder behind.
                Directory.CreateDirectory(backup);
                var dest = Path.Combine(backup, leaf);
                // If two runs in the same second hit the same name, an 8-character GUID suffix
                // keeps the move from failing on an existing destination.
                if (Directory.Exists(dest)) dest = dest + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
                // A failing move throws out of the loop, and folders moved before it stay in the
                // backup.
                Directory.Move(dir, dest);
                moved++;
                Log.Out($"[CylaLix] DepInstaller: moved {leaf} outside Mods → {dest}");
            }
            return moved;
        }

        /// <summary>Extract a tar.gz into a destination directory using the platform `tar`.</summary>
        private static void ExtractTarGz(string tarGzPath, string destDir)
        {
            Directory.CreateDirectory(destDir);
            // The archive path is quoted so spaces in it survive argument parsing. tar writes
            // relative to WorkingDirectory, which is destDir.
            var psi = new ProcessStartInfo("tar", $"-xzf \"{tarGzPath}\"")
            {
                WorkingDirectory = destDir,
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
            };
            using (var p = Process.Start(psi))
            {
                if (p == null) throw new Exception("Failed to start tar.");
                // Both pipes are drained asynchronously before the wait, so tar cannot stall on a
                // full output buffer and run into the timeout.
                var stdoutTask = p.StandardOutput.ReadToEndAsync();
                var stderrTask = p.StandardError.ReadToEndAsync();
                // Waits up to 180,000 ms, three minutes. On timeout the process is killed and the
                // extraction is reported as failed, possibly leaving a partial tree.
                if (!p.WaitForExit(180_000))
                {
                    try { p.Kill(); } catch { }
                    throw new Exception("tar extraction timed out.");
                }
                stdoutTask.GetAwaiter().GetResult();
                var stderr = stderrTask.GetAwaiter().GetResult();
                // A nonzero exit code throws with tar's stderr text, which InstallAllocsFixes
                // turns into its failure message.
                if (p.ExitCode != 0)
                    throw new Exception($"tar exited {p.ExitCode}: {stderr}");
            }
        }
    }
}
