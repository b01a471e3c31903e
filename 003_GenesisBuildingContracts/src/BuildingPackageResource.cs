namespace Genesis.BuildingContracts;

/// <summary>
/// One file the building package brings along: a model, a texture, a material,
/// or executable <b>loader code</b>, with its hash, length and the paths it
/// depends on.
/// </summary>
public sealed record BuildingPackageResource(
    string Path,
    BuildingPackageResourceKind Kind,
    string Sha256,
    long ByteLength,
    IReadOnlyList<string> Dependencies);
