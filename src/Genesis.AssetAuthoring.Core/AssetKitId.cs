namespace Genesis.AssetAuthoring.Core;

/// <summary>
/// Identity of one source kit, compared by value and printed as its Value.
/// </summary>
public readonly record struct AssetKitId(string Value)
{
    public override string ToString() => Value;
}
