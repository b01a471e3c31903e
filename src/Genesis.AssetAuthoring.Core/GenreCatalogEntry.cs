/*
 * Immutable record pairing a genre identifier with its display name and description.
 */
namespace Genesis.AssetAuthoring.Core;

public sealed record GenreCatalogEntry(string Id, string DisplayName, string Description);
