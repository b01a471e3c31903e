/*
 * Contract tests for the building data formats: JSON round trips and byte-exact hashing come
 * first. Then, for each validator, a valid fixture must yield no issues, and table-driven cases
 * change one thing and expect a specific issue code. Fixtures such as Package, Payload, Report,
 * Snapshot, Policy and City come from the statically imported Contracts class. Each case derives
 * its input through record with-expressions, which leaves the fixtures themselves unchanged.
 */
using System.Text;
using System.Text.Json;
using Genesis.BuildingContracts;
using static Genesis.Tests.Contracts;

namespace Genesis.Tests;

public sealed class ContractTests
{
    /// <summary>
    /// Identity hash of a package: the manifest hash over the UTF-8 bytes of its JSON
    /// serialization. The report tests pass this value both inside the report and as the expected
    /// hash.
    /// </summary>
    private static string PackageSha256(BuildingPackage package) =>
        BuildingPackageIdentity.ComputeManifestSha256(Encoding.UTF8.GetBytes(BuildingPackageJson.Serialize(package)));

    /// <summary>
    /// Replaces only the last resource, so a fault aimed at one resource leaves the others and the
    /// list order intact.
    /// </summary>
    private static BuildingPackage Last(BuildingPackage package, Func<BuildingPackageResource, BuildingPackageResource> change) =>
        package with { Resources = [.. package.Resources.SkipLast(1), change(package.Resources[^1])] };

    [Fact]
    public void ContractJsonRoundTripsInCamelCaseAndHashesTheExactBytes()
    {
        var json = BuildingPackageJson.Serialize(Package());
        Assert.Contains("\"packageKind\": \"genesis-building-package\"", json);
        Assert.Contains("\"accessMode\": \"Enterable\"", json);
        // Serializing, deserializing and serializing again must give identical text, so a round
        // trip neither drops nor reformats any field.
        Assert.Equal(json, BuildingPackageJson.Serialize(BuildingPackageJson.Deserialize(json)));
        var report = BuildingValidationReportJson.Serialize(Report(Hash));
        Assert.Equal(report, BuildingValidationReportJson.Serialize(BuildingValidationReportJson.Deserialize(report)));
        var snapshot = BuildingCatalogSnapshotJson.Serialize(Snapshot());
        Assert.Equal(snapshot, BuildingCatalogSnapshotJson.Serialize(BuildingCatalogSnapshotJson.Deserialize(snapshot)));
        var policy = BuildingLibraryPolicyJson.Serialize(Policy());
        Assert.Equal(policy, BuildingLibraryPolicyJson.Serialize(BuildingLibraryPolicyJson.Deserialize(policy)));
        var city = GeneratedCityAssetManifestJson.Serialize(City(Snapshot(), Hash));
        Assert.Equal(city, GeneratedCityAssetManifestJson.Serialize(GeneratedCityAssetManifestJson.Deserialize(city)));

        var bytes = Encoding.UTF8.GetBytes(json);
        // The manifest and snapshot identities must equal the plain SHA-256 the test helper
        // computes over the same bytes.
        Assert.Equal(Sbox.Sha256(bytes), BuildingPackageIdentity.ComputeManifestSha256(bytes));
        Assert.Equal(Sbox.Sha256(bytes), BuildingCatalogSnapshotIdentity.ComputeSha256(bytes));
        // Trimming trailing whitespace changes the hash. So the serialized JSON ends in
        // whitespace, and the hash covers those exact bytes rather than a normalized form.
        Assert.NotEqual(Sbox.Sha256(bytes), BuildingPackageIdentity.ComputeManifestSha256(Encoding.UTF8.GetBytes(json.TrimEnd())));
        // The JSON literal null is a format error, while blank text and an empty byte array are
        // argument errors.
        Assert.Throws<JsonException>(() => BuildingPackageJson.Deserialize("null"));
        Assert.Throws<ArgumentException>(() => BuildingLibraryPolicyJson.Deserialize(" "));
        Assert.Throws<ArgumentException>(() => BuildingPackageIdentity.ComputeManifestSha256([]));
    }

    [Fact]
    public void PackageManifestPayloadAndPrefabValidate()
    {
        var package = Package();
        // The valid fixture passes all three validators with no issues, so an issue in a fault
        // case below comes from the change that case makes.
        Assert.Empty(BuildingPackageValidator.Validate(package).Issues);
        Assert.Empty(BuildingPackagePayloadValidator.Validate(package, Payload(package)).Issues);
        Assert.Empty(TrustedBuildingPrefabValidator.Validate(Prefab).Issues);
    }

    /// <summary>
    /// Each row pairs an expected code with a change that breaks one manifest rule. A real instant
    /// at +02:00 fails the zero-offset rule, and a ground offset of 700 must exceed the fixture's
    /// height. A primary prefab pointed at a model path matches no Prefab resource, and lowercase
    /// hex fails the uppercase hash pattern. Renaming the last path to metadata/PROVENANCE.json
    /// must clash with another path once case is ignored. Reversing the sorted resources breaks
    /// ordinal order.
    /// </summary>
    public static TheoryData<string, Func<BuildingPackage, BuildingPackage>> PackageFaults => new()
    {
        { "PACKAGE_KIND_INVALID", package => package with { PackageKind = "building" } },
        { "PACKAGE_CREATED_UTC_INVALID", package => package with { CreatedAtUtc = new DateTimeOffset(2026, 1, 2, 2, 0, 0, TimeSpan.FromHours(2)) } },
        { "PACKAGE_PROFILE_ORDER_INVALID", package => package with { CompatibleProfileIds = ["modern_residential_v1", "modern_downtown_v1"] } },
        { "PACKAGE_PROFILE_ID_INVALID", package => package with { CompatibleProfileIds = ["Modern"] } },
        { "PACKAGE_LIFECYCLE_REQUIRED", package => package with { Lifecycle = new(BuildingPackageLifecycleState.Unspecified, null) } },
        { "PACKAGE_GROUND_OFFSET_INVALID", package => package with { Measurements = package.Measurements with { GroundOffset = 700 } } },
        { "PACKAGE_GEOMETRY_INVALID", package => package with { Geometry = new(0, 1, 1) } },
        { "PACKAGE_STOREYS_INVALID", package => package with { Features = package.Features with { Storeys = 0 } } },
        { "PACKAGE_PRIMARY_PREFAB_MISSING", package => package with { PrimaryPrefabPath = Root + "models/wall.vmdl" } },
        { "PACKAGE_PROVENANCE_EVIDENCE_MISSING", package => package with { Provenance = package.Provenance with { EvidencePath = Root + "evidence.json" } } },
        { "PACKAGE_RESOURCE_PATH_INVALID", package => Last(package, resource => resource with { Path = Root + "models//wall.vmdl" }) },
        { "PACKAGE_RESOURCE_ROOT_INVALID", package => Last(package, resource => resource with { Path = "Assets/models/wall.vmdl" }) },
        { "PACKAGE_RESOURCE_DUPLICATE", package => Last(package, resource => resource with { Path = Root + "metadata/PROVENANCE.json" }) },
        { "PACKAGE_RESOURCE_ORDER_INVALID", package => package with { Resources = package.Resources.Reverse().ToArray() } },
        { "PACKAGE_RESOURCE_HASH_INVALID", package => Last(package, resource => resource with { Sha256 = Hash.ToLowerInvariant() }) },
        { "PACKAGE_RESOURCE_KIND_REQUIRED", package => Last(package, resource => resource with { Kind = (BuildingPackageResourceKind)99 }) },
        { "PACKAGE_DEPENDENCY_INVALID", package => Last(package, resource => resource with { Dependencies = [resource.Path] }) },
    };

    [Theory, MemberData(nameof(PackageFaults))]
    public void PackageValidatorRejectsEachBrokenRule(string code, Func<BuildingPackage, BuildingPackage> fault)
    {
        var package = fault(Package());
        // The payload validator gets the payload of the unchanged package and must still report
        // the manifest's own issue, so it includes the manifest checks.
        Assert.Contains(code, Codes(BuildingPackageValidator.Validate(package)));
        Assert.Contains(code, Codes(BuildingPackagePayloadValidator.Validate(package, Payload(Package()))));
    }

    /// <summary>
    /// Each row rewrites the valid payload to break one file check: a null list, a missing or an
    /// extra file, a file outside the controlled root, a wrong hash or length on the last entry,
    /// and prefab content that is absent or uses a disallowed component. The hash fault uses 64
    /// uppercase B characters, so the value is well formed and the issue is the mismatch. The
    /// prefab faults target entry 0, so the first payload entry holds the prefab.
    /// </summary>
    public static TheoryData<string, Func<BuildingPackagePayloadEntry[], BuildingPackagePayloadEntry[]>> PayloadFaults => new()
    {
        { "PACKAGE_PAYLOAD_REQUIRED", entries => null! },
        { "PACKAGE_PAYLOAD_RESOURCE_MISSING", entries => entries[..^1] },
        { "PACKAGE_PAYLOAD_UNDECLARED_FILE", entries => [.. entries, new(Root + "notes.txt", Hash, 1)] },
        { "PACKAGE_PAYLOAD_ROOT_INVALID", entries => [.. entries, new("Assets/notes.txt", Hash, 1)] },
        { "PACKAGE_PAYLOAD_HASH_MISMATCH", entries => [.. entries[..^1], entries[^1] with { Sha256 = new string('B', 64) }] },
        { "PACKAGE_PAYLOAD_LENGTH_MISMATCH", entries => [.. entries[..^1], entries[^1] with { ByteLength = 11 }] },
        { "PACKAGE_PREFAB_CONTENT_REQUIRED", entries => [entries[0] with { PrefabJson = null }, .. entries[1..]] },
        { "PACKAGE_PREFAB_COMPONENT_NOT_ALLOWED", entries => [entries[0] with { PrefabJson = """{ "RootObject": { "Components": [ { "__type": "Sandbox.Rigidbody" } ] } }""" }, .. entries[1..]] },
    };

    [Theory, MemberData(nameof(PayloadFaults))]
    public void PayloadValidatorComparesTheActualBytesWithTheManifest(string code, Func<BuildingPackagePayloadEntry[], BuildingPackagePayloadEntry[]> fault)
    {
        var package = Package();
        var result = BuildingPackagePayloadValidator.Validate(package, fault(Payload(package)));
        Assert.Contains(code, Codes(result));
    }

    /// <summary>
    /// Each prefab breaks one structural rule: a door component with no network mode, a nested
    /// prefab reference, a component without __type, Children given as an object, a missing or
    /// non-object root, and JSON that does not parse.
    /// </summary>
    [Theory]
    [InlineData("""{ "RootObject": { "Components": [ { "__type": "Genesis.Runtime.GenesisInteractiveDoor" } ] } }""", "PACKAGE_PREFAB_DOOR_NETWORK_MODE_INVALID")]
    [InlineData("""{ "RootObject": { "NetworkMode": 1, "Children": [ { "__Prefab": "other.prefab" } ] } }""", "PACKAGE_PREFAB_NESTED_REFERENCE_NOT_ALLOWED")]
    [InlineData("""{ "RootObject": { "Components": [ { "Name": "untyped" } ] } }""", "PACKAGE_PREFAB_COMPONENT_TYPE_REQUIRED")]
    [InlineData("""{ "RootObject": { "Children": {} } }""", "PACKAGE_PREFAB_CHILDREN_INVALID")]
    [InlineData("""{ "Root": {} }""", "PACKAGE_PREFAB_ROOT_INVALID")]
    [InlineData("[]", "PACKAGE_PREFAB_ROOT_INVALID")]
    [InlineData("{", "PACKAGE_PREFAB_JSON_INVALID")]
    public void PrefabValidatorAcceptsOnlyTrustedInspectableComponents(string prefab, string code)
    {
        Assert.Contains(code, Codes(TrustedBuildingPrefabValidator.Validate(prefab)));
    }

    [Fact]
    public void ValidationReportBindsToItsPackage()
    {
        var package = Package();
        var sha256 = PackageSha256(package);
        // The same hash is given inside the report and as the expected package hash, so the
        // binding holds.
        Assert.Empty(BuildingValidationReportValidator.Validate(Report(sha256), package, sha256).Issues);
    }

    /// <summary>
    /// Each row changes the report, the package or both. Emptying Resources trips the manifest
    /// validator's early exit, which surfaces as REPORT_PACKAGE_CONTRACT_INVALID. A validation time
    /// one hour before package creation predates the package. The approval-with-failures row marks
    /// the first check Failed and changes Summary along with it, while the decision stays as in the
    /// fixture.
    /// </summary>
    public static TheoryData<string, Func<BuildingValidationReport, BuildingValidationReport>, Func<BuildingPackage, BuildingPackage>> ReportFaults => new()
    {
        { "REPORT_PACKAGE_HASH_MISMATCH", report => report with { PackageSha256 = Hash }, package => package },
        { "REPORT_PACKAGE_VERSION_MISMATCH", report => report with { PackageVersion = "1.0.1" }, package => package },
        { "REPORT_BUILDING_ID_MISMATCH", report => report, package => package with { BuildingId = "modern.tower" } },
        { "REPORT_PACKAGE_CONTRACT_INVALID", report => report, package => package with { Resources = [] } },
        { "REPORT_PREDATES_PACKAGE", report => report with { ValidatedAtUtc = Created.AddHours(-1) }, package => package },
        { "REPORT_SUMMARY_MISMATCH", report => report with { Summary = new(2, 0, 0) }, package => package },
        { "REPORT_CHECK_ORDER_INVALID", report => report with { Checks = report.Checks.Reverse().ToArray() }, package => package },
        { "REPORT_APPROVAL_WITH_FAILURES", report => report with { Checks = [report.Checks[0] with { Outcome = BuildingValidationCheckOutcome.Failed }, report.Checks[1]], Summary = new(0, 1, 1) }, package => package },
        { "REPORT_REJECTION_WITHOUT_FAILURE", report => report with { Decision = BuildingValidationDecision.Rejected }, package => package },
    };

    [Theory, MemberData(nameof(ReportFaults))]
    public void ReportValidatorRejectsReportsThatDoNotBind(
        string code, Func<BuildingValidationReport, BuildingValidationReport> report, Func<BuildingPackage, BuildingPackage> package)
    {
        // The expected hash always comes from the unchanged package, so changing only the package
        // makes it disagree with what the report binds to.
        var sha256 = PackageSha256(Package());
        Assert.Contains(code, Codes(BuildingValidationReportValidator.Validate(report(Report(sha256)), package(Package()), sha256)));
    }

    [Fact]
    public void LibraryPolicyAndSnapshotValidate()
    {
        Assert.Empty(BuildingLibraryContractValidator.ValidatePolicy(Policy()).Issues);
        // The valid snapshot pairs an inactive modern.house entry with the default entry, in the
        // order the snapshot rules accept.
        var snapshot = Snapshot(Entry("modern.house", BuildingCatalogLifecycleState.Inactive), Entry());
        Assert.Empty(BuildingLibraryContractValidator.ValidateSnapshot(snapshot, Policy()).Issues);
    }

    [Theory]
    [InlineData("Modern_v1", "POLICY_PROFILE_ID_INVALID")]
    [InlineData("zoo_v1", "POLICY_PROFILE_ORDER_INVALID")]
    [InlineData("modern_downtown_v1", "POLICY_PROFILE_DUPLICATE")]
    public void PolicyRejectsBadProfiles(string firstProfileId, string code)
    {
        // Prepends a copy of the first policy profile under a new id: an uppercase id, an id that
        // sorts after the others, or an id equal to an existing one.
        var policy = Policy() with { Profiles = [Policy().Profiles[0] with { ProfileId = firstProfileId }, .. Policy().Profiles] };
        Assert.Contains(code, Codes(BuildingLibraryContractValidator.ValidatePolicy(policy)));
        // A snapshot checked against a broken policy reports the policy itself as invalid.
        Assert.Contains("SNAPSHOT_POLICY_INVALID", Codes(BuildingLibraryContractValidator.ValidateSnapshot(Snapshot(), policy)));
    }

    /// <summary>
    /// Each snapshot breaks one rule against the valid policy. Two entries with the default
    /// lifecycle exceed the active custom limit, which the valid snapshot avoids by making
    /// modern.house inactive. The order fault lists the valid pair in reverse. An Approved entry
    /// needs a report hash, while a ValidationPending entry that keeps the default one is
    /// premature. Uppercasing the snapshot id fails its format.
    /// </summary>
    public static TheoryData<string, BuildingCatalogSnapshot> SnapshotFaults => new()
    {
        { "SNAPSHOT_VALIDATION_REPORT_REQUIRED", Snapshot(Entry(lifecycle: BuildingCatalogLifecycleState.Approved) with { ValidationReportSha256 = null }) },
        { "SNAPSHOT_VALIDATION_REPORT_PREMATURE", Snapshot(Entry(lifecycle: BuildingCatalogLifecycleState.ValidationPending)) },
        { "SNAPSHOT_ACTIVE_CUSTOM_LIMIT_EXCEEDED", Snapshot(Entry("modern.house"), Entry()) },
        { "SNAPSHOT_PROFILE_UNKNOWN", Snapshot(Entry() with { ProfileIds = ["farm_v1"] }) },
        { "SNAPSHOT_ACTIVE_PROFILE_REQUIRED", Snapshot(Entry() with { ProfileIds = [] }) },
        { "SNAPSHOT_PACKAGE_DUPLICATE", Snapshot(Entry("modern.house", BuildingCatalogLifecycleState.Inactive) with { PackageSha256 = Entry().PackageSha256 }, Entry()) },
        { "SNAPSHOT_BUILDING_ORDER_INVALID", Snapshot(Entry(), Entry("modern.house", BuildingCatalogLifecycleState.Inactive)) },
        { "SNAPSHOT_POLICY_VERSION_MISMATCH", Snapshot() with { PolicyVersion = "1.0.1" } },
        { "SNAPSHOT_ID_INVALID", Snapshot() with { SnapshotId = Snapshot().SnapshotId.ToUpperInvariant() } },
    };

    [Theory, MemberData(nameof(SnapshotFaults))]
    public void SnapshotRejectsEachBrokenRule(string code, BuildingCatalogSnapshot snapshot)
    {
        Assert.Contains(code, Codes(BuildingLibraryContractValidator.ValidateSnapshot(snapshot, Policy())));
    }

    /// <summary>
    /// Serializes to bytes and reads them back, returning the snapshot a reader of the archive
    /// would get, together with the hash of those exact bytes.
    /// </summary>
    private static (BuildingCatalogSnapshot Archived, string Sha256) Archive(BuildingCatalogSnapshot snapshot)
    {
        var bytes = Encoding.UTF8.GetBytes(BuildingCatalogSnapshotJson.Serialize(snapshot));
        return (BuildingCatalogSnapshotJson.Deserialize(Encoding.UTF8.GetString(bytes)), BuildingCatalogSnapshotIdentity.ComputeSha256(bytes));
    }

    [Fact]
    public void CityManifestValidatesAgainstItsArchivedSnapshotAndPolicy()
    {
        // The manifest is built from, and checked against, the round-tripped snapshot and the hash
        // of its archived bytes.
        var (archived, sha256) = Archive(Snapshot());
        Assert.Empty(GeneratedCityAssetManifestValidator.Validate(City(archived, sha256), archived, Policy(), sha256).Issues);
    }

    /// <summary>
    /// Each row gives the lifecycle of the single snapshot entry and a change to the city manifest.
    /// An Inactive entry alone triggers the not-active code. modern_residential_v1 is a known
    /// profile that the asset's entry does not list. Both an unknown BuildingId and a null one are
    /// reported as not in the snapshot.
    /// </summary>
    public static TheoryData<string, BuildingCatalogLifecycleState, Func<GeneratedCityAssetManifest, GeneratedCityAssetManifest>> CityFaults => new()
    {
        { "CITY_MANIFEST_SNAPSHOT_HASH_MISMATCH", BuildingCatalogLifecycleState.Active, city => city with { CatalogSnapshotSha256 = Hash } },
        { "CITY_MANIFEST_POLICY_VERSION_MISMATCH", BuildingCatalogLifecycleState.Active, city => city with { PolicyVersion = "1.0.1" } },
        { "CITY_MANIFEST_PROFILE_UNKNOWN", BuildingCatalogLifecycleState.Active, city => city with { ProfileId = "farm_v1" } },
        { "CITY_MANIFEST_ASSET_PROFILE_MISMATCH", BuildingCatalogLifecycleState.Active, city => city with { ProfileId = "modern_residential_v1" } },
        { "CITY_MANIFEST_ASSET_NOT_ACTIVE", BuildingCatalogLifecycleState.Inactive, city => city },
        { "CITY_MANIFEST_ASSET_NOT_IN_SNAPSHOT", BuildingCatalogLifecycleState.Active, city => city with { Assets = [city.Assets[0] with { BuildingId = "modern.tower" }] } },
        { "CITY_MANIFEST_ASSET_NOT_IN_SNAPSHOT", BuildingCatalogLifecycleState.Active, city => city with { Assets = [city.Assets[0] with { BuildingId = null! }] } },
        { "CITY_MANIFEST_ASSET_IDENTITY_MISMATCH", BuildingCatalogLifecycleState.Active, city => city with { Assets = [city.Assets[0] with { DisplayName = "Tower" }] } },
        { "CITY_MANIFEST_PLACEMENT_COUNT_INVALID", BuildingCatalogLifecycleState.Active, city => city with { Assets = [city.Assets[0] with { PlacementCount = 0 }] } },
        { "CITY_MANIFEST_SNAPSHOT_ID_MISMATCH", BuildingCatalogLifecycleState.Active, city => city with { CatalogSnapshotId = Guid.Empty.ToString() } },
    };

    [Theory, MemberData(nameof(CityFaults))]
    public void CityManifestRejectsAssetsThatDoNotBindToTheSnapshot(
        string code, BuildingCatalogLifecycleState lifecycle, Func<GeneratedCityAssetManifest, GeneratedCityAssetManifest> fault)
    {
        // The snapshot is archived for each case, so the manifest's snapshot hash matches unless a
        // row changes it.
        var (archived, sha256) = Archive(Snapshot(Entry(lifecycle: lifecycle)));
        Assert.Contains(code, Codes(GeneratedCityAssetManifestValidator.Validate(fault(City(archived, sha256)), archived, Policy(), sha256)));
    }
}
