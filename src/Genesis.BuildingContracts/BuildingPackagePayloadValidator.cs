/*
 * Checks a package manifest against the list of files that are actually present, and collects
 * every problem instead of stopping at the first one. It starts from the manifest-only issues
 * returned by BuildingPackageValidator.Validate. It then checks the payload entries themselves,
 * matches them to the declared resources by exact path, and finally runs prefab validation on each
 * declared prefab that is present. Each payload check adds at most one issue, no matter how many
 * entries fail it.
 */
namespace Genesis.BuildingContracts;

/// <summary>Validates an exported or received package directly against its actual bytes.</summary>
public static class BuildingPackagePayloadValidator
{
    /// <summary>Performs manifest, byte-inventory and embedded-prefab checks without touching s&amp;box.</summary>
    public static BuildingContractValidationResult Validate(
        BuildingPackage package,
        IReadOnlyList<BuildingPackagePayloadEntry> payload)
    {
        ArgumentNullException.ThrowIfNull(package);
        // ToList makes a mutable copy, so the payload issues can be appended after the manifest
        // issues.
        var issues = BuildingPackageValidator.Validate(package).Issues.ToList();
        // Every later check enumerates the payload, so a null inventory ends validation here while
        // still returning the manifest issues.
        if (payload == null)
        {
            issues.Add(new BuildingContractValidationIssue(
                "PACKAGE_PAYLOAD_REQUIRED",
                "The actual package payload inventory is required."));
            return new BuildingContractValidationResult(issues);
        }

        // Null entries are dropped so that the later lambdas never dereference null, and the count
        // comparison reports that they were present.
        var entries = payload.Where(entry => entry != null).ToArray();
        if (entries.Length != payload.Count)
        {
            Add("PACKAGE_PAYLOAD_ENTRY_INVALID", "Payload entries cannot be null.");
        }

        if (entries.Any(entry => !BuildingPackageValidator.IsSafeResourcePath(entry.Path)))
        {
            Add("PACKAGE_PAYLOAD_PATH_INVALID", "Every actual payload path must be a safe normalized relative path.");
        }

        // Only paths that already pass the safety check are tested for the root, so an unsafe path
        // is not reported twice.
        if (entries.Any(entry => BuildingPackageValidator.IsSafeResourcePath(entry.Path)
            && !BuildingPackageValidator.IsControlledResourcePath(entry.Path)))
        {
            Add("PACKAGE_PAYLOAD_ROOT_INVALID", "Every actual payload file must remain under 'Assets/genesis/'.");
        }

        // Paths that differ only in letter case, such as "Assets/genesis/A.prefab" and
        // "Assets/genesis/a.prefab", count as duplicates.
        if (entries.Select(entry => entry.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count() != entries.Length)
        {
            Add("PACKAGE_PAYLOAD_DUPLICATE", "Actual payload paths must be unique without relying on letter case.");
        }

        // Ordinal order puts uppercase before lowercase, so "Assets/genesis/B" must come before
        // "Assets/genesis/a".
        if (!entries.Select(entry => entry.Path).SequenceEqual(
            entries.Select(entry => entry.Path).OrderBy(path => path, StringComparer.Ordinal),
            StringComparer.Ordinal))
        {
            Add("PACKAGE_PAYLOAD_ORDER_INVALID", "Actual payload entries must be sorted ordinally by path.");
        }

        if (entries.Any(entry => !BuildingPackageValidator.IsSha256(entry.Sha256)))
        {
            Add("PACKAGE_PAYLOAD_HASH_INVALID", "Every actual payload SHA-256 must contain exactly 64 uppercase hexadecimal characters.");
        }

        if (entries.Any(entry => entry.ByteLength <= 0))
        {
            Add("PACKAGE_PAYLOAD_LENGTH_INVALID", "Every actual payload byte length must be positive.");
        }

        // Null and duplicated paths are left out of both maps so that ToDictionary cannot throw.
        // Such resources take no part in the matching checks below.
        var declared = (package.Resources ?? Array.Empty<BuildingPackageResource>())
            .Where(resource => resource != null)
            .GroupBy(resource => resource.Path, StringComparer.Ordinal)
            .Where(group => group.Key != null && group.Count() == 1)
            .ToDictionary(group => group.Key, group => group.Single(), StringComparer.Ordinal);
        var actual = entries
            .GroupBy(entry => entry.Path, StringComparer.Ordinal)
            .Where(group => group.Key != null && group.Count() == 1)
            .ToDictionary(group => group.Key, group => group.Single(), StringComparer.Ordinal);

        if (declared.Keys.Any(path => !actual.ContainsKey(path)))
        {
            Add("PACKAGE_PAYLOAD_RESOURCE_MISSING", "Every declared manifest resource must exist in the actual payload.");
        }

        if (actual.Keys.Any(path => !declared.ContainsKey(path)))
        {
            Add("PACKAGE_PAYLOAD_UNDECLARED_FILE", "The actual payload contains a file not declared by the manifest.");
        }

        // Hashes are compared ordinally, so a difference in letter case counts as a mismatch.
        if (declared.Any(item => actual.TryGetValue(item.Key, out var entry)
            && !string.Equals(item.Value.Sha256, entry.Sha256, StringComparison.Ordinal)))
        {
            Add("PACKAGE_PAYLOAD_HASH_MISMATCH", "Every actual payload hash must match its declared resource hash exactly.");
        }

        if (declared.Any(item => actual.TryGetValue(item.Key, out var entry)
            && item.Value.ByteLength != entry.ByteLength))
        {
            Add("PACKAGE_PAYLOAD_LENGTH_MISMATCH", "Every actual payload length must match its declared resource length exactly.");
        }

        foreach (var resource in declared.Values.Where(resource => resource.Kind == BuildingPackageResourceKind.Prefab))
        {
            // A prefab that is missing from the payload is skipped because
            // PACKAGE_PAYLOAD_RESOURCE_MISSING already reports it.
            if (!actual.TryGetValue(resource.Path, out var entry))
            {
                continue;
            }

            // Prefab issues are appended unchanged, so the same code can appear once for each
            // prefab.
            foreach (var issue in TrustedBuildingPrefabValidator.Validate(entry.PrefabJson).Issues)
            {
                issues.Add(issue);
            }
        }

        return new BuildingContractValidationResult(issues);

        // This local helper captures the issues list shared by all the checks above.
        void Add(string code, string message) =>
            issues.Add(new BuildingContractValidationIssue(code, message));
    }
}
