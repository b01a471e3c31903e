/*
 * Immutable record describing a generated city's asset set: its identifiers, seed, generation
 * time, the catalog snapshot it draws from, policy version and asset references.
 */
namespace Genesis.BuildingContracts;

using System;
using System.Collections.Generic;

public sealed record GeneratedCityAssetManifest(
    int SchemaVersion,
    string ManifestKind,
    string ManifestId,
    string CityId,
    string ProfileId,
    long GenerationSeed,
    DateTimeOffset GeneratedAtUtc,
    string CatalogSnapshotPath,
    string CatalogSnapshotId,
    string CatalogSnapshotSha256,
    string PolicyVersion,
    IReadOnlyList<GeneratedCityAssetReference> Assets);
