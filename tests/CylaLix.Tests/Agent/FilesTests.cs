/*
 * Tests the agent's file manager RPCs on real folders. files_roots reports the allowed roots.
 * list, read, save, mkdir, rename, copy, delete, upload, download and extract are checked inside
 * those roots, and paths outside them, relative paths and ".." escapes are refused. Saves use a
 * version token, so a stale version is rejected. Each test works in its own GUID-named folder
 * under the Save Game root, so runs do not collide. ServerFilesTests covers the mod dependency
 * check, disabling and installing mods, URL and name validation, config file discovery, and the
 * knowledge snapshot.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CylaLix.Tests.Agent
{
    public class FilesTests
    {
        /// <summary>A fresh folder of the test's own inside the "Save Game" root the agent reports.</summary>
        private static string NewFolder()
        {
            var roots = (JArray)AgentServer.Rpc("files_roots")["roots"];
            // First throws if the agent reports no root named "Save Game", which fails the calling
            // test at once.
            string save = (string)roots.First(r => (string)r["name"] == "Save Game")["path"];
            // The "N" format gives 32 hex digits without hyphens, so every call names a new
            // folder.
            string dir = Path.Combine(save, "files-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        [Fact]
        public void RootsListReadSaveWithVersionCheck()
        {
            var roots = (JArray)AgentServer.Rpc("files_roots")["roots"];
            Assert.Contains(roots, r => (string)r["name"] == "Saves");
            // The User Data root must be exactly the UserData folder under the agent's data
            // folder.
            Assert.Contains(roots, r => (string)r["name"] == "User Data" && (string)r["path"] == Path.Combine(AgentServer.DataFolder, "UserData"));

            string dir = NewFolder();
            Directory.CreateDirectory(Path.Combine(dir, "sub"));
            File.WriteAllText(Path.Combine(dir, "a.txt"), "hello");
            var list = AgentServer.Rpc("files_list", new { path = dir });
            var entries = (JArray)list["entries"];
            // The folder "sub" comes before "a.txt" even though "a.txt" sorts first by name, so
            // the listing puts directories ahead of files.
            Assert.Equal(new[] { "sub", "a.txt" }, entries.Select(e => (string)e["name"]).ToArray());
            Assert.Equal("dir", (string)entries[0]["type"]);
            // The size is 5 because "hello" is five bytes.
            Assert.Equal(5L, (long)entries[1]["size"]);

            var read = AgentServer.Rpc("files_read", new { path = Path.Combine(dir, "a.txt") });
            Assert.Equal("hello", (string)read["content"]);
            // The version is an opaque token that a save must present to prove it saw the current
            // contents.
            string version = (string)read["version"];

            // The matching version lets this save through, and the absence of an error means it
            // succeeded.
            var saved = AgentServer.Rpc("files_save", new { path = Path.Combine(dir, "a.txt"), content = "changed", expectedVersion = version });
            Assert.Null((string)saved["error"]);
            Assert.Equal("changed", File.ReadAllText(Path.Combine(dir, "a.txt")));

            // The old version no longer matches: the save is refused and the file stays.
            var stale = AgentServer.Rpc("files_save", new { path = Path.Combine(dir, "a.txt"), content = "lost", expectedVersion = version });
            Assert.NotNull((string)stale["error"]);
            Assert.Equal("changed", File.ReadAllText(Path.Combine(dir, "a.txt")));
            // The version returned by the save equals what a fresh read reports, so a client can
            // keep saving with the token from its last save.
            Assert.Equal((string)saved["version"], (string)AgentServer.Rpc("files_read", new { path = Path.Combine(dir, "a.txt") })["version"]);
        }

        [Fact]
        public void PathsOutsideTheRootsAreRefused()
        {
            // A file in the system temp folder, which lies outside every reported root.
            string outside = Path.Combine(Path.GetTempPath(), "cylalix-outside-" + Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllText(outside, "secret");
            try
            {
                Assert.NotNull((string)AgentServer.Rpc("files_read", new { path = outside })["error"]);
                Assert.NotNull((string)AgentServer.Rpc("files_save", new { path = outside, content = "x" })["error"]);
                // The refused save left the file contents untouched.
                Assert.Equal("secret", File.ReadAllText(outside));
                string dir = NewFolder();
                // A relative path and a ".." escape are refused as well.
                Assert.NotNull((string)AgentServer.Rpc("files_read", new { path = "a.txt" })["error"]);
                // Six ".." steps from a folder one level below the Save Game root climb above that
                // root, so the resolved path falls outside and is refused.
                Assert.NotNull((string)AgentServer.Rpc("files_list", new { path = Path.Combine(dir, "..", "..", "..", "..", "..", "..") })["error"]);
                // A new name containing a separator and ".." would move the file to another
                // folder, so the rename is refused.
                Assert.False((bool)AgentServer.Rpc("files_rename", new { oldPath = Path.Combine(dir, "x"), newName = "../y" })["ok"]);
            }
            finally { File.Delete(outside); }
        }

        [Fact]
        public void MkdirRenameCopyDelete()
        {
            string dir = NewFolder();
            // Both "one" and "two" are created by a single call.
            var mk = AgentServer.Rpc("files_mkdir", new { path = Path.Combine(dir, "one", "two") });
            Assert.True((bool)mk["ok"]);
            Assert.True(Directory.Exists(Path.Combine(dir, "one", "two")));

            File.WriteAllText(Path.Combine(dir, "one", "f.txt"), "data");
            var ren = AgentServer.Rpc("files_rename", new { oldPath = Path.Combine(dir, "one", "f.txt"), newName = "g.txt" });
            Assert.True((bool)ren["ok"]);
            Assert.True(File.Exists(Path.Combine(dir, "one", "g.txt")));
            Assert.False(File.Exists(Path.Combine(dir, "one", "f.txt")));

            // Copying into the source's own folder adds " - Copy" before the extension, giving "g
            // - Copy.txt".
            var copy = AgentServer.Rpc("files_copy", new { sourcePath = Path.Combine(dir, "one", "g.txt"), destinationDirectory = Path.Combine(dir, "one") });
            Assert.True((bool)copy["ok"]);
            Assert.Equal("data", File.ReadAllText(Path.Combine(dir, "one", "g - Copy.txt")));
            // A folder copy is recursive and includes the empty subfolder "two", with " - Copy"
            // appended to the folder name.
            var folderCopy = AgentServer.Rpc("files_copy", new { sourcePath = Path.Combine(dir, "one"), destinationDirectory = dir });
            Assert.True((bool)folderCopy["ok"]);
            Assert.True(File.Exists(Path.Combine(dir, "one - Copy", "g.txt")));
            Assert.True(Directory.Exists(Path.Combine(dir, "one - Copy", "two")));
            // A folder is not copied into itself.
            Assert.False((bool)AgentServer.Rpc("files_copy", new { sourcePath = Path.Combine(dir, "one"), destinationDirectory = Path.Combine(dir, "one", "two") })["ok"]);

            // A folder that still holds files and subfolders is deleted with all its contents.
            var del = AgentServer.Rpc("files_delete", new { path = Path.Combine(dir, "one") });
            Assert.True((bool)del["ok"]);
            Assert.False(Directory.Exists(Path.Combine(dir, "one")));
            // Deleting a path that no longer exists answers ok false.
            Assert.False((bool)AgentServer.Rpc("files_delete", new { path = Path.Combine(dir, "one") })["ok"]);
        }

        [Fact]
        public void UploadDownloadPagedAndExtract()
        {
            string dir = NewFolder();
            var bytes = Encoding.ASCII.GetBytes("0123456789");
            // File contents travel as Base64 in the RPC.
            var up = AgentServer.Rpc("files_upload", new { path = dir, name = "u.bin", dataB64 = Convert.ToBase64String(bytes) });
            Assert.True((bool)up["ok"]);
            Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(dir, "u.bin")));
            // A name with ".." is refused even when the data is empty.
            Assert.False((bool)AgentServer.Rpc("files_upload", new { path = dir, name = "../u.bin", dataB64 = "" })["ok"]);

            // Paging starts at offset 0 with 4 bytes, giving "0123". eof is false and size reports
            // the full 10 bytes.
            var first = AgentServer.Rpc("files_download", new { path = Path.Combine(dir, "u.bin"), offset = 0, count = 4 });
            Assert.Equal("0123", Encoding.ASCII.GetString(Convert.FromBase64String((string)first["dataB64"])));
            Assert.False((bool)first["eof"]);
            Assert.Equal(10L, (long)first["size"]);
            // From offset 8 only two of the ten bytes remain, so the page holds "89" and eof is
            // true.
            var last = AgentServer.Rpc("files_download", new { path = Path.Combine(dir, "u.bin"), offset = 8, count = 4 });
            Assert.Equal("89", Encoding.ASCII.GetString(Convert.FromBase64String((string)last["dataB64"])));
            Assert.True((bool)last["eof"]);
            // Offset 11 lies past the 10 byte file, so an error is returned.
            Assert.NotNull((string)AgentServer.Rpc("files_download", new { path = Path.Combine(dir, "u.bin"), offset = 11 })["error"]);

            string zip = Path.Combine(dir, "pack.zip");
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                using (var w = new StreamWriter(archive.CreateEntry("inner/x.txt").Open())) w.Write("zipped");
                // The trailing slash makes this a directory entry with no file, which checks that
                // empty folders are extracted too.
                archive.CreateEntry("empty/");
            }
            // The archive is extracted into a new folder beside it, named after the archive
            // without ".zip", giving "pack".
            var ex = AgentServer.Rpc("files_extract", new { path = zip });
            Assert.True((bool)ex["ok"]);
            Assert.Equal("zipped", File.ReadAllText(Path.Combine(dir, "pack", "inner", "x.txt")));
            Assert.True(Directory.Exists(Path.Combine(dir, "pack", "empty")));
            // The destination must not exist yet.
            Assert.False((bool)AgentServer.Rpc("files_extract", new { path = zip })["ok"]);

            // An archive whose only entry climbs out of the extraction folder with "..".
            string evil = Path.Combine(dir, "evil.zip");
            using (var archive = ZipFile.Open(evil, ZipArchiveMode.Create))
                using (var w = new StreamWriter(archive.CreateEntry("../escape.txt").Open())) w.Write("out");
            Assert.False((bool)AgentServer.Rpc("files_extract", new { path = evil })["ok"]);
            Assert.False(File.Exists(Path.Combine(dir, "escape.txt")));
            // The refusal leaves neither the escaped file nor a partly filled "evil" folder
            // behind.
            Assert.False(Directory.Exists(Path.Combine(dir, "evil")));
        }
    }

    /// <summary>
    /// Tests against the data folder's Mods directory and a serverconfig.xml written next to the
    /// test binaries.
    /// </summary>
    public class ServerFilesTests
    {
        private static string ModsFolder => Path.Combine(AgentServer.DataFolder, "Mods");

        [Fact]
        public void DepCheckFindsAndDisableMovesTheCompanionMod()
        {
            // The folder name differs from the mod name, so detection must read the Name in
            // ModInfo.xml and not rely on the folder name.
            string prisma = Path.Combine(ModsFolder, "PrismaRenamed");
            Directory.CreateDirectory(prisma);
            File.WriteAllText(Path.Combine(prisma, "ModInfo.xml"), "<xml><Name value=\"PrismaCore\" /><Version value=\"1.2.3\" /></xml>");
            // This folder holds no ModInfo.xml, yet dep_check still reports it as present.
            string allocs = Path.Combine(ModsFolder, "Allocs_CommandExtensions");
            Directory.CreateDirectory(allocs);
            try
            {
                var deps = (JArray)AgentServer.Rpc("dep_check")["deps"];
                var p = deps.First(d => (string)d["id"] == "prismacore");
                Assert.True((bool)p["present"]);
                Assert.Equal(prisma, (string)p["location"]);
                Assert.Equal("1.2.3", (string)p["version"]);
                // The note names the folder in which the mod was found.
                Assert.Contains("PrismaRenamed", (string)p["note"]);
                Assert.True((bool)deps.First(d => (string)d["id"] == "allocs")["present"]);

                // Disabling moves the mod folder out of Mods into CylaLixDisabledMods under the
                // data folder, while the CylaLix folder stays in Mods.
                var disabled = AgentServer.Rpc("dep_disable_prisma");
                Assert.True((bool)disabled["ok"]);
                Assert.False(Directory.Exists(prisma));
                Assert.True(Directory.Exists(Path.Combine(AgentServer.DataFolder, "CylaLixDisabledMods")));
                Assert.True(Directory.Exists(Path.Combine(ModsFolder, "CylaLix")));
                // Once moved, dep_check no longer reports the mod.
                Assert.False((bool)AgentServer.Rpc("dep_check")["deps"].First(d => (string)d["id"] == "prismacore")["present"]);
            }
            finally { if (Directory.Exists(allocs)) Directory.Delete(allocs, true); }
        }

        [Fact]
        public void InstallsAnswerWithTheirOwnErrorWhenTheDownloadFails()
        {
            // The sorted folder list taken before the installs shows afterwards that no failed
            // install left a folder behind.
            var before = Directory.GetDirectories(ModsFolder).OrderBy(d => d).ToArray();
            var prisma = AgentServer.Rpc("dep_install_prisma");
            Assert.False((bool)prisma["ok"]);
            // Each dependency install reports its failure with its own prefix, so the two messages
            // can be told apart.
            Assert.StartsWith("PrismaCore install failed", (string)prisma["message"]);
            var allocs = AgentServer.Rpc("dep_install_allocs");
            Assert.False((bool)allocs["ok"]);
            Assert.StartsWith("Allocs install failed", (string)allocs["message"]);

            // A plain http URL is rejected before any download is attempted.
            Assert.Equal("URL must be https://", (string)AgentServer.Rpc("mod_install", new { modName = "Extra", url = "http://127.0.0.1:" + AgentServer.Port + "/downloads/extra.zip" })["error"]);
            Assert.Equal("modName + url required", (string)AgentServer.Rpc("mod_install", new { modName = "Extra" })["error"]);
            // A name such as "../.." fails the alphanumeric rule before the URL is used.
            Assert.Equal("modName must be alphanumeric", (string)AgentServer.Rpc("mod_install", new { modName = "../..", url = "https://127.0.0.1:1/x.zip" })["error"]);
            // The panel stand-in speaks plain http, so an https download from it fails and nothing is installed.
            File.WriteAllBytes(Path.Combine(AgentServer.DataFolder, "downloads", "extra.zip"), new byte[] { 0x50, 0x4b, 5, 6 });
            var install = AgentServer.Rpc("mod_install", new { modName = "Extra", url = "https://127.0.0.1:" + AgentServer.Port + "/downloads/extra.zip" });
            Assert.False((bool)install["ok"]);
            Assert.NotNull((string)install["error"]);
            // The Mods folder list matches the one taken before the installs, so nothing was
            // added.
            Assert.Equal(before, Directory.GetDirectories(ModsFolder).OrderBy(d => d).ToArray());
        }

        [Fact]
        public void ConfigPathAndKnowledgeSnapshot()
        {
            // A config file placed beside the test binaries, where config_file_path probes for it.
            string config = Path.Combine(AppContext.BaseDirectory, "serverconfig.xml");
            File.WriteAllText(config, "<ServerSettings><property name=\"ServerName\" value=\"Misc Test Server\" /><property name=\"ServerPassword\" value=\"hunter2\" /></ServerSettings>");
            try
            {
                var path = AgentServer.Rpc("config_file_path");
                Assert.Equal(Path.GetFullPath(config), (string)path["path"]);
                // The source prefix "probe:" shows that the path was found by probing rather than
                // given.
                Assert.StartsWith("probe:", (string)path["source"]);

                var snap = AgentServer.Rpc("ai_knowledge_snapshot");
                Assert.True((bool)snap["ok"]);
                var props = (JArray)snap["properties"];
                Assert.Equal("Misc Test Server", (string)props.First(p => (string)p["name"] == "ServerName")["value"]);
                // The snapshot includes ServerName but leaves the ServerPassword property out.
                Assert.DoesNotContain(props, p => (string)p["name"] == "ServerPassword");
            }
            finally { File.Delete(config); }
            // With the file deleted, the probe finds nothing and the source is "none".
            var none = AgentServer.Rpc("config_file_path");
            Assert.Equal("none", (string)none["source"]);
        }
    }
}
