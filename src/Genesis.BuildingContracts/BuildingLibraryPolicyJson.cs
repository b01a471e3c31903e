/*
 * Converts the building-library policy to and from JSON with the shared contract options,
 * rejecting blank input and a JSON null when reading and ending written output with a newline.
 */
using System.Text.Json;

namespace Genesis.BuildingContracts;

public static class BuildingLibraryPolicyJson
{
    /// <summary>
    /// The fixed file name under which the policy JSON is stored.
    /// </summary>
    public const string FileName = "building-library-policy.json";

    private static readonly JsonSerializerOptions Options = BuildingContractJsonOptions.Create();

    public static BuildingLibraryPolicy Deserialize(string json)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(json);
        return JsonSerializer.Deserialize<BuildingLibraryPolicy>(json, Options) ??
            throw new JsonException("Building library policy is null.");
    }

    public static string Serialize(BuildingLibraryPolicy policy)
    {
        ArgumentNullException.ThrowIfNull(policy);
        return JsonSerializer.Serialize(policy, Options) + '\n';
    }
}
