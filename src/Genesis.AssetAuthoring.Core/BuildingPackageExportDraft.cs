namespace Genesis.AssetAuthoring.Core;

/// <summary>The form state the user fills in.</summary>
public sealed record BuildingPackageExportDraft(
    int SchemaVersion,
    string ProjectName,
    string GenreId,
    string BuildingType,
    int Storeys,
    string Roof,
    string PaletteId)
{
    /// <summary>
    /// Schema version for newly created drafts; a BuildingPackageExportDraft records the version it
    /// was written with in SchemaVersion, which may differ from this constant.
    /// </summary>
    public const int CurrentSchemaVersion = 1;
}
