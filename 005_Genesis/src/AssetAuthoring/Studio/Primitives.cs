namespace Genesis.AssetAuthoring.Studio;

/// <summary>The form state the user fills in.</summary>
public sealed record BuildingDraft(
    int SchemaVersion,
    string ProjectName,
    string GenreId,
    string BuildingType,
    int Storeys,
    string Roof,
    string PaletteId)
{
    /// <summary>
    /// Schema version for newly created drafts; a BuildingDraft records the version it was written
    /// with in SchemaVersion, which may differ from this constant.
    /// </summary>
    public const int CurrentSchemaVersion = 1;
}

public sealed record WizardOption(
    string Label,
    string Description,
    string Value,
    System.Windows.Media.Brush? Swatch = null);

public sealed record WizardQuestion(
    string Title,
    string Hint,
    IReadOnlyList<WizardOption> Options);

public sealed record StudioSettings(
    string? LastProjectDirectory);

/// <summary>
/// Bundles a draft with a request id and creation time for a standalone build.
/// </summary>
public sealed record StandaloneBuildRequest(
    string RequestId,
    DateTimeOffset RequestedAtUtc,
    BuildingDraft Draft);
