namespace Genesis.Studio.Core;

/// <summary>Version of the shared building contract this package depends on.</summary>
public static class GenesisBuildingContractDependency
{
    /// <summary>
    /// Shared building contract version this package depends on.
    /// </summary>
    public const string Version = "1.0.0";
}
