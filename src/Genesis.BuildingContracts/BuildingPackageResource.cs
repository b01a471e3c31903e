namespace Genesis.BuildingContracts;

/// <summary>
/// One file the building package brings along: a prefab, a model, a material,
/// a texture or metadata, with its hash, length and the paths it
/// depends on.
/// </summary>
public sealed record BuildingPackageResource(
    string Path,
    BuildingPackageResourceKind Kind,
    string Sha256,
    long ByteLength,
    IReadOnlyList<string> Dependencies);
