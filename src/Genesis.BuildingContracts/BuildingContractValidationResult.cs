namespace Genesis.BuildingContracts;

/// <summary>Represents the complete result of validating one or more independent Building contracts.</summary>
/// <param name="Issues">All detected problems. Lifecycle code must treat the package as invalid when this is non-empty.</param>
public sealed record BuildingContractValidationResult(IReadOnlyList<BuildingContractValidationIssue> Issues)
{
    /// <summary>Gets a value indicating that no validation issue was detected.</summary>
    public bool IsValid => Issues.Count == 0;
}
