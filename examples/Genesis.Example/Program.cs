/*
 * Command-line front end that matches the argument array against four verb shapes. export builds a
 * building package from a saved scene and registers it in the Studio library; install, list and
 * remove work on a PackageStore. Any exception ends the run with its message and exit code 1. An
 * argument shape that matches no verb prints usage and returns 2, and success returns 0.
 */
using Genesis.AssetAuthoring.Core;
using Genesis.BuildingContracts;
using Genesis.Studio.Core;
using Genesis.Studio.Delivery;

// Runs what the Asset Generator and Setup do with the libraries, from the command line.
try
{
    switch (args)
    {
        // List pattern with exactly ten elements. storeys goes through int.Parse and access
        // through Enum.Parse, which is case-sensitive, so "enterable" throws and the run exits
        // with 1.
        case ["export", var assets, var scene, var name, var genre, var type, var storeys, var roof, var palette, var access]:
            var result = BuildingPackageExporter.Export(new BuildingPackageExportRequest(
                new BuildingPackageExportDraft(BuildingPackageExportDraft.CurrentSchemaVersion, name, genre, type, int.Parse(storeys), roof, palette),
                Enum.Parse<BuildingPackageAccessMode>(access), assets, scene, StudioBuildingLibrary.NewSaveLocation(false), DateTimeOffset.UtcNow));
            // Registration uses the folder the exporter returned, which lies inside the fresh save
            // location created just above.
            StudioBuildingLibrary.Register(result.PackageDirectory, false);
            Console.WriteLine($"Exported {result.BuildingId}: {result.ResourceCount} resources, prefab {result.PrimaryPrefabPath}\n{result.PackageDirectory}");
            Console.WriteLine(StudioPipeline.Read(null));
            break;
        case ["install", var archive]:
            var installed = new PackageStore().Install(archive);
            Console.WriteLine($"Installed {installed.Manifest.Id} {installed.Manifest.Version} to {installed.Directory}");
            break;
        case ["list"]:
            foreach (var package in new PackageStore().Discover())
                Console.WriteLine($"{package.Manifest.Id} {package.Manifest.Version} {package.Directory} {package.Error}");
            break;
        case ["remove", var id]:
            Console.WriteLine("Removed; files kept in recovery at " + new PackageStore().Remove(id));
            break;
        default:
            Console.Error.WriteLine("Usage: export <assetsRoot> <savedScene> <projectName> <genre> <buildingType> <storeys> <roof> <palette> <Enterable|NonEnterable>\n       install <package.genesis.zip> | list | remove <id>");
            return 2;
    }
    return 0;
}
catch (Exception error)
{
    Console.Error.WriteLine(error.Message);
    return 1;
}
