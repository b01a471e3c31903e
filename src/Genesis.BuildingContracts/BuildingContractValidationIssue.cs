namespace Genesis.BuildingContracts;

/// <summary>Describes a validation problem without exposing file-system details.</summary>
/// <param name="Code">A stable machine-readable error code.</param>
/// <param name="Message">A stable human-readable explanation.</param>
public sealed record BuildingContractValidationIssue(string Code, string Message);
