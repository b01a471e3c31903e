/*
 * Carries an export's inputs: the draft, the access mode, the source, scene and output paths, and
 * a creation timestamp.
 */
using System;
using Genesis.BuildingContracts;

namespace Genesis.AssetAuthoring.Core;

public sealed record BuildingPackageExportRequest(
    BuildingPackageExportDraft Draft,
    BuildingPackageAccessMode AccessMode,
    string SourceAssetsRoot,
    string SavedScenePath,
    string OutputParentDirectory,
    DateTimeOffset CreatedAtUtc);
