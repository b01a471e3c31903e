/*
 * Lifecycle state paired with a nullable package version string, the only nullable member here.
 */
namespace Genesis.BuildingContracts;

public sealed record BuildingPackageLifecycle(
    BuildingPackageLifecycleState State,
    string? SupersedesPackageVersion);
