/*
 * Checks a building-library policy and a catalog snapshot against the contract rules, collecting
 * every failure as a coded message instead of stopping at the first. ValidateSnapshot runs
 * ValidatePolicy on the supplied policy and records only one summary issue if it fails. It then
 * checks the snapshot header fields, the building list as a whole, each entry through
 * ValidateEntry, and the per-profile counts of active custom buildings. Format checks go through
 * small Is* helpers that wrap source-generated regular expressions and treat null as a failure.
 */
using System.Text.RegularExpressions;

namespace Genesis.BuildingContracts;

public static partial class BuildingLibraryContractValidator
{
    /// <summary>
    /// Both the policy and the snapshot schemaVersion must equal this value exactly; no other
    /// version is accepted.
    /// </summary>
    public const int SupportedSchemaVersion = 1;

    public const string SupportedPolicyKind = "genesis-building-library-policy";

    public const string SupportedSnapshotKind = "genesis-building-catalog-snapshot";

    public static BuildingContractValidationResult ValidatePolicy(BuildingLibraryPolicy policy)
    {
        ArgumentNullException.ThrowIfNull(policy);

        // Each check below adds at most one issue, however many profiles fail it, so the same code
        // never appears twice in a policy result.
        var issues = new List<BuildingContractValidationIssue>();
        if (policy.SchemaVersion != SupportedSchemaVersion)
        {
            Add("POLICY_SCHEMA_UNSUPPORTED", $"schemaVersion must be {SupportedSchemaVersion}.");
        }

        if (!string.Equals(policy.PolicyKind, SupportedPolicyKind, StringComparison.Ordinal))
        {
            Add("POLICY_KIND_INVALID", "policyKind must be 'genesis-building-library-policy'.");
        }

        if (!IsVersion(policy.PolicyVersion))
        {
            Add("POLICY_VERSION_INVALID", "policyVersion must be a three-part semantic version.");
        }

        // The later checks enumerate the profiles, so a missing or empty list ends validation
        // here. The result then holds this issue plus any of the three header issues above.
        if (policy.Profiles is null or { Count: 0 })
        {
            Add("POLICY_PROFILES_REQUIRED", "profiles must contain at least one profile policy.");
            return new BuildingContractValidationResult(issues);
        }

        // A null profile entry fails this check and the name and limit checks below, so one null
        // entry raises all three codes.
        if (policy.Profiles.Any(profile => profile is null || !IsProfileId(profile.ProfileId)))
        {
            Add("POLICY_PROFILE_ID_INVALID", "Every profile ID must use lowercase underscore tokens ending in _v<number>.");
        }

        if (policy.Profiles.Any(profile => profile is null || !IsText(profile.DisplayName, 1, 100)))
        {
            Add("POLICY_PROFILE_NAME_INVALID", "Every profile display name must contain 1 to 100 trimmed characters.");
        }

        // Zero is allowed and means the profile permits no active custom buildings at all.
        if (policy.Profiles.Any(profile => profile is null || profile.ActiveCustomBuildingLimit < 0))
        {
            Add("POLICY_PROFILE_LIMIT_INVALID", "Active custom-building limits cannot be negative.");
        }

        // Counts distinct IDs against the list length. For example, [city_v1, city_v1] gives 1
        // distinct against a count of 2.
        if (policy.Profiles
                .Where(profile => profile is not null)
                .Select(profile => profile.ProfileId)
                .Distinct(StringComparer.Ordinal)
                .Count() != policy.Profiles.Count)
        {
            Add("POLICY_PROFILE_DUPLICATE", "Profile policies must have unique IDs.");
        }

        // Compares the list with its own ordinal sort, which orders by character code. So city_v10
        // must come before city_v2, because '1' sorts below '2'. Equal adjacent IDs still count as
        // sorted and only raise the duplicate code.
        if (!policy.Profiles
                .Where(profile => profile is not null)
                .Select(profile => profile.ProfileId)
                .SequenceEqual(policy.Profiles
                    .Where(profile => profile is not null)
                    .Select(profile => profile.ProfileId)
                    .OrderBy(id => id, StringComparer.Ordinal),
                StringComparer.Ordinal))
        {
            Add("POLICY_PROFILE_ORDER_INVALID", "Profile policies must be sorted ordinally by ID.");
        }

        return new BuildingContractValidationResult(issues);

        // Local helper declared after the return; it appends to the issues list captured from this
        // call.
        void Add(string code, string message) => issues.Add(new BuildingContractValidationIssue(code, message));
    }

    public static BuildingContractValidationResult ValidateSnapshot(
        BuildingCatalogSnapshot snapshot,
        BuildingLibraryPolicy policy)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(policy);

        var issues = new List<BuildingContractValidationIssue>();
        // The policy's own issue codes are not copied into this result. Snapshot checks continue
        // even when the policy is invalid.
        if (!ValidatePolicy(policy).IsValid)
        {
            Add("SNAPSHOT_POLICY_INVALID", "The resolved building-library policy is invalid.");
        }

        if (snapshot.SchemaVersion != SupportedSchemaVersion)
        {
            Add("SNAPSHOT_SCHEMA_UNSUPPORTED", $"schemaVersion must be {SupportedSchemaVersion}.");
        }

        if (!string.Equals(snapshot.SnapshotKind, SupportedSnapshotKind, StringComparison.Ordinal))
        {
            Add("SNAPSHOT_KIND_INVALID", "snapshotKind must be 'genesis-building-catalog-snapshot'.");
        }

        if (!IsCanonicalGuid(snapshot.SnapshotId))
        {
            Add("SNAPSHOT_ID_INVALID", "snapshotId must be a lowercase canonical GUID.");
        }

        // An exact ordinal string match; versions are not compared numerically.
        if (!string.Equals(snapshot.PolicyVersion, policy.PolicyVersion, StringComparison.Ordinal))
        {
            Add("SNAPSHOT_POLICY_VERSION_MISMATCH", "Snapshot policyVersion does not match the resolved policy.");
        }

        // An equal instant with a non-zero offset, such as +02:00, still fails. The default value,
        // MinValue at offset zero, is rejected separately.
        if (snapshot.PublishedAtUtc == default || snapshot.PublishedAtUtc.Offset != TimeSpan.Zero)
        {
            Add("SNAPSHOT_PUBLISHED_UTC_INVALID", "publishedAtUtc must be a non-default UTC timestamp.");
        }

        // Null passes, but any present value must be 64 uppercase hex characters, so lowercase hex
        // fails.
        if (snapshot.PreviousSnapshotSha256 is not null && !IsHash(snapshot.PreviousSnapshotSha256))
        {
            Add("SNAPSHOT_PREVIOUS_HASH_INVALID", "previousSnapshotSha256 must be null or an uppercase SHA-256 identity.");
        }

        // An empty list passes and continues; only a missing list stops validation, since
        // everything below enumerates it.
        if (snapshot.Buildings is null)
        {
            Add("SNAPSHOT_BUILDINGS_REQUIRED", "buildings is required; use an empty array for an empty catalog.");
            return new BuildingContractValidationResult(issues);
        }

        // Exceeding the cap is reported, but the remaining checks still run over all entries.
        if (snapshot.Buildings.Count > 100_000)
        {
            Add("SNAPSHOT_BUILDINGS_TOO_MANY", "A snapshot cannot contain more than 100000 buildings.");
        }

        // Nulls are reported once here and dropped, so the uniqueness, order and entry checks work
        // only on non-null entries.
        var buildings = snapshot.Buildings.Where(entry => entry is not null).ToArray();
        if (buildings.Length != snapshot.Buildings.Count)
        {
            Add("SNAPSHOT_BUILDING_NULL", "Building entries cannot be null.");
        }

        if (buildings.Select(entry => entry.BuildingId).Distinct(StringComparer.Ordinal).Count() != buildings.Length)
        {
            Add("SNAPSHOT_BUILDING_DUPLICATE", "Logical building IDs must be unique in a snapshot.");
        }

        // Distinct hashes must match the entry count, so two building IDs sharing one package hash
        // fail.
        if (buildings.Select(entry => entry.PackageSha256).Distinct(StringComparer.Ordinal).Count() != buildings.Length)
        {
            Add("SNAPSHOT_PACKAGE_DUPLICATE", "One package hash cannot represent multiple logical buildings.");
        }

        if (!buildings.Select(entry => entry.BuildingId).SequenceEqual(
                buildings.Select(entry => entry.BuildingId).OrderBy(id => id, StringComparer.Ordinal),
                StringComparer.Ordinal))
        {
            Add("SNAPSHOT_BUILDING_ORDER_INVALID", "Buildings must be sorted ordinally by logical ID.");
        }

        // Built from the non-null profiles even when the policy failed validation. A null profile
        // list yields an empty set, making every referenced profile unknown.
        var knownProfiles = (policy.Profiles ?? Array.Empty<BuildingProfilePolicy>())
            .Where(profile => profile is not null)
            .Select(profile => profile.ProfileId)
            .ToHashSet(StringComparer.Ordinal);

        foreach (var entry in buildings)
        {
            // Passes this method's Add, so entry issues join the same list. Several failing
            // entries can add the same code more than once.
            ValidateEntry(entry, knownProfiles, Add);
        }

        foreach (var profile in policy.Profiles ?? Array.Empty<BuildingProfilePolicy>())
        {
            if (profile is null)
            {
                continue;
            }

            // An entry counts only when it is Custom, Active and lists this exact profile ID. A
            // null ProfileIds compares as not true and is not counted.
            var activeCustom = buildings.Count(entry =>
                entry.Origin == BuildingCatalogOrigin.Custom &&
                entry.Lifecycle == BuildingCatalogLifecycleState.Active &&
                entry.ProfileIds?.Contains(profile.ProfileId, StringComparer.Ordinal) == true);
            // For example, a limit of 2 with three qualifying entries reports "has 3 ... allows
            // 2"; with a limit of 0, any single qualifying entry fails.
            if (activeCustom > profile.ActiveCustomBuildingLimit)
            {
                Add("SNAPSHOT_ACTIVE_CUSTOM_LIMIT_EXCEEDED", $"Profile '{profile.ProfileId}' has {activeCustom} active custom buildings but allows {profile.ActiveCustomBuildingLimit}.");
            }
        }

        return new BuildingContractValidationResult(issues);

        void Add(string code, string message) => issues.Add(new BuildingContractValidationIssue(code, message));
    }

    /// <summary>
    /// Checks one non-null entry and reports through add. A null ProfileIds ends the checks early,
    /// so the membership rules are skipped for that entry.
    /// </summary>
    private static void ValidateEntry(
        BuildingCatalogEntry entry,
        IReadOnlySet<string> knownProfiles,
        Action<string, string> add)
    {
        if (!IsBuildingId(entry.BuildingId))
        {
            add("SNAPSHOT_BUILDING_ID_INVALID", "Every buildingId must be a valid stable logical ID.");
        }

        if (!IsText(entry.DisplayName, 1, 100))
        {
            add("SNAPSHOT_DISPLAY_NAME_INVALID", "Every displayName must contain 1 to 100 trimmed characters.");
        }

        if (!IsVersion(entry.PackageVersion))
        {
            add("SNAPSHOT_PACKAGE_VERSION_INVALID", "Every packageVersion must be a three-part semantic version.");
        }

        if (!IsHash(entry.PackageSha256))
        {
            add("SNAPSHOT_PACKAGE_HASH_INVALID", "Every packageSha256 must be an uppercase SHA-256 identity.");
        }

        // IsDefined rejects numeric values outside the enum, and Unspecified is rejected
        // explicitly even though it is defined.
        if (!Enum.IsDefined(entry.Origin) || entry.Origin == BuildingCatalogOrigin.Unspecified)
        {
            add("SNAPSHOT_ORIGIN_REQUIRED", "Every building origin is required.");
        }

        if (!Enum.IsDefined(entry.Lifecycle) || entry.Lifecycle == BuildingCatalogLifecycleState.Unspecified)
        {
            add("SNAPSHOT_LIFECYCLE_REQUIRED", "Every building lifecycle is required.");
        }

        // The listed states must carry a valid report hash, and every other state, including
        // undefined values, must leave it null.
        var requiresReport = entry.Lifecycle is
            BuildingCatalogLifecycleState.Validated or
            BuildingCatalogLifecycleState.Approved or
            BuildingCatalogLifecycleState.Active or
            BuildingCatalogLifecycleState.Inactive or
            BuildingCatalogLifecycleState.Archived;
        // IsHash fails on null, so a missing report in these states is caught here too.
        if (requiresReport && !IsHash(entry.ValidationReportSha256))
        {
            add("SNAPSHOT_VALIDATION_REPORT_REQUIRED", "Validated and later lifecycle states require a validation-report SHA-256.");
        }

        if (!requiresReport && entry.ValidationReportSha256 is not null)
        {
            add("SNAPSHOT_VALIDATION_REPORT_PREMATURE", "Draft and ValidationPending entries cannot claim a validation report.");
        }

        if (entry.ProfileIds is null)
        {
            add("SNAPSHOT_PROFILE_IDS_REQUIRED", "profileIds is required; use an empty array before assignment.");
            return;
        }

        if (entry.ProfileIds.Any(profile => !IsProfileId(profile)))
        {
            add("SNAPSHOT_PROFILE_ID_INVALID", "Every profile membership ID is invalid.");
        }

        if (entry.ProfileIds.Distinct(StringComparer.Ordinal).Count() != entry.ProfileIds.Count)
        {
            add("SNAPSHOT_PROFILE_DUPLICATE", "Profile memberships must be unique.");
        }

        if (!entry.ProfileIds.SequenceEqual(entry.ProfileIds.OrderBy(id => id, StringComparer.Ordinal), StringComparer.Ordinal))
        {
            add("SNAPSHOT_PROFILE_ORDER_INVALID", "Profile memberships must be sorted ordinally.");
        }

        // Lookup uses the ordinal set built by the caller, so a case difference counts as unknown.
        if (entry.ProfileIds.Any(profile => !knownProfiles.Contains(profile)))
        {
            add("SNAPSHOT_PROFILE_UNKNOWN", "A building references a profile absent from the resolved policy.");
        }

        // Only emptiness is checked here; unknown IDs in a non-empty list are reported by the
        // previous check.
        if (entry.Lifecycle == BuildingCatalogLifecycleState.Active && entry.ProfileIds.Count == 0)
        {
            add("SNAPSHOT_ACTIVE_PROFILE_REQUIRED", "An Active building must belong to at least one known profile.");
        }
    }

    /// <summary>
    /// The "D" format accepts hyphenated hex in either case. Round-tripping through ToString("D"),
    /// which writes lowercase, rejects uppercase input. Null fails the parse.
    /// </summary>
    private static bool IsCanonicalGuid(string? value)
    {
        return Guid.TryParseExact(value, "D", out var guid) &&
            string.Equals(value, guid.ToString("D"), StringComparison.Ordinal);
    }

    private static bool IsBuildingId(string? value) => IsMatch(BuildingIdPattern(), value);

    private static bool IsProfileId(string? value) => IsMatch(ProfileIdPattern(), value);

    private static bool IsVersion(string? value) => IsMatch(SemanticVersionPattern(), value);

    private static bool IsHash(string? value) => IsMatch(Sha256Pattern(), value);

    /// <summary>
    /// Rejects leading or trailing whitespace rather than trimming it; length is in UTF-16 code
    /// units. For example, " Mill" and an empty string both fail with a minimum of 1.
    /// </summary>
    private static bool IsText(string? value, int minimum, int maximum)
    {
        return value is not null && value == value.Trim() && value.Length >= minimum && value.Length <= maximum;
    }

    private static bool IsMatch(Regex regex, string? value) => value is not null && regex.IsMatch(value);

    /// <summary>
    /// Lowercase alphanumeric tokens joined by single dots or hyphens. stone-house.v2 passes;
    /// stone--house and -stone fail.
    /// </summary>
    [GeneratedRegex("^[a-z0-9]+(?:[.-][a-z0-9]+)*$", RegexOptions.CultureInvariant)]
    private static partial Regex BuildingIdPattern();

    /// <summary>
    /// One or more lowercase tokens joined by underscores, then _v and a number without leading
    /// zeros. city_core_v3 and core_v0 pass; city_v01 and v1 fail.
    /// </summary>
    [GeneratedRegex("^[a-z0-9]+(?:_[a-z0-9]+)*_v(?:0|[1-9][0-9]*)$", RegexOptions.CultureInvariant)]
    private static partial Regex ProfileIdPattern();

    /// <summary>
    /// Exactly three numeric parts with no leading zeros and no suffix. 1.20.0 passes; 1.02.0 and
    /// 1.0.0-beta fail.
    /// </summary>
    [GeneratedRegex("^(?:0|[1-9][0-9]*)\\.(?:0|[1-9][0-9]*)\\.(?:0|[1-9][0-9]*)$", RegexOptions.CultureInvariant)]
    private static partial Regex SemanticVersionPattern();

    /// <summary>
    /// Exactly 64 uppercase hex digits; lowercase digits fail.
    /// </summary>
    [GeneratedRegex("^[A-F0-9]{64}$", RegexOptions.CultureInvariant)]
    private static partial Regex Sha256Pattern();
}
