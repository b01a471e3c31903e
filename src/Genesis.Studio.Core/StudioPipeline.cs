using System.Text.Json;

namespace Genesis.Studio.Core;

/// <summary>Read-only package and imported-building lifecycle.</summary>
public static class StudioPipeline
{
    private const long MaxMetadata = 4 * 1024 * 1024;
    /// <summary>
    /// A save waits to be checked when no packaged entry holds a byte-identical
    /// building-package.json, and a packaged entry waits to be imported when its source id is not among
    /// the imported houses.
    /// </summary>
    public static PipelineCounts Read(string? frameworkRoot)
    {
        var buildings = StudioBuildingLibrary.List(false);
        var packaged = StudioBuildingLibrary.List(true);
        var packagedHashes = packaged
            .Select(entry => Hash(Path.Combine(entry.Folder, "package", "building-package.json"))).OfType<string>()
            .ToHashSet(StringComparer.Ordinal);
        // A missing or unreadable package hashes to null and becomes "", which never matches a hex
        // hash, so such an entry always counts as waiting to be checked.
        var waitingToCheck = buildings.Where(entry => !packagedHashes.Contains(Hash(Path.Combine(entry.Folder, "building-package.json")) ?? "")).ToArray();
        var imported = ImportedSources(frameworkRoot, out var enabled);
        // Packaged entries with no readable source id always count as waiting to be imported.
        var waitingToImport = packaged.Where(entry => ValidatedSource(entry.Folder) is not {} source || !imported.Contains(source)).ToArray();
        return new PipelineCounts(buildings.Count, waitingToCheck.Length, packaged.Count, waitingToImport.Length, enabled, waitingToCheck.FirstOrDefault(), waitingToImport.FirstOrDefault());
    }
    private static string? ValidatedSource(string folder) => ReadString(Path.Combine(folder, "package", "building-package.json"), "buildingId")
        ?? ReadString(Path.Combine(folder, "validation", "session.json"), "legacyCandidate", "candidateId");
    private static HashSet<string> ImportedSources(string? frameworkRoot, out int enabled)
    {
        // Returns an empty set and zero enabled when the framework root is null or has no
        // ImportedBuildings folder.
        var ids = new HashSet<string>(StringComparer.Ordinal); enabled = 0;
        var root = frameworkRoot is null ? null : Path.Combine(frameworkRoot, "ImportedBuildings");
        if (root is null || !Directory.Exists(root)) return ids;
        // Layout is ImportedBuildings/group/house, and dot-prefixed folders at either level are
        // skipped.
        foreach (var folder in Directory.EnumerateDirectories(root))
            if (!Path.GetFileName(folder).StartsWith('.')) foreach (var house in Directory.EnumerateDirectories(folder)) {
                if (Path.GetFileName(house).StartsWith('.')) continue;
                var metadata = Path.Combine(house, "house.json"); if (!File.Exists(metadata)) continue;
                // A house counts as enabled unless house.json holds a literal false, so a missing
                // or non-boolean flag counts as enabled.
                if (ReadBool(metadata, "enabled") != false) enabled++;
                // Source id precedence: validation session candidate, then validation package
                // buildingId, then house.json sourceId.
                if ((ReadString(Path.Combine(house, "validation", "session.json"), "legacyCandidate", "candidateId") ?? ReadString(Path.Combine(house, "validation", "building-package.json"), "buildingId") ?? ReadString(metadata, "sourceId")) is { } source) ids.Add(source);
            }
        return ids;
    }
    /// <summary>
    /// Hashing the raw bytes means any byte difference, including whitespace, counts as a different
    /// package.
    /// </summary>
    private static string? Hash(string path) { try { return File.Exists(path) ? Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(path))) : null; } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return null; } }
    /// <summary>
    /// Null covers missing, oversized, unreadable, malformed, a non-object on the path, or an
    /// absent property; a leading UTF-8 byte order mark is skipped before parsing.
    /// </summary>
    private static JsonElement? Read(string path, params string[] names) { try { if (!File.Exists(path) || new FileInfo(path).Length > MaxMetadata) return null; var bytes = File.ReadAllBytes(path); var offset = bytes.AsSpan().StartsWith(new byte[] {0xef, 0xbb, 0xbf}) ? 3 : 0; using var document = JsonDocument.Parse(bytes.AsMemory(offset)); var value = document.RootElement; foreach (var name in names) if (value.ValueKind != JsonValueKind.Object || !value.TryGetProperty(name, out value)) return null; return value.Clone(); } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException) { return null; } }
    /// <summary>
    /// An empty string is treated like a missing value.
    /// </summary>
    private static string? ReadString(string path, params string[] names) => Read(path, names) is { ValueKind: JsonValueKind.String } value && value.GetString() is { Length: > 0 } text ? text : null;
    private static bool? ReadBool(string path, string name) => Read(path, name) is { ValueKind: JsonValueKind.True or JsonValueKind.False } value ? value.GetBoolean() : null;
}
