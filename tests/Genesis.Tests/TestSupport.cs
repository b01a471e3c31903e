/*
 * Shared fixtures for the tests. TempFolder gives each test a fresh temporary folder and, while it
 * lives, redirects the Studio buildings and install roots there through environment variables.
 * Sbox writes a small s&box project and exports it, and Packages builds .genesis.zip tool packages
 * whose manifest sizes and SHA-256 values are computed from the given file text. Contracts builds
 * one instance of each building contract, with report, snapshot and city values taken from each
 * other.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Genesis.AssetAuthoring.Core;
using Genesis.BuildingContracts;
using Genesis.Studio.Delivery;

// Several tests point the libraries at temp folders through environment variables.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Genesis.Tests;

/// <summary>A temp folder that also points the Studio folders at itself while it lives.</summary>
public sealed class TempFolder : IDisposable
{
    /// <summary>
    /// CreateTempSubdirectory gives each instance its own unique folder.
    /// </summary>
    public string Path { get; } = Directory.CreateTempSubdirectory("genesis-tests-").FullName;

    public TempFolder()
    {
        // The variables are set in the constructor, so a test creates its TempFolder before any
        // code that reads the roots.
        Environment.SetEnvironmentVariable("GENESIS_STUDIO_BUILDINGS_ROOT", Combine("buildings"));
        Environment.SetEnvironmentVariable("GENESIS_STUDIO_INSTALL_ROOT", Combine("install"));
    }

    /// <summary>
    /// The Path property hides System.IO.Path inside this class, so the type is fully qualified;
    /// the collection expression puts the root first.
    /// </summary>
    public string Combine(params string[] parts) => System.IO.Path.Combine([Path, .. parts]);

    public string Write(string relative, string text)
    {
        var path = Combine(relative);
        // Creates the parent folders, so one call can write a file at any nested relative path.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    public void Dispose()
    {
        // Unsets both variables before deleting the folder, then deletes it recursively.
        Environment.SetEnvironmentVariable("GENESIS_STUDIO_BUILDINGS_ROOT", null);
        Environment.SetEnvironmentVariable("GENESIS_STUDIO_INSTALL_ROOT", null);
        Directory.Delete(Path, true);
    }
}

/// <summary>A small saved s&amp;box project: one model, its material and texture, and a scene.</summary>
public static class Sbox
{
    public const string Slab = """{ "Name": "Ground Floor Slab Collision", "Components": [ { "__type": "Sandbox.BoxCollider", "Scale": "400,300,10" } ] }""";
    public const string Walls = """{ "Name": "Walls", "Components": [ { "__type": "Sandbox.ModelRenderer", "Model": "models/wall.vmdl", "MaterialOverride": "materials/wall.vmat" } ] }""";
    public const string Door = """{ "Name": "Door", "Components": [ { "__type": "GenesisAssetStudio.InteractiveDoor" } ] }""";
    public const string Lamp = """{ "Name": "Lamp", "Components": [ { "__type": "Sandbox.PointLight" } ] }""";

    public static string Assets(TempFolder temp)
    {
        // The model names the material and the material names the texture, a chain of references
        // inside Assets.
        temp.Write("Assets/models/wall.vmdl", "{ \"material\": \"materials/wall.vmat\" }\n");
        temp.Write("Assets/materials/wall.vmat", "\"TextureColor\" \"materials/wall_color.png\"\n");
        temp.Write("Assets/materials/wall_color.png", "PNG");
        return temp.Combine("Assets");
    }

    public static string Scene(TempFolder temp, int roots = 1, params string[] children)
    {
        // With no children given, the scene gets all four objects above.
        children = children.Length == 0 ? [Slab, Walls, Door, Lamp] : children;
        // $$ raw strings keep single braces as literal JSON and use {{ }} for interpolation; the
        // root has the exporter's generated root name.
        var root = $$"""{ "Name": "{{BuildingPackageExporter.GeneratedRootName}}", "Children": [ {{string.Join(",", children)}} ] }""";
        // Writes roots copies of the same root object, so tests can build a scene with several
        // generated roots.
        return temp.Write("Assets/scenes/draft.scene", $$"""{ "GameObjects": [ {{string.Join(",", Enumerable.Repeat(root, roots))}} ] }""");
    }

    /// <summary>
    /// The creation time is fixed, so the export does not depend on the clock.
    /// </summary>
    public static BuildingPackageExportResult Export(TempFolder temp, string scene, string parent, string name = "Corner Shop", string genre = "modern") =>
        BuildingPackageExporter.Export(new BuildingPackageExportRequest(
            new BuildingPackageExportDraft(BuildingPackageExportDraft.CurrentSchemaVersion, name, genre, "House", 2, "Gable", "approved-default"),
            BuildingPackageAccessMode.Enterable, temp.Combine("Assets"), scene, parent, new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.Zero)));

    /// <summary>An s&amp;box folder: all the code checks of sbox-dev.exe is its "MZ" start.</summary>
    public static string Folder(TempFolder temp, string name = "sbox", string start = "MZ")
    {
        temp.Write(name + "/sbox-dev.exe", start);
        return temp.Combine(name);
    }

    /// <summary>
    /// Convert.ToHexString returns uppercase hex.
    /// </summary>
    public static string Sha256(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));
}

/// <summary>Writes small .genesis.zip tool packages.</summary>
public static class Packages
{
    public static string Zip(TempFolder temp, string id, string version, params (string Path, string Text)[] files)
    {
        // The default is a single file, app/<id>.exe, with text "<id> <version>"; in either case
        // the first file becomes the entry point.
        files = files.Length == 0 ? [("app/" + id + ".exe", id + " " + version)] : files;
        // Sizes are UTF-8 byte counts, matching the entries written below without a byte order
        // mark.
        var manifest = new PackageManifest(1, id, id + " tool", "A test tool.", version, "sbox", 1, files[0].Path, "desktop",
            files.Select(file => new PackageFile(file.Path, Encoding.UTF8.GetByteCount(file.Text), Sbox.Sha256(Encoding.UTF8.GetBytes(file.Text)))).ToArray());
        return Zip(temp, manifest, files);
    }

    public static string Zip(TempFolder temp, PackageManifest manifest, params (string Path, string Text)[] files)
    {
        // A GUID in the name keeps repeated Zip calls for the same id and version from colliding.
        var path = temp.Combine($"{manifest.Id}-{manifest.Version}-{Guid.NewGuid():N}.genesis.zip");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        // The manifest is added last under PackageContract.ManifestName, while the given files are
        // written as they are, so a manifest changed after hashing no longer matches them.
        foreach (var (name, text) in files.Append((PackageContract.ManifestName, JsonSerializer.Serialize(manifest, PackageContract.Json))))
        {
            // UTF8Encoding(false) writes no BOM, so the stored bytes equal those that were counted
            // and hashed.
            using var writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
            writer.Write(text);
        }
        return path;
    }
}

/// <summary>One valid instance of each building contract, bound to each other.</summary>
public static class Contracts
{
    /// <summary>
    /// Prefix shared by the entry prefab and every resource path.
    /// </summary>
    public const string Root = "Assets/genesis/modern/shop/";
    public const string Prefab = """{ "RootObject": { "NetworkMode": 1, "Components": [ { "__type": "Sandbox.ModelRenderer" } ], "Children": [ { "Components": [ { "__type": "Genesis.Runtime.GenesisInteractiveDoor" } ] } ] } }""";
    /// <summary>
    /// 64-character value used for every resource hash and for each catalog entry's report hash.
    /// </summary>
    public static readonly string Hash = new('A', 64);
    public static readonly DateTimeOffset Created = new(2026, 1, 2, 0, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// The prefab depends on the model, and the provenance path points at the metadata resource, so
    /// every reference resolves inside Resources.
    /// </summary>
    public static BuildingPackage Package() => new(
        1, "genesis-building-package", "modern.shop", "Shop", "1.0.0", Created,
        new BuildingPackageProducer("Genesis Asset Generator", "1.0.0"), "modern", ["modern_downtown_v1"],
        new BuildingPackageProvenance("Creator", "Source", "", "CC0-1.0", true, Root + "metadata/provenance.json"),
        new BuildingPackageLifecycle(BuildingPackageLifecycleState.Draft, null),
        new BuildingPackageMeasurements("GenesisUnit", 400, 300, 620, 0, new BuildingPackagePoint(0, -150, 10), BuildingFacingDirection.NegativeY, "Recipe"),
        new BuildingPackageGeometry(100, 200, 1),
        new BuildingPackageFeatures(BuildingPackageAccessMode.Enterable, true, 2),
        Root + "building.prefab",
        [
            new(Root + "building.prefab", BuildingPackageResourceKind.Prefab, Hash, 10, [Root + "models/wall.vmdl"]),
            new(Root + "metadata/provenance.json", BuildingPackageResourceKind.Metadata, Hash, 10, []),
            new(Root + "models/wall.vmdl", BuildingPackageResourceKind.Model, Hash, 10, []),
        ]);

    /// <summary>
    /// One payload entry per resource, copying its path, hash and size; only the prefab entry
    /// carries content.
    /// </summary>
    public static BuildingPackagePayloadEntry[] Payload(BuildingPackage package, string prefab = Prefab) =>
        package.Resources.Select(resource => new BuildingPackagePayloadEntry(resource.Path, resource.Sha256, resource.ByteLength,
            resource.Kind == BuildingPackageResourceKind.Prefab ? prefab : null)).ToArray();

    /// <summary>
    /// The package hash is a parameter so that a test can bind the report to the package it hashed.
    /// </summary>
    public static BuildingValidationReport Report(string packageSha256) => new(
        1, "genesis-building-validation-report", "3f2504e0-4f89-11d3-9a0c-0305e82c3301", "modern.shop", "1.0.0", packageSha256,
        Created.AddHours(1), new BuildingValidationTool("Genesis Validator", "2.0.0"), BuildingValidationDecision.Approved,
        new BuildingValidationSummary(1, 1, 0), Package().Measurements,
        [
            new("GEOMETRY_BOUNDS", "geometry", BuildingValidationCheckOutcome.Passed, "Within bounds."),
            new("MATERIAL_SLOTS", "materials", BuildingValidationCheckOutcome.Warning, "One unused slot."),
        ]);

    public static BuildingLibraryPolicy Policy() => new(1, "genesis-building-library-policy", "1.0.0",
        [new("modern_downtown_v1", "Modern downtown", 1), new("modern_residential_v1", "Modern residential", 0)]);

    /// <summary>
    /// The package hash is the SHA-256 of the id text, so entries with different ids get different
    /// hashes.
    /// </summary>
    public static BuildingCatalogEntry Entry(string id = "modern.shop", BuildingCatalogLifecycleState lifecycle = BuildingCatalogLifecycleState.Active) =>
        new(id, "Shop", "1.0.0", Sbox.Sha256(Encoding.UTF8.GetBytes(id)), BuildingCatalogOrigin.Custom, lifecycle, Hash, ["modern_downtown_v1"]);

    /// <summary>
    /// With no entries given, the snapshot holds one default Entry.
    /// </summary>
    public static BuildingCatalogSnapshot Snapshot(params BuildingCatalogEntry[] entries) => new(
        1, "genesis-building-catalog-snapshot", "9b2c4c1e-1d7a-4f57-b7b5-0c3e2a6f8d10", "1.0.0", Created, null,
        entries.Length == 0 ? [Entry()] : entries);

    /// <summary>
    /// Copies each snapshot entry into a city reference, taking its non-null report hash.
    /// </summary>
    public static GeneratedCityAssetManifest City(BuildingCatalogSnapshot snapshot, string snapshotSha256, string profile = "modern_downtown_v1") => new(
        1, "genesis-generated-city-assets", "5d8f0a2b-7c1e-4e3a-9f6d-2b4c8e1a3f57", "north.harbor-2", profile, 42, Created.AddDays(1),
        GeneratedCityAssetManifestJson.ArchivedSnapshotPath, snapshot.SnapshotId, snapshotSha256, "1.0.0",
        snapshot.Buildings.Select(entry => new GeneratedCityAssetReference(entry.BuildingId, entry.DisplayName, entry.PackageVersion,
            entry.PackageSha256, entry.ValidationReportSha256!, entry.Origin, 3)).ToArray());

    /// <summary>
    /// Flattens the issues to their codes so assertions can compare plain strings.
    /// </summary>
    public static IReadOnlyList<string> Codes(BuildingContractValidationResult result) =>
        result.Issues.Select(issue => issue.Code).ToArray();
}
