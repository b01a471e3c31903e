/*
 * Immutable set of material paths, one per building surface slot; Wall, Trim and Foundation must
 * be supplied, while the other slots default to empty strings.
 */
namespace Genesis.AssetAuthoring.Core;

public sealed record MaterialSlotSet
{
    public required string Wall { get; init; }

    public string Roof { get; init; } = string.Empty;

    public required string Trim { get; init; }

    public required string Foundation { get; init; }

    public string WindowModule { get; init; } = string.Empty;

    public string Glass { get; init; } = string.Empty;

    public string EntranceSurround { get; init; } = string.Empty;

    public string DoorLeaf { get; init; } = string.Empty;

    public string RoofEdge { get; init; } = string.Empty;

    /// <summary>
    /// Yields the slot values in a fixed order from Wall to RoofEdge and skips null, empty or
    /// whitespace-only values; for example, setting only Wall, Trim and Foundation yields exactly
    /// those three paths.
    /// </summary>
    public IEnumerable<string> NonEmptyPaths() =>
        new[] { Wall, Roof, Trim, Foundation, WindowModule, Glass, EntranceSurround, DoorLeaf, RoofEdge }
            .Where(path => !string.IsNullOrWhiteSpace(path));
}
