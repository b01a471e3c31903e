/*
 * Exposes a fixed version string as a compile-time constant.
 */
namespace Genesis.AssetAuthoring.Core;

public static class GenesisBuildingContractDependency
{
    public const string Version = "1.0.0";
}
