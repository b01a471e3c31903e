/*
 * Starts the installed Genesis Studio executable with command-line flags naming a tool and,
 * optionally, a building folder, and parses that building flag back out on the receiving side.
 */
namespace Genesis.Studio.Core;
using System.Diagnostics;
using System.IO;
public static class StudioToolHandoff
{
 public const string OpenToolArgument="--open-tool",SelectBuildingArgument="--select-building",ValidatorId="validator-v2",ImporterId="framework-importer",FrameworkId="framework-v2",StudioPackageId="genesis-studio",StudioExecutable="Genesis.Studio.exe";
 /// <summary>
 /// Shares GENESIS_STUDIO_INSTALL_ROOT with SboxInstallation, but the default here adds a Delivery
 /// folder.
 /// </summary>
 private static string InstallRoot=>Path.GetFullPath(Environment.GetEnvironmentVariable("GENESIS_STUDIO_INSTALL_ROOT")is {Length:>0} root?root:Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Genesis","Studio","Delivery"));
 public static string StudioExecutablePath=>Path.Combine(InstallRoot,"packages",StudioPackageId,StudioExecutable);
 /// <summary>
 /// For example, OpenArguments(ValidatorId, null) gives --open-tool validator-v2; a building folder
 /// appends --select-building and its full path.
 /// </summary>
 public static IReadOnlyList<string> OpenArguments(string toolId,string? buildingFolder)=>buildingFolder==null?new[]{OpenToolArgument,toolId}:new[]{OpenToolArgument,toolId,SelectBuildingArgument,Path.GetFullPath(buildingFolder)};
 /// <summary>
 /// Returns false without throwing when the executable is absent; disposing the Process only
 /// releases the handle, and the started Studio keeps running.
 /// </summary>
 public static bool TryOpen(string toolId,string? buildingFolder) { string executable=StudioExecutablePath; if(!File.Exists(executable))return false; var info=new ProcessStartInfo(executable){UseShellExecute=false}; foreach(var argument in OpenArguments(toolId,buildingFolder))info.ArgumentList.Add(argument); using var process=Process.Start(info); return process!=null; }
 /// <summary>
 /// Only the first --select-building is considered; a flag in last position has no value and is
 /// ignored, and a value naming no existing directory gives null.
 /// </summary>
 public static string? SelectedBuilding(IReadOnlyList<string> args) { for(int i=0;i+1<args.Count;i++)if(args[i]==SelectBuildingArgument){ return Directory.Exists(args[i+1])?Path.GetFullPath(args[i+1]):null;} return null; }
}
