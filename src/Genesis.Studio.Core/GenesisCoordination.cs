namespace Genesis.Studio.Core;

/// <summary>Asks one tool to answer by writing a response file at ResponsePath.</summary>
public sealed record GenesisCoordinationRequest(
    string RequestId,
    string TargetProductId,
    string ResponsePath);

/// <summary>The tool's answer to a coordination request.</summary>
public sealed record GenesisCoordinationResponse(
    int SchemaVersion,
    string RequestId,
    string ProductId,
    DateTimeOffset CompletedAtUtc,
    string Message);
