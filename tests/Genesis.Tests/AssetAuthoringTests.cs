/*
 * Tests exporting a saved scene as a building package. A successful export must write a manifest
 * that validates and whose hashes match the files on disk. Each refused export must fail with a
 * telling message and leave the output folder exactly as it was. A final test checks material
 * catalog lookups by genre, palette and source kit.
 */
using Genesis.AssetAuthoring.Core;
using Genesis.BuildingContracts;
using Genesis.Studio.Core;

namespace Genesis.Tests;

public sealed class AssetAuthoringTests
{
    [Fact]
    public void ExportWritesAHashVerifiedPackageThatRegistersInTheStudioLibrary()
    {
        using var temp = new TempFolder();
        Sbox.Assets(temp);
        // Exports the helper's default scene into a fresh save location. The assertions below
        // expect this to yield modern.corner-shop with five resources.
        var result = Sbox.Export(temp, Sbox.Scene(temp), StudioBuildingLibrary.NewSaveLocation(false));

        Assert.Equal("modern.corner-shop", result.BuildingId);
        Assert.Equal(5, result.ResourceCount);
        var package = BuildingPackageJson.Deserialize(File.ReadAllText(Path.Combine(result.PackageDirectory, BuildingPackageJson.ManifestFileName)));
        Assert.True(BuildingPackageValidator.Validate(package).IsValid);
        Assert.Equal(["modern_downtown_v1", "modern_residential_v1"], package.CompatibleProfileIds);
        Assert.Equal(620, package.Measurements.Height);
        // Every declared hash is recomputed from the bytes on disk, so the manifest must describe
        // exactly the files that were written.
        foreach (var resource in package.Resources)
            Assert.Equal(resource.Sha256, Sbox.Sha256(File.ReadAllBytes(Path.Combine(result.PackageDirectory, resource.Path))));
        var prefab = File.ReadAllText(Path.Combine(result.PackageDirectory, result.PrimaryPrefabPath));
        Assert.Contains("\"genesis/modern/corner-shop/models/wall.vmdl\"", prefab);
        Assert.Contains(TrustedBuildingPrefabValidator.InteractiveDoorComponentType, prefab);
        Assert.DoesNotContain("PointLight", prefab);
        Assert.Contains("genesis/modern/corner-shop/materials/wall_color.png",
            File.ReadAllText(Path.Combine(result.PackageDirectory, "Assets/genesis/modern/corner-shop/materials/wall.vmat")));

        StudioBuildingLibrary.Register(result.PackageDirectory, false);
        // Assert.Single requires the library list to hold exactly this one registered package.
        var entry = Assert.Single(StudioBuildingLibrary.List(false));
        Assert.Equal(("Corner Shop", result.PackageDirectory), (entry.Name, entry.Folder));
    }

    [Theory]
    [InlineData("no root", "does not contain")]
    [InlineData("two roots", "2 generated draft roots")]
    [InlineData("untrusted component", "'Sandbox.Rigidbody' is not allowed")]
    [InlineData("unsaved model", "unsaved model 'models/missing.vmdl'")]
    [InlineData("no material", "local .vmat material")]
    [InlineData("slug collision", "collapse to the same portable lowercase path")]
    [InlineData("destination exists", "already exists")]
    [InlineData("genre without profile", "no Version 1 Framework profile")]
    [InlineData("no slab", "Ground Floor Slab Collision")]
    [InlineData("display name too long", "PACKAGE_DISPLAY_NAME_INVALID")]
    public void ExportRefusesAndLeavesNoFolderBehind(string fault, string message)
    {
        using var temp = new TempFolder();
        Sbox.Assets(temp);
        var parent = temp.Combine("out");
        Directory.CreateDirectory(parent);
        var (name, genre) = ("Corner Shop", "modern");
        // Each fault builds a scene that breaks one export rule. The default arm uses the valid
        // scene, for the faults that are set up further below.
        var scene = fault switch
        {
            "no root" => Sbox.Scene(temp, 0),
            "two roots" => Sbox.Scene(temp, 2),
            "untrusted component" => Sbox.Scene(temp, 1, Sbox.Slab, Sbox.Walls, """{ "Components": [ { "__type": "Sandbox.Rigidbody" } ] }"""),
            "unsaved model" => Sbox.Scene(temp, 1, Sbox.Slab, Sbox.Walls, """{ "Components": [ { "__type": "Sandbox.ModelRenderer", "Model": "models/missing.vmdl" } ] }"""),
            "no material" => Sbox.Scene(temp, 1, Sbox.Slab, """{ "Components": [ { "__type": "Sandbox.ModelRenderer", "Model": "models/bare.vmdl" } ] }"""),
            "slug collision" => Sbox.Scene(temp, 1, Sbox.Slab, Sbox.Walls, """{ "Components": [ { "__type": "Sandbox.ModelRenderer", "MaterialOverride": "materials/Wall.vmat" } ] }"""),
            "no slab" => Sbox.Scene(temp, 1, Sbox.Walls),
            _ => Sbox.Scene(temp),
        };
        // These loose asset files are written for every case. The "no material" and "slug
        // collision" scenes refer to them.
        temp.Write("Assets/models/bare.vmdl", "{}");
        temp.Write("Assets/materials/Wall.vmat", "{}");
        // The destination made here is captured in before, so the comparison at the end still
        // holds after the refusal.
        if (fault == "destination exists") Directory.CreateDirectory(Path.Combine(parent, "modern.corner-shop"));
        if (fault == "genre without profile") genre = "sci-fi";
        // 101 characters is one more than the manifest's 100-character displayName limit, so the
        // manifest validator's code appears in the message.
        if (fault == "display name too long") name = new string('n', 101);
        var before = Directory.GetFileSystemEntries(parent);

        var error = Assert.ThrowsAny<Exception>(() => Sbox.Export(temp, scene, parent, name, genre));

        Assert.Contains(message, error.Message);
        // The parent folder must hold exactly the same entries as before, which shows that a
        // refused export leaves no partial package behind.
        Assert.Equal(before, Directory.GetFileSystemEntries(parent));
    }

    [Fact]
    public void MaterialCatalogFindsReadyPalettesBySourceKitAndGenre()
    {
        Assert.Empty(GenesisMaterialCatalog.Validate());
        // Lookups ignore letter case in both genre and palette ids.
        Assert.Equal(GenesisMaterialCatalog.PaletteIds.CityFlatOchre, GenesisMaterialCatalog.FindReadyPalette("Medieval-Fantasy", "CITY-FLAT-OCHRE")?.Id);
        Assert.Null(GenesisMaterialCatalog.FindReadyPalette(GenesisMaterialCatalog.Genres.SciFi, GenesisMaterialCatalog.PaletteIds.ApprovedDefault));
        // For the same missing palette, FindReadyPalette returns null while GetReadyPalette throws
        // InvalidOperationException naming the palette id.
        var missing = Assert.Throws<InvalidOperationException>(() => GenesisMaterialCatalog.GetReadyPalette("sci-fi", "approved-default"));
        Assert.Contains("'approved-default'", missing.Message);
        Assert.Contains(GenesisMaterialCatalog.GetSourceKitsForGenre("SCI-FI"), kit => kit.Id == GenesisMaterialCatalog.SourceKitIds.SpaceKit);
        // Interpolation prints the AssetKitId through its ToString override, which returns the
        // bare Value.
        Assert.Equal("kenney_space-kit", $"{GenesisMaterialCatalog.SourceKitIds.SpaceKit}");
    }
}
