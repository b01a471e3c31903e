/*
 * Immutable catalog record for a material palette that links genres, a material style, per-slot
 * material paths, geometry source kits, origin, license, readiness and a provenance note; the
 * compiler requires every property to be set at initialization.
 */
namespace Genesis.AssetAuthoring.Core;

public sealed record MaterialPaletteCatalogEntry
{
    public required string Id { get; init; }
    public required string DisplayName { get; init; }
    public required string Description { get; init; }
    public required IReadOnlyList<string> GenreIds { get; init; }
    public required string MaterialStyleId { get; init; }
    /// <summary>
    /// Some slots may be empty strings; use MaterialSlotSet.NonEmptyPaths to enumerate only the
    /// filled ones.
    /// </summary>
    public required MaterialSlotSet Materials { get; init; }
    public required IReadOnlyList<AssetKitId> GeometrySourceKitIds { get; init; }
    public required MaterialCatalogOrigin Origin { get; init; }
    public required string License { get; init; }
    public required MaterialCatalogReadiness Readiness { get; init; }
    public required string ProvenanceNote { get; init; }
}
