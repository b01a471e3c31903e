/*
 * Reads the versions of the shared building libraries that sit beside a tool, and reports tools
 * whose copy is older than another tool's. Read gathers one tool's versions; the caller combines
 * these by tool folder and passes them to FindOutdated, which turns version gaps into readable
 * notices.
 */
using System.Reflection;

namespace Genesis.Studio.Core;

/// <summary>Finds saves that may be based on shared building input that is older than the package with which they will be checked.</summary>
public static class SharedLibraryVersions
{
    public static IReadOnlyList<string> LibraryNames { get; } = ["Genesis.StyleCatalog", "Genesis.BuildingContracts"];

    public static IReadOnlyDictionary<string, Version> Read(string toolDirectory)
    {
        var versions = new Dictionary<string, Version>(StringComparer.Ordinal);
        foreach (var name in LibraryNames)
            foreach (var bin in new[] { toolDirectory, Path.Combine(toolDirectory, "app") })
            {
                var file = Path.Combine(bin, name + ".dll");
                if (!File.Exists(file)) continue;
                // An assembly with no version is recorded as 0.0.0.0 so it still takes part in
                // comparison.
                try { versions[name] = AssemblyName.GetAssemblyName(file).Version ?? new Version(0, 0, 0, 0); break; }
                catch (Exception ex) when (ex is BadImageFormatException or IOException or UnauthorizedAccessException) { }
            }
        return versions;
    }

    public static IReadOnlyDictionary<string, string> FindOutdated(IReadOnlyDictionary<string, IReadOnlyDictionary<string, Version>> versionsByTool)
    {
        var notices = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var name in LibraryNames)
        {
            var known = versionsByTool.Where(tool => tool.Value.ContainsKey(name)).ToArray();
            // A library reported by fewer than two tools has nothing to compare against, so it
            // produces no notice.
            if (known.Length < 2) continue;
            var newest = known.Max(tool => tool.Value[name])!;
            foreach (var (folder, versions) in known.Where(tool => tool.Value[name] < newest))
            {
                var old = $"built with {FriendlyName(name)} {versions[name].ToString(3)}; other tools use {newest.ToString(3)}.";
                // Notices for several libraries on one folder are joined in LibraryNames order.
                // For example, a tool with styles 1.2.0, where another tool has 1.3.0, gets
                // "Update needed: built with shared styles 1.2.0; other tools use 1.3.0."
                notices[folder] = notices.TryGetValue(folder, out var existing) ? existing + " Also " + old : "Update needed: " + old;
            }
        }
        return notices;
    }

    private static string FriendlyName(string library)
    {
        // Any name other than the style catalog is shown as the building rules.
        return library == "Genesis.StyleCatalog" ? "shared styles" : "shared building rules";
    }
}
