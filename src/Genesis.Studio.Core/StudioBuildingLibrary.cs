/*
 * Stores Studio building saves under a per-account root, split into Staging and Validated areas,
 * and lists them back. NewSaveLocation creates a fresh save folder. The caller writes its output
 * into a folder one level inside that save folder, then calls Register, which writes
 * library-entry.json into the save folder. List reads those entries back, newest first. NoLinks
 * checks every path on the way against linked folders.
 */
using System.Text.Json;

namespace Genesis.Studio.Core;

/// <summary>Keeps accepted and pending Studio saves in Studio-only folders.</summary>
public static class StudioBuildingLibrary
{
    public static string Root
    {
        get
        {
            var root = Environment.GetEnvironmentVariable("GENESIS_STUDIO_BUILDINGS_ROOT");
            // GENESIS_STUDIO_BUILDINGS_ROOT, when set, replaces the default root under
            // LocalApplicationData.
            return Path.GetFullPath(root ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Genesis", "Studio", "Buildings"));
        }
    }

    public static string Area(bool validated)
    {
        return Path.Combine(Root, validated ? "Validated" : "Staging");
    }

    public static string NewSaveLocation(bool validated)
    {
        // Names start with the UTC time in yyyyMMdd-HHmmss form, so they sort by age; the GUID
        // keeps two saves made in the same second apart.
        var folder = Path.Combine(Area(validated), DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N"));
        // The check runs before creating the folder, so a linked ancestor that already exists
        // stops the save before anything is written.
        NoLinks(folder);
        Directory.CreateDirectory(folder);
        return folder;
    }

    public static void Register(string folder, bool validated, string? name = null)
    {
        folder = Path.GetFullPath(folder);
        NoLinks(folder);
        var area = Path.GetDirectoryName(folder)!;
        // The registered folder must be exactly two levels under the area: a child of a save
        // folder whose parent is Staging or Validated.
        if (!string.Equals(Path.GetDirectoryName(area), Area(validated), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The building must be saved in the Studio building library.");
        // A validated save must hold validator-output.json, and a staging save must hold
        // building-package.json, so an unfinished save cannot be registered.
        if (!File.Exists(Path.Combine(folder, validated ? "validator-output.json" : "building-package.json")))
            throw new InvalidDataException("The building save is incomplete.");
        var registrationPath = Path.Combine(area, "library-entry.json");
        if (name is null)
        {
            // Without a given name, displayName from the package metadata is used. A JSON null
            // there leaves the name unset, so the folder name is used instead.
            var metadata = Path.Combine(folder, validated ? "package/building-package.json" : "building-package.json");
            if (File.Exists(metadata))
            {
                NoLinks(metadata);
                using var document = JsonDocument.Parse(File.ReadAllText(metadata));
                if (document.RootElement.TryGetProperty("displayName", out var displayName))
                    name = displayName.GetString();
            }
        }

        var entry = new Entry(name ?? Path.GetFileName(folder), folder, DateTimeOffset.UtcNow);
        // The entry is written to a side file and moved over library-entry.json, which replaces
        // any earlier registration for the same save.
        var pending = registrationPath + ".tmp";
        File.WriteAllText(pending, JsonSerializer.Serialize(entry));
        File.Move(pending, registrationPath, true);
    }

    public static IReadOnlyList<Entry> List(bool validated)
    {
        var area = Area(validated);
        NoLinks(area);
        if (!Directory.Exists(area)) return [];
        var entries = new List<Entry>();
        foreach (var save in Directory.EnumerateDirectories(area))
        {
            NoLinks(save);
            var registrationPath = Path.Combine(save, "library-entry.json");
            // Save folders without an entry, such as one that was created but never registered,
            // are skipped; a malformed entry stops the whole listing.
            if (!File.Exists(registrationPath)) continue;
            NoLinks(registrationPath);
            var entry = JsonSerializer.Deserialize<Entry>(File.ReadAllText(registrationPath))
                ?? throw new InvalidDataException("Invalid building library entry: " + registrationPath);
            // The entry must point at a direct child of this save folder, which matches what
            // Register accepts.
            if (!string.Equals(Path.GetDirectoryName(Path.GetFullPath(entry.Folder)), save, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Building library entry points outside its save folder: " + registrationPath);
            NoLinks(entry.Folder);
            // An entry whose folder has since been removed is left out rather than treated as an
            // error.
            if (Directory.Exists(entry.Folder)) entries.Add(entry);
        }
        return entries.OrderByDescending(entry => entry.SavedUtc).ToArray();
    }

    private static void NoLinks(string path)
    {
        // Every existing part of the path, up to the drive root, is checked, so a link anywhere
        // above the library is refused; parts that do not exist yet are skipped.
        for (var directory = Path.GetFullPath(path); directory is not null; directory = Path.GetDirectoryName(directory))
        {
            if (Directory.Exists(directory) || File.Exists(directory))
            {
                var attributes = File.GetAttributes(directory);
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException("Linked paths cannot be used for the Studio building library.");
            }
        }
    }
    public sealed record Entry(string Name, string Folder, DateTimeOffset SavedUtc)
    {
        /// <summary>
        /// Shown in the user's local time, using the short general date and time format.
        /// </summary>
        public string Label => $"{Name} — {SavedUtc.ToLocalTime():g}";
    }
}
