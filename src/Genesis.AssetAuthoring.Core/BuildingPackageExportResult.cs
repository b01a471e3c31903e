/*
 * Reports an export's outcome: the package folder, the building id, the primary prefab path and
 * the resource count.
 */
namespace Genesis.AssetAuthoring.Core;

public sealed record BuildingPackageExportResult(
    string PackageDirectory,
    string BuildingId,
    string PrimaryPrefabPath,
    int ResourceCount);
