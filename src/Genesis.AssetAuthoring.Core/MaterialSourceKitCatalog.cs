/*
 * Defines readiness states shared by palette and source-kit entries, plus an immutable record that
 * describes a material source kit: its source root and folder, genres, building types, license,
 * read-only flag, and candidate module and texture paths.
 */
namespace Genesis.AssetAuthoring.Core;

public enum MaterialCatalogReadiness
{
    Ready = 0,
    /// <summary>
    /// Marks an entry that is not Ready; the reason for its state goes in ReadinessNote.
    /// </summary>
    SourceOnly = 1,
}

public sealed record MaterialSourceKitCatalogEntry
{
    public required AssetKitId Id { get; init; }
    public required string SourceRootId { get; init; }
    public required string FolderName { get; init; }
    public required string DisplayName { get; init; }
    public required IReadOnlyList<string> GenreIds { get; init; }
    public required IReadOnlyList<string> BuildingTypeIds { get; init; }
    public required string License { get; init; }
    public required bool IsReadOnly { get; init; }
    public required IReadOnlyList<string> CandidateModulePaths { get; init; }
    public required IReadOnlyList<string> CandidateTexturePaths { get; init; }
    public required MaterialCatalogReadiness Readiness { get; init; }
    public required string ReadinessNote { get; init; }
}
