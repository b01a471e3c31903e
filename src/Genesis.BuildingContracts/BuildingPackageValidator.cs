/*
 * Checks a building package manifest against the version 1 contract and returns every broken rule
 * as a coded issue instead of stopping at the first. Scalar fields, profile ids and measurements
 * are checked first. If the resource list is null or empty, that is reported and checking ends,
 * because the later rules look resources up by path. Otherwise null entries are reported and
 * dropped, the remaining resources are checked rule by rule, and the set of declared paths then
 * anchors the provenance, primary prefab and dependency checks. The path and hash predicates are
 * public as well.
 */
namespace Genesis.BuildingContracts;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

public static partial class BuildingPackageValidator
{
    public const int SupportedSchemaVersion = 1;
    public const string SupportedPackageKind = "genesis-building-package";
    public const string ControlledResourceRoot = "Assets/genesis/";

    /// <summary>
    /// Checks the manifest on its own and collects every issue instead of stopping at the first.
    /// Throws only when package is null.
    /// </summary>
    public static BuildingContractValidationResult Validate(BuildingPackage package)
    {
        ArgumentNullException.ThrowIfNull(package);
        // AddIssue closes over this list, and the helper methods receive it as their add delegate,
        // so every check appends to one result in the order the checks run.
        var issues = new List<BuildingContractValidationIssue>();
        void AddIssue(string code, string message) => issues.Add(new BuildingContractValidationIssue(code, message));

        if (package.SchemaVersion != SupportedSchemaVersion)
            AddIssue("PACKAGE_SCHEMA_UNSUPPORTED", $"schemaVersion must be {SupportedSchemaVersion}.");
        if (!string.Equals(package.PackageKind, SupportedPackageKind, StringComparison.Ordinal))
            AddIssue("PACKAGE_KIND_INVALID", "packageKind must be 'genesis-building-package'.");
        if (!IsMatch(BuildingIdPattern(), package.BuildingId))
            AddIssue("PACKAGE_BUILDING_ID_INVALID", "buildingId is invalid.");
        if (!IsVersion(package.PackageVersion))
            AddIssue("PACKAGE_VERSION_INVALID", "packageVersion must be a three-part semantic version.");
        if (!IsText(package.DisplayName, 1, 100))
            AddIssue("PACKAGE_DISPLAY_NAME_INVALID", "displayName must contain 1 to 100 trimmed characters.");
        // Both a default value and a non-zero offset fail. For example, a time at +02:00 is
        // rejected even though it names a valid instant.
        if (package.CreatedAtUtc == default || package.CreatedAtUtc.Offset != TimeSpan.Zero)
            AddIssue("PACKAGE_CREATED_UTC_INVALID", "createdAtUtc must be a non-default UTC timestamp.");
        // A null producer short-circuits before either of its fields is read.
        if (package.Producer is null || !IsText(package.Producer.Product, 1, 100) || !IsVersion(package.Producer.Version))
            AddIssue("PACKAGE_PRODUCER_INVALID", "producer requires a product and a three-part semantic version.");
        if (string.IsNullOrWhiteSpace(package.GenreId))
            AddIssue("PACKAGE_GENRE_REQUIRED", "genreId is required.");
        ValidateProfiles(package.CompatibleProfileIds, AddIssue);
        // Enum.IsDefined rejects numeric values that have no named member, and Unspecified is
        // rejected separately, so only named, specified states pass.
        if (package.Lifecycle is null ||
            !Enum.IsDefined(package.Lifecycle.State) ||
            package.Lifecycle.State == BuildingPackageLifecycleState.Unspecified)
            AddIssue("PACKAGE_LIFECYCLE_REQUIRED", "lifecycle.state is required.");
        ValidateMeasurements(package.Measurements, AddIssue);
        if (package.Geometry is null ||
            package.Geometry.PolygonCount <= 0 ||
            package.Geometry.TriangleCount <= 0 ||
            package.Geometry.MaterialCount <= 0)
            AddIssue("PACKAGE_GEOMETRY_INVALID", "Geometry counts must be positive.");
        if (package.Features is null ||
            !Enum.IsDefined(package.Features.AccessMode) ||
            package.Features.AccessMode == BuildingPackageAccessMode.Unspecified)
            AddIssue("PACKAGE_ACCESS_MODE_REQUIRED", "features.accessMode is required.");
        // A null Features raises both this issue and the access-mode issue.
        if (package.Features is null || package.Features.Storeys < 1)
            AddIssue("PACKAGE_STOREYS_INVALID", "features.storeys must be at least 1.");

        // The remaining rules look resources up by path, so they stop here without a list.
        if (package.Resources is null || package.Resources.Count == 0)
        {
            AddIssue("PACKAGE_RESOURCES_REQUIRED", "resources must contain at least one resource.");
            return new BuildingContractValidationResult(issues);
        }

        // Null entries are dropped so the later checks can read members without null tests. A
        // count difference shows that some were present.
        var resources = package.Resources.Where(static resource => resource is not null).ToArray();
        if (resources.Length != package.Resources.Count)
            AddIssue("PACKAGE_RESOURCE_NULL", "Resources cannot be null.");
        ValidateResources(resources, AddIssue);

        // Ordinal set of declared paths. A null EvidencePath or PrimaryPrefabPath simply finds no
        // match.
        var declared = resources.Select(static resource => resource.Path).ToHashSet(StringComparer.Ordinal);
        if (package.Provenance is null || !declared.Contains(package.Provenance.EvidencePath))
            AddIssue("PACKAGE_PROVENANCE_EVIDENCE_MISSING", "provenance.evidencePath must name a declared resource.");
        // The prefab path must match a resource exactly, and that resource must be of kind Prefab.
        // A matching resource of any other kind does not count.
        if (!resources.Any(resource =>
                string.Equals(resource.Path, package.PrimaryPrefabPath, StringComparison.Ordinal) &&
                resource.Kind == BuildingPackageResourceKind.Prefab))
            AddIssue("PACKAGE_PRIMARY_PREFAB_MISSING", "primaryPrefabPath must name a declared Prefab resource.");
        // One issue covers every case: a null dependency list, a resource that depends on itself,
        // or a dependency that names no declared path.
        if (resources.Any(resource =>
                resource.Dependencies is null ||
                resource.Dependencies.Any(dependency =>
                    string.Equals(dependency, resource.Path, StringComparison.Ordinal) ||
                    !declared.Contains(dependency))))
            AddIssue("PACKAGE_DEPENDENCY_INVALID", "Every dependency must name another declared resource.");

        return new BuildingContractValidationResult(issues);
    }

    /// <summary>
    /// A relative path with forward slashes only: no backslash, colon or leading slash, and no
    /// empty, "." or ".." segment.
    /// </summary>
    public static bool IsSafeResourcePath(string? path) =>
        !string.IsNullOrEmpty(path) &&
        !path.Contains('\\') &&
        !path.Contains(':') &&
        !path.StartsWith('/') &&
        !path.Split('/').Any(static segment => segment is "" or "." or "..");

    /// <summary>
    /// Ordinal, case-sensitive prefix test, so "assets/genesis/x" and "Assets/genesis" without the
    /// trailing slash both fail.
    /// </summary>
    public static bool IsControlledResourcePath(string? path) =>
        path is not null && path.StartsWith(ControlledResourceRoot, StringComparison.Ordinal);

    /// <summary>
    /// Requires exactly 64 characters from A–F and 0–9, so lowercase hex fails.
    /// </summary>
    public static bool IsSha256(string? value) => IsMatch(Sha256Pattern(), value);

    private static void ValidateProfiles(IReadOnlyList<string>? profileIds, Action<string, string> add)
    {
        // A null list stops here, so the per-id checks below never see a null list.
        if (profileIds is null)
        {
            add("PACKAGE_PROFILE_IDS_REQUIRED", "compatibleProfileIds is required.");
            return;
        }

        // A null id inside the list fails the match, because IsMatch treats null as no match.
        if (profileIds.Any(profile => !IsMatch(ProfileIdPattern(), profile)))
            add("PACKAGE_PROFILE_ID_INVALID", "Every compatible profile ID must use lowercase underscore tokens ending in _v<number>.");
        // Duplicates are exact ordinal matches. Ids that differ only by case already fail the
        // lowercase pattern above.
        if (profileIds.Distinct(StringComparer.Ordinal).Count() != profileIds.Count)
            add("PACKAGE_PROFILE_DUPLICATE", "Compatible profile IDs must be unique.");
        // Compares the list with an ordinal sort of itself. For example, [modern_residential_v1,
        // modern_downtown_v1] fails because 'd' sorts before 'r'.
        if (!profileIds.SequenceEqual(profileIds.OrderBy(static id => id, StringComparer.Ordinal), StringComparer.Ordinal))
            add("PACKAGE_PROFILE_ORDER_INVALID", "Compatible profile IDs must be sorted ordinally.");
    }

    private static void ValidateMeasurements(BuildingPackageMeasurements? value, Action<string, string> add)
    {
        if (value is null)
        {
            add("PACKAGE_MEASUREMENTS_REQUIRED", "measurements are required.");
            return;
        }

        // The unit must be exactly "GenesisUnit", letter case included.
        if (!string.Equals(value.Unit, "GenesisUnit", StringComparison.Ordinal))
            add("PACKAGE_MEASUREMENT_UNIT_INVALID", "measurements.unit is invalid.");
        if (!IsPositiveFinite(value.Width) || !IsPositiveFinite(value.Depth) || !IsPositiveFinite(value.Height))
            add("PACKAGE_DIMENSIONS_INVALID", "Width, depth, and height must be positive finite values.");
        // The range is inclusive, so 0 and exactly Height both pass. With Height 620, an offset of
        // 700 fails.
        if (!IsFinite(value.GroundOffset) || value.GroundOffset < 0d || value.GroundOffset > value.Height)
            add("PACKAGE_GROUND_OFFSET_INVALID", "groundOffset must be finite and between zero and height.");
        if (!Enum.IsDefined(value.EntranceFacing) || value.EntranceFacing == BuildingFacingDirection.Unspecified)
            add("PACKAGE_ENTRANCE_FACING_REQUIRED", "entranceFacing is required.");
        if (value.EntranceAnchor is null ||
            !IsFinite(value.EntranceAnchor.X) ||
            !IsFinite(value.EntranceAnchor.Y) ||
            !IsFinite(value.EntranceAnchor.Z))
            add("PACKAGE_ENTRANCE_ANCHOR_INVALID", "entranceAnchor must contain finite coordinates.");
        // The basis must be 1 to 200 characters with no leading or trailing whitespace.
        if (!IsText(value.Basis, 1, 200))
            add("PACKAGE_MEASUREMENT_BASIS_INVALID", "Measurements require a basis.");
    }

    private static void ValidateResources(BuildingPackageResource[] resources, Action<string, string> add)
    {
        // For example, "Assets/genesis//wall.vmdl" has an empty segment and
        // "Assets\genesis\wall.vmdl" has backslashes, so both are reported here.
        if (resources.Any(resource => !IsSafeResourcePath(resource.Path)))
            add("PACKAGE_RESOURCE_PATH_INVALID", "Every resource path must be a safe normalized relative path.");
        // Only safe paths are root-checked, so an unsafe path raises the path issue alone.
        if (resources.Any(resource => IsSafeResourcePath(resource.Path) && !IsControlledResourcePath(resource.Path)))
            add("PACKAGE_RESOURCE_ROOT_INVALID", "Every resource must remain under 'Assets/genesis/'.");
        // The distinct count ignores case, so ".../Wall.vmat" and ".../wall.vmat" count as
        // duplicates even though each path is valid on its own.
        if (resources.Select(static resource => resource.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count() != resources.Length)
            add("PACKAGE_RESOURCE_DUPLICATE", "Resource paths must be unique without relying on letter case.");
        // Ordinal order puts uppercase letters before lowercase, so "Assets/genesis/Z" must come
        // before "Assets/genesis/a".
        if (!resources.Select(static resource => resource.Path).SequenceEqual(
                resources.Select(static resource => resource.Path).OrderBy(static path => path, StringComparer.Ordinal),
                StringComparer.Ordinal))
            add("PACKAGE_RESOURCE_ORDER_INVALID", "Resources must be sorted ordinally by path.");
        if (resources.Any(resource => !IsSha256(resource.Sha256)))
            add("PACKAGE_RESOURCE_HASH_INVALID", "Every resource SHA-256 must contain exactly 64 uppercase hexadecimal characters.");
        // Zero-length files are rejected as well as negative lengths.
        if (resources.Any(static resource => resource.ByteLength <= 0))
            add("PACKAGE_RESOURCE_LENGTH_INVALID", "Every resource byte length must be positive.");
        if (resources.Any(static resource =>
                !Enum.IsDefined(resource.Kind) || resource.Kind == BuildingPackageResourceKind.Unspecified))
            add("PACKAGE_RESOURCE_KIND_REQUIRED", "Every resource kind is required.");
    }

    /// <summary>
    /// Three dot-separated numbers without leading zeros: "1.0.0" and "10.2.3" pass, while
    /// "01.0.0", "1.0" and "1.0.0-beta" fail.
    /// </summary>
    private static bool IsVersion(string? value) => IsMatch(SemanticVersionPattern(), value);
    /// <summary>
    /// Text must already be trimmed; leading or trailing whitespace fails rather than being
    /// trimmed.
    /// </summary>
    private static bool IsText(string? value, int minimum, int maximum) =>
        value is not null &&
        value == value.Trim() &&
        value.Length >= minimum &&
        value.Length <= maximum;
    /// <summary>
    /// Null never matches, so every pattern-based check also rejects missing values.
    /// </summary>
    private static bool IsMatch(Regex regex, string? value) =>
        value is not null && regex.IsMatch(value);
    private static bool IsFinite(double value) =>
        !double.IsNaN(value) && !double.IsInfinity(value);
    private static bool IsPositiveFinite(double value) =>
        IsFinite(value) && value > 0d;

    /// <summary>
    /// Lowercase alphanumeric tokens joined by single dots or hyphens. "modern.corner-shop" passes;
    /// "Modern", "a..b" and "a-" fail.
    /// </summary>
    [GeneratedRegex("^[a-z0-9]+(?:[.-][a-z0-9]+)*$", RegexOptions.CultureInvariant)] private static partial Regex BuildingIdPattern();
    /// <summary>
    /// Lowercase underscore tokens ending in _v and a number without leading zeros.
    /// "modern_downtown_v1" passes; "modern_v01" and "Modern_v1" fail.
    /// </summary>
    [GeneratedRegex("^[a-z0-9]+(?:_[a-z0-9]+)*_v(?:0|[1-9][0-9]*)$", RegexOptions.CultureInvariant)] private static partial Regex ProfileIdPattern();
    [GeneratedRegex("^(?:0|[1-9][0-9]*)\\.(?:0|[1-9][0-9]*)\\.(?:0|[1-9][0-9]*)$", RegexOptions.CultureInvariant)] private static partial Regex SemanticVersionPattern();
    [GeneratedRegex("^[A-F0-9]{64}$", RegexOptions.CultureInvariant)] private static partial Regex Sha256Pattern();
}
