/*
 * Inspects a prefab's serialized JSON and reports, as coded issues, every component whose type is
 * outside a fixed allow-list. The walk starts at RootObject and descends recursively through
 * Children. It carries down whether the object or any ancestor has NetworkMode 1, so door
 * components outside such a subtree can be flagged. Nested prefab references, malformed Components
 * or Children, and missing __type values are reported too. Malformed JSON becomes one issue.
 */
using System.Text.Json;

namespace Genesis.BuildingContracts;

public static class TrustedBuildingPrefabValidator
{
    public const string InteractiveDoorComponentType = "Genesis.Runtime.GenesisInteractiveDoor";
    /// <summary>
    /// The issue message for misplaced doors names this value Object.
    /// </summary>
    public const int NetworkObjectMode = 1;
    /// <summary>
    /// Matched ordinally, so type names must agree in case and namespace exactly.
    /// </summary>
    public static IReadOnlyList<string> AllowedComponentTypes { get; } =
    [
        InteractiveDoorComponentType,
        "Sandbox.BoxCollider",
        "Sandbox.ModelCollider",
        "Sandbox.ModelRenderer",
    ];

    /// <summary>
    /// Returns the collected issues. An empty or whitespace string gives a single issue without any
    /// parsing.
    /// </summary>
    public static BuildingContractValidationResult Validate(string prefabJson)
    {
        List<BuildingContractValidationIssue> issues = [];
        if (string.IsNullOrWhiteSpace(prefabJson))
        {
            issues.Add(new BuildingContractValidationIssue(
                "PACKAGE_PREFAB_CONTENT_REQUIRED",
                "Every prefab resource requires its serialized prefab content for trusted-component inspection."));
            return new BuildingContractValidationResult(issues);
        }
        // Only parse failures are caught. Shape problems are reported as issues by the checks
        // themselves.
        try
        {
            using JsonDocument document = JsonDocument.Parse(prefabJson);
            if (document.RootElement.ValueKind != JsonValueKind.Object ||
                !document.RootElement.TryGetProperty("RootObject", out JsonElement root) ||
                root.ValueKind != JsonValueKind.Object)
            {
                issues.Add(new BuildingContractValidationIssue(
                    "PACKAGE_PREFAB_ROOT_INVALID",
                    "The prefab must contain one serialized RootObject."));
                return new BuildingContractValidationResult(issues);
            }
            // The root has no ancestors, so it starts as not networked unless its own NetworkMode
            // is 1.
            VisitGameObject(root, "RootObject", false, issues);
        }
        catch (JsonException exception)
        {
            issues.Add(new BuildingContractValidationIssue(
                "PACKAGE_PREFAB_JSON_INVALID",
                $"The prefab is not valid JSON: {exception.Message}"));
        }
        return new BuildingContractValidationResult(issues);
    }

    private static void VisitGameObject(
        JsonElement gameObject, string location, bool hasNetworkObjectAncestor,
        ICollection<BuildingContractValidationIssue> issues)
    {
        // Flags the key whatever its value. The object's own components and children are still
        // inspected after it.
        if (gameObject.TryGetProperty("__Prefab", out _))
        {
            issues.Add(new BuildingContractValidationIssue(
                "PACKAGE_PREFAB_NESTED_REFERENCE_NOT_ALLOWED",
                $"{location} contains a nested prefab reference. Version 1 requires every component to be directly inspectable."));
        }

        // Once any ancestor is networked, every descendant inherits it. The mode must be the JSON
        // integer 1, so "1" as a string or 1.5 do not count.
        bool currentNetworked = hasNetworkObjectAncestor ||
            (gameObject.TryGetProperty("NetworkMode", out JsonElement networkMode) &&
             networkMode.ValueKind == JsonValueKind.Number &&
             networkMode.TryGetInt32(out int mode) &&
             mode == NetworkObjectMode);

        if (gameObject.TryGetProperty("Components", out JsonElement components))
        {
            if (components.ValueKind != JsonValueKind.Array)
            {
                issues.Add(new BuildingContractValidationIssue(
                    "PACKAGE_PREFAB_COMPONENTS_INVALID",
                    $"{location}.Components must be an array."));
            }
            else
            {
                // Counts every element, including rejected ones, so reported locations match array
                // positions.
                int componentIndex = 0;
                foreach (JsonElement component in components.EnumerateArray())
                {
                    string componentLocation = $"{location}.Components[{componentIndex++}]";
                    if (component.ValueKind != JsonValueKind.Object ||
                        !component.TryGetProperty("__type", out JsonElement typeElement) ||
                        typeElement.ValueKind != JsonValueKind.String ||
                        string.IsNullOrWhiteSpace(typeElement.GetString()))
                    {
                        issues.Add(new BuildingContractValidationIssue(
                            "PACKAGE_PREFAB_COMPONENT_TYPE_REQUIRED",
                            $"{componentLocation} must declare __type."));
                        continue;
                    }
                    string componentType = typeElement.GetString()!;
                    // A disallowed type and a door type are never the same, so at most one of the
                    // next two issues applies to a component.
                    if (!AllowedComponentTypes.Contains(componentType, StringComparer.Ordinal))
                    {
                        issues.Add(new BuildingContractValidationIssue(
                            "PACKAGE_PREFAB_COMPONENT_NOT_ALLOWED",
                            $"Component type '{componentType}' is not in the Version 1 trusted set."));
                    }
                    // A door on a child with NetworkMode 1 passes even when the root is not
                    // networked. A door on the root fails when only a child is networked, because
                    // the flag flows down, not up.
                    if (string.Equals(
                        componentType, InteractiveDoorComponentType,
                        StringComparison.Ordinal) && !currentNetworked)
                    {
                        issues.Add(new BuildingContractValidationIssue(
                            "PACKAGE_PREFAB_DOOR_NETWORK_MODE_INVALID",
                            "GenesisInteractiveDoor must be on or beneath a GameObject whose NetworkMode is Object (1)."));
                    }
                }
            }
        }

        // An object without Children is a leaf and ends this branch.
        if (!gameObject.TryGetProperty("Children", out JsonElement children))
            return;
        if (children.ValueKind != JsonValueKind.Array)
        {
            issues.Add(new BuildingContractValidationIssue(
                "PACKAGE_PREFAB_CHILDREN_INVALID",
                $"{location}.Children must be an array."));
            return;
        }
        int childIndex = 0;
        foreach (JsonElement child in children.EnumerateArray())
        {
            // Like the component index, this counts non-object children too, so the paths stay
            // aligned with the JSON array.
            string childLocation = $"{location}.Children[{childIndex++}]";
            if (child.ValueKind != JsonValueKind.Object)
            {
                issues.Add(new BuildingContractValidationIssue(
                    "PACKAGE_PREFAB_CHILD_INVALID",
                    $"{childLocation} must be an object."));
                continue;
            }
            // Passes this object's networked state so doors deeper in the tree inherit it.
            VisitGameObject(child, childLocation, currentNetworked, issues);
        }
    }
}
