/*
 * Finds the folder that holds Genesis Studio next to the tool folders, then reports each known
 * tool's folder, first existing solution and executable. FindSuiteRoot walks up from a start path.
 * Discover joins each tool's folder to that root and searches its candidate lists, and a
 * remembered executable location can override the one it discovers. The static Products table
 * drives both steps: its folder names decide what counts as a suite root, and its candidate order
 * decides which file wins.
 */
namespace Genesis.Studio.Core;

public sealed class GenesisSuiteLocator
{
    /// <summary>
    /// Candidate paths are relative to the tool folder and tried in list order, so Release builds
    /// beat Debug builds, and for the Asset Generator the AssetGenerator exe beats the AssetStudio
    /// one.
    /// </summary>
    private static readonly GenesisProduct[] Products =
    [
        new(
            "Genesis Framework V2",
            "Generate cities using your selected, validated houses.",
            "Genesis Framework V2",
            ["GenesisFramework.slnx", "GenesisSbox.sln"],
            [
                "Genesis.Studio/bin/Release/net8.0-windows/Genesis.Framework.V2.exe",
                "Genesis.Studio/bin/Debug/net8.0-windows/Genesis.Framework.V2.exe"
            ]),

        new(
            "Genesis Framework Building Importer",
            "Import validated buildings into Framework V2 and manage city availability.",
            "Genesis Framework Importer",
            ["Genesis.FrameworkImporter.csproj"],
            [
                "bin/Release/net8.0-windows/Genesis.FrameworkImporter.exe",
                "bin/Debug/net8.0-windows/Genesis.FrameworkImporter.exe"
            ]),

        new(
            "Genesis Validator V2",
            "Validate buildings and save verified results.",
            "Genesis Validator V2",
            ["GenesisValidator.sln"],
            [
                "src/Genesis.Validator.App/bin/Release/net8.0-windows/GenesisValidator.V2.exe",
                "src/Genesis.Validator.App/bin/Debug/net8.0-windows/GenesisValidator.V2.exe"
            ]),

        new(
            "Genesis Asset Generator",
            "Create standalone building assets and draft packages.",
            "Genesis Asset Generator",
            ["GenesisAssetGenerator.sln", "GenesisAssetStudio.sln"],
            [
                "src/Genesis.AssetAuthoring.Studio/bin/Release/net8.0-windows/Genesis.AssetGenerator.exe",
                "src/Genesis.AssetAuthoring.Studio/bin/Debug/net8.0-windows/Genesis.AssetGenerator.exe",
                "src/Genesis.AssetAuthoring.Studio/bin/Release/net8.0-windows/Genesis.AssetStudio.exe",
                "src/Genesis.AssetAuthoring.Studio/bin/Debug/net8.0-windows/Genesis.AssetStudio.exe"
            ]),

        new(
            "Genesis Character Import",
            "Import and preview characters in s&box.",
            "Genesis Character Import",
            ["Desktop/Genesis.CharacterImport.Desktop.csproj"],
            [
                "Desktop/bin/Release/net8.0-windows/Genesis.CharacterImport.Desktop.exe",
                "Desktop/bin/Debug/net8.0-windows/Genesis.CharacterImport.Desktop.exe"
            ])
    ];

    /// <summary>
    /// Checks the start directory and at most nine ancestors, ten directories in total. For
    /// example, starting in a suite's Genesis Studio/bin/Release climbs three levels to reach the
    /// suite folder.
    /// </summary>
    public string FindSuiteRoot(string startPath)
    {
        var current = new DirectoryInfo(Path.GetFullPath(startPath));
        for (var depth = 0; current is not null && depth < 10; depth++, current = current.Parent)
        {
            if (LooksLikeSuiteRoot(current.FullName))
            {
                return current.FullName;
            }
        }

        throw new DirectoryNotFoundException(
            "Genesis suite root was not found. Keep Genesis Studio and the Genesis tool folders together under one parent folder.");
    }

    /// <summary>
    /// locations maps product display names to remembered executable paths; a null map leaves every
    /// status on its discovered files.
    /// </summary>
    public IReadOnlyList<GenesisProductStatus> Discover(
        string suiteRoot,
        IReadOnlyDictionary<string, string>? locations = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(suiteRoot);

        return Products
            .Select(product =>
            {
                var directory = Path.Combine(suiteRoot, product.FolderName);
                var solution = FindFirstFile(directory, product.SolutionCandidates);
                var executable = FindFirstFile(directory, product.ExecutableCandidates);
                string? selectedExecutable = null;

                if (locations is not null)
                {
                    // A remembered entry outranks the discovered executable; TryGetValue leaves
                    // the value null when the name is absent.
                    locations.TryGetValue(product.Name, out selectedExecutable);

                    // Older state may remember the retired Genesis Building
                    // Importer. Only the combined Framework Importer executable
                    // makes such an entry launchable again.
                    if (product.Name == "Genesis Framework Building Importer")
                    {
                        // For the importer, the fallback order is its own entry, then the retired
                        // key, then the Genesis Framework Importer key. Each is accepted only when
                        // its file name is Genesis.FrameworkImporter.exe, ignoring case.
                        if (selectedExecutable is not null && !IsCombinedImporter(selectedExecutable))
                        {
                            selectedExecutable = null;
                        }
                        if (selectedExecutable is null &&
                            locations.TryGetValue("Genesis Building Importer", out var retired) &&
                            IsCombinedImporter(retired))
                        {
                            selectedExecutable = retired;
                        }
                        if (selectedExecutable is null &&
                            locations.TryGetValue("Genesis Framework Importer", out var current) &&
                            IsCombinedImporter(current))
                        {
                            selectedExecutable = current;
                        }
                    }
                }

                // A remembered path that no longer exists yields no executable rather than falling
                // back to the discovered one, so the tool reads as not built. For example, a
                // Validator entry for a deleted file hides an existing Release build.
                if (selectedExecutable is not null)
                {
                    executable = File.Exists(selectedExecutable) ? selectedExecutable : null;
                }

                return new GenesisProductStatus(product, directory, solution, executable);
            })
            .ToArray();
    }

    private static bool IsCombinedImporter(string path) =>
        string.Equals(Path.GetFileName(path), "Genesis.FrameworkImporter.exe", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A root needs a Genesis Studio folder plus at least one tool folder, so a Genesis Studio
    /// folder on its own does not match.
    /// </summary>
    private static bool LooksLikeSuiteRoot(string path) =>
        Directory.Exists(Path.Combine(path, "Genesis Studio")) &&
        Products.Any(product => Directory.Exists(Path.Combine(path, product.FolderName)));

    /// <summary>
    /// Forward slashes in candidates become the platform separator. The first existing file wins,
    /// or the result is null when no candidate exists or the folder is missing.
    /// </summary>
    private static string? FindFirstFile(string directory, IEnumerable<string> candidates) =>
        candidates
            .Select(candidate => Path.Combine(directory, candidate.Replace('/', Path.DirectorySeparatorChar)))
            .FirstOrDefault(File.Exists);
}
