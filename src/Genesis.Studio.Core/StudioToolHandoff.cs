/*
 * Launches the Studio executable with a command line that names a tool and optionally a building
 * folder, and reads that building back from the arguments on the receiving side. The install root
 * comes from an environment override or a default under local application data. OpenArguments
 * builds the flag pairs that SelectedBuilding later scans.
 */
using System.Diagnostics;

namespace Genesis.Studio.Core;

/// <summary>Single safe route from native tool menus back to the one Studio shell.</summary>
public static class StudioToolHandoff
{
    public const string OpenToolArgument = "--open-tool";
    public const string SelectBuildingArgument = "--select-building";
    public const string ValidatorId = "validator-v2";
    public const string ImporterId = "framework-importer";
    public const string FrameworkId = "framework-v2";
    public const string StudioPackageId = "genesis-studio";
    public const string StudioExecutable = "Genesis.Studio.exe";

    private static string InstallRoot
    {
        get
        {
            var value = Environment.GetEnvironmentVariable("GENESIS_STUDIO_INSTALL_ROOT");
            // A non-empty override is made absolute; an unset or empty variable falls back to the
            // default delivery folder.
            return value is { Length: > 0 } ? Path.GetFullPath(value)
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Genesis", "Studio", "Delivery");
        }
    }

    public static string StudioExecutablePath =>
        Path.Combine(InstallRoot, "packages", StudioPackageId, StudioExecutable);

    public static IReadOnlyList<string> OpenArguments(string toolId, string? buildingFolder)
    {
        return buildingFolder is null
            ? [OpenToolArgument, toolId]
            : [OpenToolArgument, toolId, SelectBuildingArgument, Path.GetFullPath(buildingFolder)];
    }

    public static bool TryOpen(string toolId, string? buildingFolder)
    {
        var executable = StudioExecutablePath;
        if (!File.Exists(executable))
            return false;

        // ArgumentList passes each argument separately, so folder paths containing spaces need no
        // manual quoting.
        var start = new ProcessStartInfo(executable) { UseShellExecute = false };
        foreach (var argument in OpenArguments(toolId, buildingFolder))
            start.ArgumentList.Add(argument);
        using var process = Process.Start(start);
        return process is not null;
    }

    /// <summary>Returns a selected building only when the handoff includes one that still exists.</summary>
    public static string? SelectedBuilding(IReadOnlyList<string> args)
    {
        // Stopping before the last item guarantees a value follows the flag. Only the first flag
        // counts: if its folder is missing, the result is null.
        for (var index = 0; index + 1 < args.Count; index++)
        {
            if (args[index] != SelectBuildingArgument)
                continue;

            return Directory.Exists(args[index + 1]) ? Path.GetFullPath(args[index + 1]) : null;
        }
        return null;
    }
}
