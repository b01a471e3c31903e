/*
 * Defines the shared contracts of a building library: a policy listing profiles with a
 * custom-building limit, a catalog snapshot of building entries with their lifecycle and profile
 * assignments, and the reference a generated city keeps to each building it placed. The records
 * are positional and immutable. Every enum reserves zero as Unspecified. One options factory gives
 * all contract JSON the same camelCase, enum-name, indented form.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Genesis.BuildingContracts;

public static class BuildingContractsVersion
{
    public const string Current = "1.0.0";
}

/// <summary>
/// Shared JSON settings of every contract file: camelCase names, enums as their names, indented.
/// </summary>
public static class BuildingContractJsonOptions
{
    /// <summary>
    /// Each call builds a fresh options object, so callers that serialize often should keep one;
    /// the manifest JSON helper does. Because enums are written by name, renaming a member changes
    /// the JSON text.
    /// </summary>
    public static JsonSerializerOptions Create() => new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };
}

public sealed record BuildingLibraryPolicy(
    int SchemaVersion,
    string PolicyKind,
    string PolicyVersion,
    IReadOnlyList<BuildingProfilePolicy> Profiles);

public sealed record BuildingProfilePolicy(
    string ProfileId,
    string DisplayName,
    int ActiveCustomBuildingLimit);

public sealed record BuildingCatalogSnapshot(
    int SchemaVersion,
    string SnapshotKind,
    string SnapshotId,
    string PolicyVersion,
    DateTimeOffset PublishedAtUtc,
    string? PreviousSnapshotSha256,
    IReadOnlyList<BuildingCatalogEntry> Buildings);

/// <summary>
/// The city manifest validator compares DisplayName, PackageVersion, PackageSha256,
/// ValidationReportSha256 and Origin here field by field, ordinally, against each
/// GeneratedCityAssetReference.
/// </summary>
public sealed record BuildingCatalogEntry(
    string BuildingId,
    string DisplayName,
    string PackageVersion,
    string PackageSha256,
    BuildingCatalogOrigin Origin,
    BuildingCatalogLifecycleState Lifecycle,
    string? ValidationReportSha256,
    IReadOnlyList<string> ProfileIds);

public enum BuildingCatalogOrigin
{
    Unspecified = 0,
    BuiltIn = 1,
    Custom = 2,
}

/// <summary>
/// The city manifest validator accepts a placed building only when its snapshot entry is Active.
/// </summary>
public enum BuildingCatalogLifecycleState
{
    Unspecified = 0,
    Draft = 1,
    ValidationPending = 2,
    Validated = 3,
    Approved = 4,
    Active = 5,
    Inactive = 6,
    Archived = 7,
}

public enum BuildingFacingDirection
{
    Unspecified = 0,
    PositiveX = 1,
    NegativeX = 2,
    PositiveY = 3,
    NegativeY = 4,
}

public enum BuildingPackageLifecycleState
{
    Unspecified = 0,
    Draft = 1,
}

public enum BuildingPackageAccessMode
{
    Unspecified = 0,
    Enterable = 1,
    NonEnterable = 2,
}

public enum BuildingPackageResourceKind
{
    Unspecified = 0,
    Prefab = 1,
    Model = 2,
    Material = 3,
    Texture = 4,
    Collision = 5,
    Metadata = 6,
    Preview = 7,
    Other = 8,
}

public enum BuildingValidationDecision
{
    Unspecified = 0,
    Approved = 1,
    Rejected = 2,
}

public enum BuildingValidationCheckOutcome
{
    Unspecified = 0,
    Passed = 1,
    Warning = 2,
    Failed = 3,
}

/// <summary>
/// Holds one building's catalog identity plus how often it was placed. A manifest lists each
/// BuildingId once, so repeats go into PlacementCount, which must be positive.
/// </summary>
public sealed record GeneratedCityAssetReference(
    string BuildingId,
    string DisplayName,
    string PackageVersion,
    string PackageSha256,
    string ValidationReportSha256,
    BuildingCatalogOrigin Origin,
    int PlacementCount);
