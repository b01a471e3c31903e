/*
 * Runs PackageStore end to end against zip packages that Packages.Zip writes into a TempFolder,
 * whose environment variables aim the install root at that folder, so a new store starts out
 * empty. The tests pin down several ordering rules. The Studio package must be installed before
 * any tool and removed after all of them. Versions only move forward. An update keeps files the
 * user changed, unless the new package would overwrite them. A theory sends faulty manifests
 * through Install and checks that only Studio is listed afterwards.
 */
using Genesis.Studio.Delivery;

namespace Genesis.Tests;

public sealed class DeliveryTests
{
    [Fact]
    public void PackagesAreInspectedInstalledUpdatedListedAndRemoved()
    {
        using var temp = new TempFolder();
        var store = new PackageStore();
        // Inspect is static and only reads the manifest from the archive; it works here before
        // Studio is installed, so reading a package has no prerequisite.
        Assert.Equal("1.0.0", PackageStore.Inspect(Packages.Zip(temp, "validator", "1.0.0")).Version);
        // Studio has to be present first, or the tool installs below throw.
        store.Install(Packages.Zip(temp, PackageContract.StudioId, "1.0.0"));
        var tool = store.Install(Packages.Zip(temp, "validator", "1.0.0"));
        // With no file list, Packages.Zip writes one entry, app/<id>.exe, whose text is "<id>
        // <version>", so reading the entry point shows which version is live.
        Assert.Equal("validator 1.0.0", File.ReadAllText(tool.EntryPoint));

        // Installing a higher version of an id that is already installed acts as an update, not a
        // second entry.
        var updated = store.Install(Packages.Zip(temp, "validator", "1.1.0"));

        Assert.Equal("validator 1.1.0", File.ReadAllText(updated.EntryPoint));
        // After the update, Discover lists each id once, Studio first.
        Assert.Equal([PackageContract.StudioId, "validator"], store.Discover().Select(package => package.Manifest.Id));
        Assert.All(store.Discover(), package => Assert.Null(package.Error));
        // Remove returns a folder that still holds the last installed files, so the tool's 1.1.0
        // exe can be read there after removal.
        var recovery = store.Remove("validator");
        Assert.Equal("validator 1.1.0", File.ReadAllText(Path.Combine(recovery, "app", "validator.exe")));
        Assert.Null(store.Find("validator"));
    }

    [Fact]
    public void StudioIsInstalledFirstAndRemovedLast()
    {
        using var temp = new TempFolder();
        var store = new PackageStore();
        var tool = Packages.Zip(temp, "validator", "1.0.0");
        // A tool install without Studio throws InvalidOperationException, and the next line checks
        // that nothing was registered.
        Assert.Contains("Install Genesis Studio for s&box first", Assert.Throws<InvalidOperationException>(() => store.Install(tool)).Message);
        Assert.Empty(store.Discover());
        store.Install(Packages.Zip(temp, PackageContract.StudioId, "1.0.0"));
        store.Install(tool);
        // Studio cannot be removed while a tool is still installed.
        Assert.Contains("Remove installed tools", Assert.Throws<InvalidOperationException>(() => store.Remove(PackageContract.StudioId)).Message);
        store.Remove("validator");
        store.Remove(PackageContract.StudioId);
        Assert.Empty(store.Discover());
    }

    [Fact]
    public void UpdatesRefuseDowngradesAndKeepOrRefuseModifiedFiles()
    {
        using var temp = new TempFolder();
        var store = new PackageStore();
        store.Install(Packages.Zip(temp, PackageContract.StudioId, "1.0.0"));
        // The first tuple's path becomes the manifest's entry point, so app/validator.exe is what
        // EntryPoint returns.
        var installed = store.Install(Packages.Zip(temp, "validator", "1.1.0", ("app/validator.exe", "v1.1"), ("app/settings.json", "{}")));

        // Installing 1.0.0 over 1.1.0 is refused, and the installed version stays 1.1.0.
        Assert.Contains("Downgrades", Assert.Throws<InvalidOperationException>(() => store.Install(Packages.Zip(temp, "validator", "1.0.0"))).Message);
        Assert.Equal("1.1.0", store.Find("validator")!.Manifest.Version);

        // Changes settings.json on disk so that it no longer matches what the 1.1.0 package
        // shipped.
        File.WriteAllText(Path.Combine(installed.Directory, "app", "settings.json"), "{ \"mine\": true }");
        var overwrite = Packages.Zip(temp, "validator", "1.2.0", ("app/validator.exe", "v1.2"), ("app/settings.json", "{ }"));
        // 1.2.0 also ships settings.json and would overwrite the user's change, so Install throws
        // IOException and 1.1.0 stays installed.
        Assert.Contains("modified content", Assert.Throws<IOException>(() => store.Install(overwrite)).Message);
        Assert.Equal("1.1.0", store.Find("validator")!.Manifest.Version);

        // The same version without settings.json installs, replacing the exe and leaving the
        // changed settings file as it is.
        store.Install(Packages.Zip(temp, "validator", "1.2.0", ("app/validator.exe", "v1.2")));
        Assert.Equal("{ \"mine\": true }", File.ReadAllText(Path.Combine(installed.Directory, "app", "settings.json")));
        Assert.Equal("v1.2", File.ReadAllText(store.Find("validator")!.EntryPoint));
    }

    /// <summary>
    /// Each row pairs an expected message fragment with one change to an otherwise valid manifest:
    /// another platform, an id with a capital letter, a path climbing out with "..", an added
    /// sbox-dev.exe entry, an entry point that is not listed, another launch kind, or a different
    /// file hash.
    /// </summary>
    public static TheoryData<string, Func<PackageManifest, PackageManifest>> UnsafeManifests => new()
    {
        { "Incompatible package", manifest => manifest with { Platform = "unity" } },
        { "Invalid package identifier", manifest => manifest with { Id = "Validator" } },
        { "Unsafe package path", manifest => manifest with { Files = [manifest.Files[0] with { Path = "../validator.exe" }] } },
        { "engine binaries", manifest => manifest with { Files = [.. manifest.Files, manifest.Files[0] with { Path = "sbox-dev.exe" }] } },
        { "Launch target is not in the inventory", manifest => manifest with { EntryPoint = "other.exe" } },
        { "Unsupported tool launch contract", manifest => manifest with { LaunchKind = "editor" } },
        { "Checksum mismatch", manifest => manifest with { Files = [manifest.Files[0] with { Sha256 = new string('0', 64) }] } },
    };

    [Theory, MemberData(nameof(UnsafeManifests))]
    public void UnsafeOrTamperedPackagesAreRefusedBeforeAnythingIsRegistered(string message, Func<PackageManifest, PackageManifest> fault)
    {
        using var temp = new TempFolder();
        var store = new PackageStore();
        store.Install(Packages.Zip(temp, PackageContract.StudioId, "1.0.0"));
        var manifest = PackageStore.Inspect(Packages.Zip(temp, "validator", "1.0.0"));
        // The altered manifest is packed with the original exe text, so each refusal comes from
        // the manifest change alone.
        var archive = Packages.Zip(temp, fault(manifest), ("app/validator.exe", "validator 1.0.0"));

        // ThrowsAny accepts derived types, since the rows need not fail with one exception type.
        var error = Assert.ThrowsAny<Exception>(() => store.Install(archive));

        Assert.Contains(message, error.Message);
        // Only Studio is still listed, so a refused package leaves no partial registration behind.
        Assert.Equal([PackageContract.StudioId], store.Discover().Select(package => package.Manifest.Id));
    }

    [Fact]
    public void DiscoverReportsABrokenInstallWithItsError()
    {
        using var temp = new TempFolder();
        var store = new PackageStore();
        var studio = store.Install(Packages.Zip(temp, PackageContract.StudioId, "1.0.0"));
        // Deletes the launch target behind the store's back to break the install.
        File.Delete(studio.EntryPoint);

        // Discover still returns the broken package, with Error set, instead of dropping it.
        var broken = Assert.Single(store.Discover());

        Assert.Contains("Launch target is missing", broken.Error);
        // A broken Studio does not count as installed when a tool's prerequisite is checked.
        Assert.Contains("Install Genesis Studio", Assert.Throws<InvalidOperationException>(() => store.Install(Packages.Zip(temp, "validator", "1.0.0"))).Message);
    }
}
