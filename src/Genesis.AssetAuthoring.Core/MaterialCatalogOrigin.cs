/*
 * Records where a material catalog entry comes from; it has one value.
 */
namespace Genesis.AssetAuthoring.Core;

public enum MaterialCatalogOrigin
{
    ProjectAuthored = 0,
}
