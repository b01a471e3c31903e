/*
 * Checks a generated-city asset manifest against the catalog snapshot archived with it, the
 * building policy, and the hash of the archived snapshot bytes. Every failed rule becomes a coded
 * issue, and checking goes on, so one call reports all problems. Header fields come first. Then
 * the policy and snapshot are checked through BuildingLibraryContractValidator, then the asset
 * list as a whole (size, nulls, duplicates, order), and last each asset against its snapshot
 * entry. Only a null asset list ends the checks early.
 */
using System.Text.RegularExpressions;

namespace Genesis.BuildingContracts;

public static partial class GeneratedCityAssetManifestValidator
{
    public const int SupportedSchemaVersion = 1;
    public const string SupportedManifestKind = "genesis-generated-city-assets";

    /// <summary>
    /// The manifest hash must be 64 uppercase hex digits and equal archivedSnapshotSha256
    /// ordinally, so the caller must pass the snapshot hash in uppercase hex or every manifest
    /// fails.
    /// </summary>
    public static BuildingContractValidationResult Validate(
        GeneratedCityAssetManifest manifest,
        BuildingCatalogSnapshot archivedSnapshot,
        BuildingLibraryPolicy policy,
        string archivedSnapshotSha256)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(archivedSnapshot);
        ArgumentNullException.ThrowIfNull(policy);

        List<BuildingContractValidationIssue> issues = [];
        void AddIssue(string code, string message) => issues.Add(new BuildingContractValidationIssue(code, message));
        // Ordinal match of a policy profile against the manifest's profile; null profiles in the
        // list never match.
        bool MatchesProfile(BuildingProfilePolicy? profile) => profile is not null &&
            string.Equals(profile.ProfileId, manifest.ProfileId, StringComparison.Ordinal);

        if (manifest.SchemaVersion != SupportedSchemaVersion)
            AddIssue("CITY_MANIFEST_SCHEMA_UNSUPPORTED", $"schemaVersion must be {SupportedSchemaVersion}.");
        if (!string.Equals(manifest.ManifestKind, SupportedManifestKind, StringComparison.Ordinal))
            AddIssue("CITY_MANIFEST_KIND_INVALID", "manifestKind must be 'genesis-generated-city-assets'.");
        if (!IsCanonicalGuid(manifest.ManifestId))
            AddIssue("CITY_MANIFEST_ID_INVALID", "manifestId must be a lowercase canonical GUID.");
        if (!IsMatch(CityIdPattern(), manifest.CityId))
            AddIssue("CITY_MANIFEST_CITY_ID_INVALID", "cityId must use lowercase dot or hyphen tokens.");
        // The offset must be exactly zero: 12:00+02:00 is rejected even though it names the same
        // instant as 10:00Z.
        if (manifest.GeneratedAtUtc == default || manifest.GeneratedAtUtc.Offset != TimeSpan.Zero)
            AddIssue("CITY_MANIFEST_GENERATED_UTC_INVALID", "generatedAtUtc must be a non-default UTC timestamp.");
        if (!string.Equals(manifest.CatalogSnapshotPath, GeneratedCityAssetManifestJson.ArchivedSnapshotPath, StringComparison.Ordinal))
            AddIssue("CITY_MANIFEST_SNAPSHOT_PATH_INVALID", "catalogSnapshotPath must be 'genesis/catalog-snapshot.json'.");
        if (!string.Equals(manifest.CatalogSnapshotId, archivedSnapshot.SnapshotId, StringComparison.Ordinal))
            AddIssue("CITY_MANIFEST_SNAPSHOT_ID_MISMATCH", "catalogSnapshotId does not match the archived snapshot.");
        if (!IsHash(manifest.CatalogSnapshotSha256) || !string.Equals(manifest.CatalogSnapshotSha256, archivedSnapshotSha256, StringComparison.Ordinal))
            AddIssue("CITY_MANIFEST_SNAPSHOT_HASH_MISMATCH", "catalogSnapshotSha256 does not match the archived snapshot bytes.");
        // One version must equal both the policy's and the snapshot's, so a snapshot built under
        // another policy version fails even if the manifest matches the policy.
        if (!string.Equals(manifest.PolicyVersion, policy.PolicyVersion, StringComparison.Ordinal) ||
            !string.Equals(manifest.PolicyVersion, archivedSnapshot.PolicyVersion, StringComparison.Ordinal))
            AddIssue("CITY_MANIFEST_POLICY_VERSION_MISMATCH", "policyVersion must match the policy and archived snapshot.");

        if (!BuildingLibraryContractValidator.ValidatePolicy(policy).IsValid)
            AddIssue("CITY_MANIFEST_POLICY_INVALID", "The resolved building-library policy is invalid.");
        if (!BuildingLibraryContractValidator.ValidateSnapshot(archivedSnapshot, policy).IsValid)
            AddIssue("CITY_MANIFEST_SNAPSHOT_INVALID", "The archived catalog snapshot is invalid.");
        // A null Profiles list yields null here, which is not true, so it is reported as an
        // unknown profile.
        if (policy.Profiles?.Any(MatchesProfile) != true)
            AddIssue("CITY_MANIFEST_PROFILE_UNKNOWN", "profileId is absent from the resolved policy.");

        // Stops here because every later step enumerates the assets.
        if (manifest.Assets is null)
        {
            AddIssue("CITY_MANIFEST_ASSETS_REQUIRED", "assets is required; use an empty array when no buildings were placed.");
            return new BuildingContractValidationResult(issues);
        }
        // Past the limit the issue is recorded but all other checks still run.
        if (manifest.Assets.Count > 100000)
            AddIssue("CITY_MANIFEST_ASSETS_TOO_MANY", "A manifest cannot contain more than 100000 asset references.");

        // Null entries are dropped so the checks below run on the remaining references. The length
        // difference reveals that nulls were present.
        GeneratedCityAssetReference[] assets = manifest.Assets.Where(asset => asset is not null).ToArray();
        if (assets.Length != manifest.Assets.Count)
            AddIssue("CITY_MANIFEST_ASSET_NULL", "Asset references cannot be null.");

        // For example, ids a, a and b give 2 distinct ids against 3 assets, which is a duplicate.
        if (assets.Select(asset => asset.BuildingId).Distinct(StringComparer.Ordinal).Count() != assets.Length)
            AddIssue("CITY_MANIFEST_ASSET_DUPLICATE", "Every logical building may appear only once; use placementCount for repeats.");
        // Ordinal order sorts by code point, so "Z1" must come before "a1". Repeated ids still
        // pass this check and are reported only by the duplicate rule.
        if (!assets.Select(asset => asset.BuildingId).SequenceEqual(assets.Select(asset => asset.BuildingId).OrderBy(id => id, StringComparer.Ordinal), StringComparer.Ordinal))
            AddIssue("CITY_MANIFEST_ASSET_ORDER_INVALID", "Assets must be sorted ordinally by buildingId.");

        // Snapshot entries with null ids are ignored. If an id repeats in the snapshot, the first
        // entry wins, and a null Buildings list acts as empty.
        Dictionary<string, BuildingCatalogEntry> snapshotEntries = (archivedSnapshot.Buildings ?? [])
            .Where(entry => entry is not null && entry.BuildingId is not null)
            .GroupBy(entry => entry.BuildingId, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
        foreach (GeneratedCityAssetReference asset in assets)
        {
            // Reported once for each offending asset, so several bad counts give several issues
            // with the same code.
            if (asset.PlacementCount <= 0)
                AddIssue("CITY_MANIFEST_PLACEMENT_COUNT_INVALID", "Every selected asset must have a positive placementCount.");
            // A missing entry makes the lifecycle, profile and identity checks meaningless, so the
            // asset is skipped after one issue.
            if (asset.BuildingId is null || !snapshotEntries.TryGetValue(asset.BuildingId, out BuildingCatalogEntry? entry))
            {
                AddIssue("CITY_MANIFEST_ASSET_NOT_IN_SNAPSHOT", $"Building '{asset.BuildingId}' is absent from the archived snapshot.");
                continue;
            }
            if (entry.Lifecycle != BuildingCatalogLifecycleState.Active)
                AddIssue("CITY_MANIFEST_ASSET_NOT_ACTIVE", $"Building '{asset.BuildingId}' was not Active in the archived snapshot.");
            // An entry with null ProfileIds counts as not assigned to the manifest's profile.
            if (entry.ProfileIds?.Contains(manifest.ProfileId, StringComparer.Ordinal) != true)
                AddIssue("CITY_MANIFEST_ASSET_PROFILE_MISMATCH", $"Building '{asset.BuildingId}' was not assigned to the generated profile.");
            if (!string.Equals(asset.DisplayName, entry.DisplayName, StringComparison.Ordinal) ||
                !string.Equals(asset.PackageVersion, entry.PackageVersion, StringComparison.Ordinal) ||
                !string.Equals(asset.PackageSha256, entry.PackageSha256, StringComparison.Ordinal) ||
                !string.Equals(asset.ValidationReportSha256, entry.ValidationReportSha256, StringComparison.Ordinal) ||
                asset.Origin != entry.Origin)
                AddIssue("CITY_MANIFEST_ASSET_IDENTITY_MISMATCH", $"Building '{asset.BuildingId}' does not exactly match its archived catalog identity.");
        }

        return new BuildingContractValidationResult(issues);
    }

    /// <summary>
    /// Requires hyphenated "D" form that survives a round trip: an uppercase GUID parses, but
    /// ToString("D") gives lowercase, so the strings differ and it fails.
    /// </summary>
    private static bool IsCanonicalGuid(string? value) =>
        Guid.TryParseExact(value, "D", out Guid parsed) && string.Equals(value, parsed.ToString("D"), StringComparison.Ordinal);
    private static bool IsHash(string? value) => IsMatch(Sha256Pattern(), value);
    private static bool IsMatch(Regex regex, string? value) => value is not null && regex.IsMatch(value);

    /// <summary>
    /// Lowercase alphanumeric runs joined by single dots or hyphens. "old-town.v2" passes, while
    /// "old--town", ".a" and "Old" fail.
    /// </summary>
    [GeneratedRegex("^[a-z0-9]+(?:[.-][a-z0-9]+)*$", RegexOptions.CultureInvariant)]
    private static partial Regex CityIdPattern();

    [GeneratedRegex("^[A-F0-9]{64}$", RegexOptions.CultureInvariant)]
    private static partial Regex Sha256Pattern();
}
