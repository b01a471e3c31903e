/*
 * Describe a Genesis tool and where it resolved on disk; installed means its folder exists, and
 * built means an executable path was found.
 */
namespace Genesis.Studio.Core;

public sealed record GenesisProduct(
    string Name,
    string Description,
    string FolderName,
    IReadOnlyList<string> SolutionCandidates,
    IReadOnlyList<string> ExecutableCandidates);

public sealed record GenesisProductStatus(
    GenesisProduct Product,
    string ProductDirectory,
    string? SolutionPath,
    string? ExecutablePath)
{
    public bool IsInstalled => Directory.Exists(ProductDirectory);
    public bool IsBuilt => ExecutablePath is not null;
}
