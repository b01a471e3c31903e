/*
 * Immutable building package description grouping identity, versioning, creation time, producer,
 * genre with compatible profile ids, provenance, lifecycle, measurements, geometry, features,
 * primary prefab path and resources, each nested part being its own record.
 */
using System;
using System.Collections.Generic;

namespace Genesis.BuildingContracts;

/// <summary>
/// Record equality compares the two list members by reference, so copies holding equal but separate
/// lists are unequal.
/// </summary>
public sealed record BuildingPackage(
    int SchemaVersion,
    string PackageKind,
    string BuildingId,
    string DisplayName,
    string PackageVersion,
    DateTimeOffset CreatedAtUtc,
    BuildingPackageProducer Producer,
    string GenreId,
    IReadOnlyList<string> CompatibleProfileIds,
    BuildingPackageProvenance Provenance,
    BuildingPackageLifecycle Lifecycle,
    BuildingPackageMeasurements Measurements,
    BuildingPackageGeometry Geometry,
    BuildingPackageFeatures Features,
    string PrimaryPrefabPath,
    IReadOnlyList<BuildingPackageResource> Resources);
