/*
 * Product name and version string, stored as a package's Producer member.
 */
namespace Genesis.BuildingContracts;

public sealed record BuildingPackageProducer(
    string Product,
    string Version);
