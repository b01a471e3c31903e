using System.Text.Json;

namespace Genesis.BuildingContracts;

/// <summary>
/// Declared model dimensions in metres, with the basis that describes how they
/// were measured.
/// </summary>
public sealed record BuildingPackageMeasurements(
    string Unit,
    double Width,
    double Depth,
    double Height,
    double GroundOffset,
    BuildingPackagePoint EntranceAnchor,
    BuildingFacingDirection EntranceFacing,
    string Basis);

/// <summary>
/// A reference point in the prefab's own local space.
/// </summary>
public sealed record BuildingPackagePoint(double X, double Y, double Z);

/// <summary>
/// Finite geometry counts of the model.
/// </summary>
public sealed record BuildingPackageGeometry(
    long PolygonCount,
    long TriangleCount,
    int MaterialCount);

/// <summary>Access feature flags.</summary>
public sealed record BuildingPackageFeatures(
    BuildingPackageAccessMode AccessMode,
    bool HasInterior,
    int Storeys);

/// <summary>Hex-encoded SHA-256 of the exact manifest bytes a package was
/// published from.</summary>
public static class BuildingPackageIdentity
{
    public static string ComputeManifestSha256(ReadOnlySpan<byte> manifestBytes)
    {
        // Empty input is rejected rather than hashed, so no fingerprint can stand for a missing
        // manifest.
        if (manifestBytes.IsEmpty) throw new ArgumentException("Package manifest bytes cannot be empty.", nameof(manifestBytes));
        // The result is 64 uppercase hex characters. Any byte difference, including whitespace or
        // property order, yields a different value.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(manifestBytes));
    }
}

/// <summary>
/// Package manifest JSON. This is parsing, not geometry loading or
/// loader-code selection.
/// </summary>
public static class BuildingPackageJson
{
    public const string ManifestFileName = "building-package.json";

    /// <summary>
    /// One shared options instance is used for both reading and writing, so both directions apply
    /// the same naming and converters.
    /// </summary>
    private static readonly JsonSerializerOptions Options = BuildingContractJsonOptions.Create();

    public static BuildingPackage Deserialize(string json)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(json);
        // A JSON literal null deserializes to null and is turned into a JsonException, so callers
        // never receive a null package.
        return JsonSerializer.Deserialize<BuildingPackage>(json, Options)
            ?? throw new JsonException("Building package manifest is null.");
    }

    public static string Serialize(BuildingPackage package)
    {
        ArgumentNullException.ThrowIfNull(package);
        // Serialize always appends one trailing newline, so the text written is the JSON plus
        // "\n". Because the identity hash covers the exact bytes, adding or dropping that newline
        // changes the fingerprint.
        return JsonSerializer.Serialize(package, Options) + "\n";
    }
}

/// <summary>
/// One payload entry: its path, hash and length, plus (for a building package)
/// an optional declared prefab spec.
/// </summary>
public sealed record BuildingPackagePayloadEntry(
    string Path,
    string Sha256,
    long ByteLength,
    string? PrefabJson = null);
