/*
 * Starts Genesis tool processes. Open takes any existing file or folder and sends s&box projects
 * through the s&box start info, while LaunchWithRequest runs an executable with a coordination
 * request file.
 */
using System.Diagnostics;

namespace Genesis.Studio.Core;

public sealed class GenesisProductLauncher
{
    public Process? Open(string path, string? selectBuilding = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        // Both files and folders are accepted, since the shell branch below can open either.
        if (!File.Exists(path) && !Directory.Exists(path))
        {
            throw new FileNotFoundException("The selected Genesis product path does not exist.", path);
        }

        if (path.EndsWith(".sbproj", StringComparison.OrdinalIgnoreCase))
        {
            return Process.Start(SboxInstallation.ProjectStartInfo(path));
        }

        // A building selection bypasses the shell, so the flag and the absolute building path
        // reach the executable as two separate arguments.
        if (selectBuilding is not null)
        {
            return Process.Start(new ProcessStartInfo
            {
                FileName = path,
                UseShellExecute = false,
                ArgumentList = { StudioToolHandoff.SelectBuildingArgument, Path.GetFullPath(selectBuilding) }
            });
        }

        // Shell execution lets folders and non-executable files open with their default handler,
        // and Process.Start may then return null.
        return Process.Start(new ProcessStartInfo
        {
            FileName = path,
            UseShellExecute = true
        });
    }

    public Process LaunchWithRequest(string executablePath, string requestPath)
    {
        if (!File.Exists(executablePath))
        {
            throw new FileNotFoundException("The selected Genesis product executable does not exist.", executablePath);
        }
        if (!File.Exists(requestPath))
        {
            throw new FileNotFoundException("The Genesis coordination request does not exist.", requestPath);
        }

        var start = new ProcessStartInfo
        {
            FileName = executablePath,
            UseShellExecute = false
        };
        start.ArgumentList.Add("--genesis-request");
        start.ArgumentList.Add(Path.GetFullPath(requestPath));
        return Process.Start(start)!;
    }
}
