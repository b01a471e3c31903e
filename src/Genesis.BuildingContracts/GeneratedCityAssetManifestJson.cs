/*
 * Reads and writes the generated-city asset manifest with the shared contract JSON settings. It
 * also fixes the manifest's file name and the archive path where the manifest must say its catalog
 * snapshot copy lives.
 */
using System.Text.Json;

namespace Genesis.BuildingContracts;

public static class GeneratedCityAssetManifestJson
{
    public const string FileName = "generated-city-assets.json";
    public const string ArchivedSnapshotPath = "genesis/catalog-snapshot.json";
    /// <summary>
    /// Built once and reused by both directions, so reading and writing always agree on naming and
    /// enum form.
    /// </summary>
    private static readonly JsonSerializerOptions Options = BuildingContractJsonOptions.Create();

    public static GeneratedCityAssetManifest Deserialize(string json)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(json);
        // The JSON text "null" parses to a null manifest, which is turned into a JsonException
        // rather than returned.
        return JsonSerializer.Deserialize<GeneratedCityAssetManifest>(json, Options)
            ?? throw new JsonException("Generated-city asset manifest is null.");
    }

    public static string Serialize(GeneratedCityAssetManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        // Appends a trailing newline so the written file ends with one.
        return JsonSerializer.Serialize(manifest, Options) + "\n";
    }
}
