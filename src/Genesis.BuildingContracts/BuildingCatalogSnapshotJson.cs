/*
 * Converts a building catalog snapshot to and from JSON with the shared contract serializer
 * options. Blank input and a literal JSON null are rejected when reading.
 */
using System.Text.Json;

namespace Genesis.BuildingContracts;

public static class BuildingCatalogSnapshotJson
{
    public const string CurrentFileName = "current.json";

    private static readonly JsonSerializerOptions Options = BuildingContractJsonOptions.Create();

    public static BuildingCatalogSnapshot Deserialize(string json)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(json);
        return JsonSerializer.Deserialize<BuildingCatalogSnapshot>(json, Options) ??
            throw new JsonException("Building catalog snapshot is null.");
    }

    public static string Serialize(BuildingCatalogSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // The appended newline makes the written text end with a line break; the read path does
        // not require one.
        return JsonSerializer.Serialize(snapshot, Options) + '\n';
    }
}
