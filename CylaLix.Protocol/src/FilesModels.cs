/*
 * Declares the JSON bodies for server file operations, dependency checks and installs, mod
 * downloads and the server knowledge snapshot. Each wire name is fixed by its JsonProperty string.
 * Renaming a C# property leaves the JSON unchanged, but editing the attribute string breaks the
 * other side. String and array properties start as "" or an empty array, so a body that lacks
 * those keys still deserializes to non-null values. Every Error is nullable and stays null unless
 * set.
 */
using System;
using Newtonsoft.Json;

namespace CylaLix.Protocol;

// Server file browser, dependency and mod installs, and the server knowledge snapshot.

public sealed class FilesListRequest
{
    [JsonProperty("path")] public string Path { get; set; } = "";
}

public sealed class FilesListResponse
{
    [JsonProperty("path")] public string Path { get; set; } = "";
    [JsonProperty("parent")] public string Parent { get; set; } = "";
    /// <summary>
    /// Starts as an empty array, so a reader need not null-check it when the key is absent.
    /// </summary>
    [JsonProperty("entries")] public FilesEntry[] Entries { get; set; } = Array.Empty<FilesEntry>();
    [JsonProperty("error")] public string? Error { get; set; }
}

/// <summary>
/// Type is "dir" or "file"; Modified is in round-trip ("o") form.
/// </summary>
public sealed class FilesEntry
{
    [JsonProperty("name")] public string Name { get; set; } = "";
    [JsonProperty("type")] public string Type { get; set; } = "";
    /// <summary>
    /// A long, so entries larger than int range still fit.
    /// </summary>
    [JsonProperty("size")] public long Size { get; set; }
    [JsonProperty("modified")] public string Modified { get; set; } = "";
}

public sealed class FilesReadRequest
{
    [JsonProperty("path")] public string Path { get; set; } = "";
}

/// <summary>
/// Version names the content read; a save passes it back as ExpectedVersion.
/// </summary>
public sealed class FilesReadResponse
{
    [JsonProperty("path")] public string Path { get; set; } = "";
    [JsonProperty("name")] public string Name { get; set; } = "";
    [JsonProperty("content")] public string Content { get; set; } = "";
    /// <summary>
    /// An int here, unlike FilesEntry.Size, so the size reported for read content is held to int
    /// range.
    /// </summary>
    [JsonProperty("size")] public int Size { get; set; }
    [JsonProperty("modified")] public string Modified { get; set; } = "";
    [JsonProperty("version")] public string Version { get; set; } = "";
    [JsonProperty("error")] public string? Error { get; set; }
}

public sealed class FilesSaveRequest
{
    [JsonProperty("path")] public string Path { get; set; } = "";
    [JsonProperty("content")] public string Content { get; set; } = "";
    /// <summary>
    /// Empty by default; the value a save compares against is the Version string of an earlier
    /// read.
    /// </summary>
    [JsonProperty("expectedVersion")] public string ExpectedVersion { get; set; } = "";
}

public sealed class FilesSaveResponse
{
    [JsonProperty("saved")] public string Saved { get; set; } = "";
    [JsonProperty("size")] public int Size { get; set; }
    [JsonProperty("version")] public string Version { get; set; } = "";
    [JsonProperty("error")] public string? Error { get; set; }
}

public sealed class FilesMkdirRequest
{
    [JsonProperty("path")] public string Path { get; set; } = "";
}

public sealed class FilesDeleteRequest
{
    [JsonProperty("path")] public string Path { get; set; } = "";
}

public sealed class FilesRenameRequest
{
    /// <summary>
    /// Rename takes the full current path but only a new name, not a destination path.
    /// </summary>
    [JsonProperty("oldPath")] public string OldPath { get; set; } = "";
    [JsonProperty("newName")] public string NewName { get; set; } = "";
}

public sealed class FilesCopyRequest
{
    [JsonProperty("sourcePath")] public string SourcePath { get; set; } = "";
    /// <summary>
    /// Copy names a destination directory, not a target file name.
    /// </summary>
    [JsonProperty("destinationDirectory")] public string DestinationDirectory { get; set; } = "";
}

public sealed class FilesExtractRequest
{
    [JsonProperty("path")] public string Path { get; set; } = "";
    [JsonProperty("dest")] public string Dest { get; set; } = "";
}

public sealed class FilesUploadRequest
{
    [JsonProperty("path")] public string Path { get; set; } = "";
    [JsonProperty("name")] public string Name { get; set; } = "";
    /// <summary>
    /// File bytes travel as one Base64 string inside the JSON body.
    /// </summary>
    [JsonProperty("dataB64")] public string DataB64 { get; set; } = "";
}

public sealed class FilesDownloadRequest
{
    [JsonProperty("path")] public string Path { get; set; } = "";
    /// <summary>
    /// Offset is a long and Count an int. A download can therefore start anywhere in a large file
    /// but returns at most an int-sized slice per request.
    /// </summary>
    [JsonProperty("offset")] public long Offset { get; set; }
    [JsonProperty("count")] public int Count { get; set; }
}

public sealed class DepCheckResponse
{
    [JsonProperty("deps")] public DepStatus[] Deps { get; set; } = Array.Empty<DepStatus>();
    [JsonProperty("error")] public string? Error { get; set; }
}

public sealed class DepStatus
{
    /// <summary>
    /// Id, Name and Note describe the dependency itself. Present, Location and Version describe
    /// what was found on the server.
    /// </summary>
    [JsonProperty("id")] public string Id { get; set; } = "";
    [JsonProperty("name")] public string Name { get; set; } = "";
    [JsonProperty("note")] public string Note { get; set; } = "";
    [JsonProperty("present")] public bool Present { get; set; }
    [JsonProperty("location")] public string Location { get; set; } = "";
    [JsonProperty("version")] public string Version { get; set; } = "";
}

public sealed class DepInstallResponse
{
    [JsonProperty("ok")] public bool Ok { get; set; }
    /// <summary>
    /// Reported separately from Ok, so a successful install can still ask for a restart.
    /// </summary>
    [JsonProperty("restartRequired")] public bool RestartRequired { get; set; }
    [JsonProperty("message")] public string Message { get; set; } = "";
    [JsonProperty("installedVersion")] public string InstalledVersion { get; set; } = "";
}

/// <summary>
/// Url must start with "https://".
/// </summary>
public sealed class ModInstallRequest
{
    [JsonProperty("modName")] public string ModName { get; set; } = "";
    [JsonProperty("url")] public string Url { get; set; } = "";
    /// <summary>
    /// A long, holding the expected download size in bytes.
    /// </summary>
    [JsonProperty("expectedSizeBytes")] public long ExpectedSizeBytes { get; set; }
}

public sealed class ModInstallResponse
{
    [JsonProperty("ok")] public bool Ok { get; set; }
    [JsonProperty("modPath")] public string ModPath { get; set; } = "";
    [JsonProperty("filesExtracted")] public int FilesExtracted { get; set; }
    [JsonProperty("error")] public string? Error { get; set; }
}

public sealed class AiKnowledgeSnapshotResponse
{
    [JsonProperty("ok")] public bool Ok { get; set; }
    [JsonProperty("configPath")] public string ConfigPath { get; set; } = "";
    [JsonProperty("configSource")] public string ConfigSource { get; set; } = "";
    [JsonProperty("properties")] public AiServerProperty[] Properties { get; set; } = Array.Empty<AiServerProperty>();
    /// <summary>
    /// Flags that Mods holds fewer entries than the mods installed.
    /// </summary>
    [JsonProperty("modsTruncated")] public bool ModsTruncated { get; set; }
    [JsonProperty("mods")] public AiInstalledMod[] Mods { get; set; } = Array.Empty<AiInstalledMod>();
    [JsonProperty("error")] public string? Error { get; set; }
}

public sealed class AiServerProperty
{
    /// <summary>
    /// Name and Value are the raw property pair. Label, DisplayValue, Description and Category
    /// carry presentation text alongside them.
    /// </summary>
    [JsonProperty("name")] public string Name { get; set; } = "";
    [JsonProperty("value")] public string Value { get; set; } = "";
    [JsonProperty("label")] public string Label { get; set; } = "";
    [JsonProperty("displayValue")] public string DisplayValue { get; set; } = "";
    [JsonProperty("description")] public string Description { get; set; } = "";
    [JsonProperty("category")] public string Category { get; set; } = "";
    [JsonProperty("source")] public string Source { get; set; } = "";
}

public sealed class AiInstalledMod
{
    [JsonProperty("folder")] public string Folder { get; set; } = "";
    [JsonProperty("name")] public string Name { get; set; } = "";
    [JsonProperty("version")] public string Version { get; set; } = "";
    [JsonProperty("description")] public string Description { get; set; } = "";
    [JsonProperty("author")] public string Author { get; set; } = "";
}
