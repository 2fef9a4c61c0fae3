/*
 * Serves a remote file browser and editor: each public method takes a protocol request, resolves
 * its path through OpenPath and returns a response object, turning every exception into the
 * response's Error text instead of throwing. OpenPath recomputes the roots from GetRoots on every
 * call and passes them to SafeFilePath.Open together with the requested path. Save, Mkdir, Delete,
 * Rename, Copy, Extract and Upload take the shared SafeFilePath.MutationGate lock before opening
 * any path, while List, Read and Download run without it. Whole-file reads and writes are bounded
 * by MaxReadBytes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.IO.Compression;
using System.Linq;
using CylaLix.Protocol;

namespace CylaLix.Agent
{
    /// <summary>Game file browser/editor over Save Game, Saves, User Data, Mods and the server root. Text reads are capped.</summary>
    public static class FileBrowser
    {
        /// <summary>
        /// 10 * 1024 * 1024 = 10,485,760 bytes. It bounds Read's copy and Save's encoded content,
        /// and Upload's Base64 length limit is derived from it.
        /// </summary>
        const long MaxReadBytes = 10 * 1024 * 1024;

        /// <summary>
        /// Roots are collected in a fixed order: Save Game, Saves, User Data, Mods, Server Root.
        /// Each lookup has its own try, so one failing source does not drop the others, and only
        /// directories that exist are added. Mods sits inside Server Root, so those two roots
        /// overlap.
        /// </summary>
        public static FilesRootsResponse GetRoots()
        {
            var roots = new List<FilesRootEntry>();
            string userDir = null;
            // If this lookup throws, userDir stays null, User Data is skipped and Saves falls back
            // to being derived from the save directory.
            try { userDir = GameIO.GetUserGameDataDir(); } catch { }
            try
            {
                // The world being played, owner-visible even when the Server Browser
                // chose a different user root.
                string saveDir = GameIO.GetSaveGameDir();
                if (!string.IsNullOrEmpty(saveDir) && Directory.Exists(saveDir))
                    roots.Add(new FilesRootEntry { Name = "Save Game", Path = saveDir });
                // With a user data dir, Saves is simply "<userDir>/Saves". Otherwise it is
                // accepted only if it can be recognised two levels above the current save.
                string savesDir = !string.IsNullOrEmpty(userDir) ? Path.Combine(userDir, "Saves") : TryGetStandardSavesDir(saveDir);
                if (!string.IsNullOrEmpty(savesDir) && Directory.Exists(savesDir))
                    roots.Add(new FilesRootEntry { Name = "Saves", Path = savesDir });
            }
            catch { }
            try { if (!string.IsNullOrEmpty(userDir) && Directory.Exists(userDir)) roots.Add(new FilesRootEntry { Name = "User Data", Path = userDir }); } catch { }
            try
            {
                string modsDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Mods");
                if (Directory.Exists(modsDir)) roots.Add(new FilesRootEntry { Name = "Mods", Path = modsDir });
            }
            catch { }
            try
            {
                string serverDir = AppDomain.CurrentDomain.BaseDirectory;
                if (Directory.Exists(serverDir)) roots.Add(new FilesRootEntry { Name = "Server Root", Path = serverDir });
            }
            catch { }
            return new FilesRootsResponse { Roots = roots.ToArray() };
        }

        /// <summary>
        /// Returns the grandparent of saveDir, but only when that directory is named "Saves". For
        /// example, "A/Saves/W/G" gives parent "A/Saves/W" and grandparent "A/Saves", which
        /// matches. Any other layout, empty input or exception yields null.
        /// </summary>
        static string TryGetStandardSavesDir(string saveDir)
        {
            if (string.IsNullOrEmpty(saveDir)) return null;
            try
            {
                string world = Path.GetDirectoryName(saveDir);
                string game = string.IsNullOrEmpty(world) ? null : Path.GetDirectoryName(world);
                if (string.IsNullOrEmpty(game)) return null;
                // The name match ignores case only on Windows.
                return string.Equals(Path.GetFileName(game), "Saves", GetPathComparison()) ? game : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// The roots are rebuilt on every call, so a root that appears or disappears while the game
        /// runs takes effect on the next request.
        /// </summary>
        static SafeFilePath OpenPath(string path, bool directory = false, bool createParents = false)
        {
            return SafeFilePath.Open(GetRoots().Roots.Select(root => root.Path), path, directory, createParents);
        }

        /// <summary>
        /// Each child name starts as "blocked" and becomes "dir" or "file" only when opening it
        /// succeeds. Entries that fail with IO or access errors therefore stay listed, without size
        /// or time, instead of aborting the whole listing.
        /// </summary>
        public static FilesListResponse List(FilesListRequest req)
        {
            string p = req?.Path ?? "";
            try
            {
                using (var target = OpenPath(p, true))
                {
                    var entries = new List<FilesEntry>();
                    foreach (string name in target.Directory.Names().OrderBy(n => n))
                    {
                        var entry = new FilesEntry { Name = name, Type = "blocked" };
                        try
                        {
                            // The attribute bit decides whether the child is opened as a directory
                            // (for its modified time) or as a file (for its length and modified
                            // time).
                            if ((target.Directory.Attributes(name) & FileAttributes.Directory) != 0)
                            {
                                using (var child = target.Directory.OpenDirectory(name))
                                { entry.Type = "dir"; entry.Modified = child.ModifiedUtc.ToString("o"); }
                            }
                            else
                                using (var fs = target.Directory.OpenFile(name, false, false)) { entry.Type = "file"; entry.Size = fs.Length; entry.Modified = NativeFileDirectory.ModifiedUtcOf(fs).ToString("o"); }
                        }
                        catch (IOException) { }
                        catch (UnauthorizedAccessException) { }
                        entries.Add(entry);
                    }
                    // Parent is derived textually from the request path, not from the resolved
                    // directory. Final ordering puts directories first and then sorts by name,
                    // with files and blocked entries sharing the second group.
                    return new FilesListResponse
                    {
                        Path = p, Parent = Path.GetDirectoryName(p),
                        Entries = entries.OrderBy(e => e.Type == "dir" ? 0 : 1).ThenBy(e => e.Name).ToArray()
                    };
                }
            }
            catch (Exception ex) { return new FilesListResponse { Path = p, Error = ex.Message }; }
        }

        /// <summary>
        /// The raw bytes are captured before decoding, so Size and Version describe the bytes on
        /// disk while Content is the decoded text. The error response carries no Path.
        /// </summary>
        public static FilesReadResponse Read(FilesReadRequest req)
        {
            string p = req?.Path ?? "";
            try
            {
                using (var target = OpenPath(p))
                using (var fs = target.Directory.OpenFile(target.Name, false, false))
                using (var ms = new MemoryStream())
                {
                    // MaxReadBytes is passed as the limit of the copy into memory.
                    SafeFilePath.CopyBounded(fs, ms, MaxReadBytes);
                    var bytes = ms.ToArray();
                    // Writing the bytes left the stream positioned at the end. Without this rewind
                    // ReadToEnd would return an empty string.
                    ms.Position = 0;
                    // The reader honours a byte order mark if one is present and otherwise decodes
                    // as UTF-8.
                    using (var sr = new StreamReader(ms, Encoding.UTF8, true))
                        return new FilesReadResponse
                        {
                            Path = p, Name = target.Name, Content = sr.ReadToEnd(), Size = bytes.Length,
                            Modified = NativeFileDirectory.ModifiedUtcOf(fs).ToString("o"),
                            Version = SafeFilePath.Version(bytes)
                        };
                }
            }
            catch (Exception ex) { return new FilesReadResponse { Error = ex.Message }; }
        }

        public static FilesSaveResponse Save(FilesSaveRequest req)
        {
            string p = req?.Path ?? "";
            try
            {
                string content = req?.Content ?? "";
                // The encoded size is measured before the byte array is allocated, so content over
                // 10,485,760 bytes is rejected without building it.
                if (Encoding.UTF8.GetByteCount(content) > MaxReadBytes) throw new IOException("File too large to edit (max 10MB).");
                var bytes = Encoding.UTF8.GetBytes(content);
                // The write receives the client's ExpectedVersion (null when the request is null),
                // and the version it returns is sent back to the client.
                lock (SafeFilePath.MutationGate)
                using (var target = OpenPath(p))
                    return new FilesSaveResponse { Saved = p, Size = bytes.Length, Version = target.AtomicWrite(bytes, req != null ? req.ExpectedVersion : null) };
            }
            catch (Exception ex) { return new FilesSaveResponse { Error = ex.Message }; }
        }

        public static FilesGenericResponse Mkdir(FilesMkdirRequest req)
        {
            string p = req?.Path ?? "";
            try
            {
                // Opening the path as a directory with createParents set is the whole operation.
                // Nothing else is done with the handle.
                lock (SafeFilePath.MutationGate)
                using (OpenPath(p, true, true)) return new FilesGenericResponse { Ok = true, Path = p };
            }
            catch (Exception ex) { return new FilesGenericResponse { Error = ex.Message }; }
        }

        public static FilesGenericResponse Delete(FilesDeleteRequest req)
        {
            string p = req?.Path ?? "";
            try
            {
                // The entry is deleted by name through its parent directory handle.
                lock (SafeFilePath.MutationGate)
                using (var target = OpenPath(p))
                { SafeFilePath.DeleteTree(target.Directory, target.Name); return new FilesGenericResponse { Ok = true, Path = p }; }
            }
            catch (Exception ex) { return new FilesGenericResponse { Error = ex.Message }; }
        }

        public static FilesGenericResponse Rename(FilesRenameRequest req)
        {
            try
            {
                string newName = req?.NewName ?? "";
                // The new name is validated before the lock is taken, so a bad name fails without
                // touching the disk.
                NativeFileDirectory.CheckName(newName);
                lock (SafeFilePath.MutationGate)
                using (var old = OpenPath(req?.OldPath ?? ""))
                {
                    old.Directory.Attributes(old.Name);
                    old.Directory.Move(old.Name, old.Directory, newName, false);
                    // The reported path combines the directory of the old path with the new name.
                    // The move stays inside the same directory handle.
                    return new FilesGenericResponse { Ok = true, Path = Path.Combine(Path.GetDirectoryName(old.Path), newName) };
                }
            }
            catch (Exception ex) { return new FilesGenericResponse { Error = ex.Message }; }
        }

        /// <summary>
        /// The copy is built inside a fresh ".rb-copy-&lt;guid&gt;" staging folder in the
        /// destination and then moved to its final name. A copy that fails midway therefore leaves
        /// nothing under that name, and the finally block removes the staging folder in every case.
        /// </summary>
        public static FilesGenericResponse Copy(FilesCopyRequest req)
        {
            try
            {
                string sourcePath = req?.SourcePath ?? "";
                // The file-or-folder decision comes from the raw request path, before root
                // resolution and before the lock.
                bool sourceIsDirectory = Directory.Exists(sourcePath);
                lock (SafeFilePath.MutationGate)
                using (var source = OpenPath(sourcePath, sourceIsDirectory))
                using (var destination = OpenPath(req?.DestinationDirectory ?? "", true))
                using (var file = sourceIsDirectory ? null : source.Directory.OpenFile(source.Name, false, false))
                {
                    // Copying a folder into itself or into one of its own descendants is refused
                    // up front.
                    if (sourceIsDirectory && SafeFilePath.Contains(source.Path, destination.Path)) throw new IOException("Cannot copy a folder into itself");
                    // If "notes.txt" already exists, the copy becomes "notes - Copy.txt", then
                    // "notes - Copy (2).txt", and so on.
                    string destinationName = UniqueCopyName(destination.Directory, Path.GetFileName(source.Path), sourceIsDirectory);
                    string staging = ".rb-copy-" + Guid.NewGuid().ToString("N");
                    // This flag is set only after CreateDirectory returns, so the cleanup deletes
                    // only a folder this call created. Cleanup errors are swallowed so they don't
                    // replace the real result.
                    bool stagingCreated = false;
                    try
                    {
                        using (var stagingDirectory = destination.Directory.CreateDirectory(staging, false, true))
                        {
                            stagingCreated = true;
                            long size = sourceIsDirectory ? SafeFilePath.CopyDirectory(source.Directory, stagingDirectory, "payload") : SafeFilePath.CopyFile(file, stagingDirectory, "payload");
                            stagingDirectory.Move("payload", destination.Directory, destinationName, false);
                            return new FilesGenericResponse { Ok = true, Path = Path.Combine(destination.Path, destinationName), Size = size };
                        }
                    }
                    finally { if (stagingCreated) try { SafeFilePath.DeleteTree(destination.Directory, staging); } catch { } }
                }
            }
            catch (Exception ex) { return new FilesGenericResponse { Error = ex.Message }; }
        }

        /// <summary>A copy that overwrites an existing entry would make Browser copy
        /// look like a successful clipboard operation while deleting the destination.
        /// Prefer a neighbouring unused human name.</summary>
        static string UniqueCopyName(NativeFileDirectory destination, string sourceName, bool directory)
        {
            // Folders keep their whole name as the stem, so a folder "a.b" becomes "a.b - Copy"
            // while a file "a.b" becomes "a - Copy.b". Names " - Copy" through " - Copy (999)" are
            // tried, and then the method throws.
            if (!destination.Exists(sourceName)) return sourceName;
            string stem = directory ? sourceName : Path.GetFileNameWithoutExtension(sourceName);
            string extension = directory ? "" : Path.GetExtension(sourceName);
            for (int i = 1; i <= 999; i++)
            {
                string suffix = i == 1 ? " - Copy" : " - Copy (" + i + ")";
                string candidate = stem + suffix + extension;
                if (!destination.Exists(candidate)) return candidate;
            }
            throw new IOException("Could not choose an unused copy name");
        }

        public static FilesGenericResponse Extract(FilesExtractRequest req)
        {
            try
            {
                string p = req?.Path ?? "";
                // Without an explicit destination, the archive is extracted beside itself into a
                // folder named after it minus its extension. For example, "Mods/pack.zip" goes to
                // "Mods/pack".
                string dest = string.IsNullOrEmpty(req != null ? req.Dest : null) ? Path.Combine(Path.GetDirectoryName(p) ?? "", Path.GetFileNameWithoutExtension(p)) : req.Dest;
                lock (SafeFilePath.MutationGate)
                using (var source = OpenPath(p))
                using (var target = OpenPath(dest))
                {
                    // The reported Size is whatever ExtractTo returns.
                    var size = source.ExtractTo(target);
                    return new FilesGenericResponse { Ok = true, Path = dest, Size = size };
                }
            }
            catch (Exception ex) { return new FilesGenericResponse { Error = ex.Message }; }
        }

        public static FilesGenericResponse Upload(FilesUploadRequest req)
        {
            try
            {
                string name = req?.Name ?? "";
                NativeFileDirectory.CheckName(name);
                string encoded = req != null && req.DataB64 != null ? req.DataB64 : "";
                // 10,485,760 bytes encode to 4 × ceil(10,485,760 / 3) = 13,981,016 Base64
                // characters. Checking the string length first rejects oversize uploads before
                // decoding. Invalid Base64 fails in the decode and comes back as an Error.
                if (encoded.Length > 13_981_016) throw new IOException("File too large to upload (max 10MB).");
                byte[] data = Convert.FromBase64String(encoded);
                // The destination path is the request folder combined with the checked file name.
                string destPath = Path.Combine(req?.Path ?? "", name);
                lock (SafeFilePath.MutationGate)
                using (var target = OpenPath(destPath))
                { target.AtomicWrite(data); return new FilesGenericResponse { Ok = true, Path = destPath, Size = data.Length }; }
            }
            catch (Exception ex) { return new FilesGenericResponse { Error = ex.Message }; }
        }

        /// <summary>
        /// Serves one chunk at a time. A negative offset is clamped to zero, and an offset exactly
        /// at the end yields an empty chunk with Eof set.
        /// </summary>
        public static FilesDownloadResponse Download(FilesDownloadRequest req)
        {
            try
            {
                using (var target = OpenPath(req?.Path ?? ""))
                using (var fs = target.Directory.OpenFile(target.Name, false, false))
                {
                    long size = fs.Length;
                    long offset = Math.Max(0, req != null ? req.Offset : 0);
                    if (offset > size) throw new IOException("Download offset is past the end of the file");
                    int count = req != null ? req.Count : 0;
                    // Chunks default to 2MB and are capped at 4MB so a single
                    // response stays a bounded JSON frame.
                    int toRead = (int)Math.Min(Math.Min(count > 0 ? count : 2 * 1024 * 1024, 4 * 1024 * 1024), size - offset);
                    var buf = new byte[toRead];
                    fs.Position = offset;
                    int got = 0;
                    // A single Read may return fewer bytes than asked, so the loop repeats until
                    // the chunk is full. It stops early if the file ends sooner, for example when
                    // the file shrank, and the buffer is then trimmed to the bytes actually read.
                    while (got < toRead)
                    {
                        int n = fs.Read(buf, got, toRead - got);
                        if (n == 0) break;
                        got += n;
                    }
                    if (got != buf.Length) Array.Resize(ref buf, got);
                    return new FilesDownloadResponse { Name = target.Name, Size = size, Offset = offset, Eof = offset + got >= size, DataB64 = Convert.ToBase64String(buf) };
                }
            }
            catch (Exception ex) { return new FilesDownloadResponse { Error = ex.Message }; }
        }

        static StringComparison GetPathComparison()
        {
            // Windows paths compare case-insensitively, and all other platforms compare exactly.
            return NativeFileDirectory.Windows ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        }
    }
}
