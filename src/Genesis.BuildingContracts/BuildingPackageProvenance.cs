/*
 * Creator, source, license, redistribution permission and evidence path, stored as a package's
 * Provenance.
 */
namespace Genesis.BuildingContracts;

public sealed record BuildingPackageProvenance(
    string Creator,
    string SourceDescription,
    string SourceUri,
    string LicenseId,
    bool RedistributionAllowed,
    string EvidencePath);
