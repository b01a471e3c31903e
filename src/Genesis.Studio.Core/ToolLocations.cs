using System.Text.Json;

namespace Genesis.Studio.Core;

/// <summary>Small local registry for native Studio installations.</summary>
public static class ToolLocations
{
    public static Dictionary<string, string> Load(string file)
    {
        if (!File.Exists(file)) return [];
        // A missing file yields an empty registry, but a file holding JSON null throws.
        return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file))
            ?? throw new InvalidDataException("Saved tool locations are empty.");
    }

    public static void Save(string file, IReadOnlyDictionary<string, string> locations)
    {
        // The containing directory must exist before the temp file is written next to the target.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
        // Write to a private temp file, then move it over the target.
        var next = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(next, JsonSerializer.Serialize(locations));
            // The finally block removes the temp file only if writing or moving failed.
            File.Move(next, file, overwrite: true);
        }
        finally { if (File.Exists(next)) File.Delete(next); }
    }
}
