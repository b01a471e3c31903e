/*
 * Tests several parts of the Studio core. The building library registers saves in a Staging and a
 * Validated area, and StudioPipeline counts those saves together with the houses a framework
 * folder has imported. Other tests cover choosing and remembering the s&box editor, handing tools
 * back to Studio through command-line arguments, and the request and response files that
 * LaunchWait awaits. Helpers write shell scripts where executables are expected, so a launch is
 * observed through the files those scripts write. All tests depend on TempFolder redirecting the
 * buildings and install roots.
 */
using System.Text.Json;
using Genesis.BuildingContracts;
using Genesis.Studio.Core;

namespace Genesis.Tests;

public sealed class StudioTests
{
    /// <summary>
    /// The default manifest; SaveBoth writes it into both areas, so the staged and validated bytes
    /// match unless a test passes other text.
    /// </summary>
    private const string Manifest = """{ "buildingId": "modern.shop", "displayName": "Shop" }""";

    /// <summary>Saves one building in Staging and the same package, checked, in Validated.</summary>
    private static (string Staged, string Validated) SaveBoth(TempFolder temp, string stagedManifest = Manifest)
    {
        // NewSaveLocation(false) gives a save folder in the staging area; the package sits one
        // level deeper, under the building id, and that inner folder is what gets registered.
        var staged = temp.Write(Path.Combine(StudioBuildingLibrary.NewSaveLocation(false), "modern.shop", "building-package.json"), stagedManifest);
        StudioBuildingLibrary.Register(Path.GetDirectoryName(staged)!, false);
        // Validated saves use a different layout: the manifest goes under package/ next to
        // validator-output.json, and the building folder itself is registered.
        var validated = Path.Combine(StudioBuildingLibrary.NewSaveLocation(true), "modern.shop");
        temp.Write(Path.Combine(validated, "package", "building-package.json"), Manifest);
        temp.Write(Path.Combine(validated, "validator-output.json"), "{}");
        StudioBuildingLibrary.Register(validated, true);
        return (Path.GetDirectoryName(staged)!, validated);
    }

    private static string Script(TempFolder temp, string relative, string body)
    {
        // The shebang line lets non-Windows hosts run the file directly once the execute bit is
        // set on the next line.
        var path = temp.Write(relative, "#!/bin/sh\n" + body + "\n");
        // File.SetUnixFileMode is not supported on Windows, so the mode is only set elsewhere.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }

    private static async Task<string[]> Lines(string path)
    {
        // The scripts write to a .tmp name and then mv it into place, so once the file exists its
        // lines are complete.
        await LaunchWait.UntilAsync(() => File.Exists(path), () => false, TimeSpan.FromSeconds(10));
        return File.ReadAllLines(path);
    }

    [Fact]
    public void LibraryKeepsSavesAndThePipelineCountsThem()
    {
        using var temp = new TempFolder();
        var (staged, validated) = SaveBoth(temp);

        // Name comes from the manifest's displayName, and Folder is the registered building
        // folder.
        Assert.Equal(("Shop", staged), (StudioBuildingLibrary.List(false)[0].Name, StudioBuildingLibrary.List(false)[0].Folder));
        Assert.Equal(validated, Assert.Single(StudioBuildingLibrary.List(true)).Folder);
        var counts = StudioPipeline.Read(null);
        // With no framework folder, InFramework is 0. One save is made and one is checked with
        // identical bytes, so nothing waits to be checked, and that checked save waits to be
        // imported.
        Assert.Equal((1, 0, 1, 1, 0), (counts.Made, counts.WaitingToCheck, counts.Checked, counts.WaitingToImport, counts.InFramework));
        // The validated save is the one offered next for import.
        Assert.Equal(validated, counts.NextToImport?.Folder);
        // Once saves exist, the pipeline no longer reports a first visit.
        Assert.False(counts.IsFirstVisit);
    }

    /// <summary>
    /// Traced rows: a house under modern/shop with sourceId modern.shop counts as imported (0
    /// waiting, 1 in framework). Adding enabled false keeps it imported but not counted (0, 0).
    /// sourceId modern.tower leaves the shop waiting while the tower house counts (1, 1). A house
    /// under .pending is not imported (1, 0). A trailing space in the staged manifest changes its
    /// bytes, so it waits to be checked again.
    /// </summary>
    [Theory]
    [InlineData(Manifest, "modern/shop/house.json", """{ "sourceId": "modern.shop" }""", 0, 0, 1)]
    [InlineData(Manifest, "modern/shop/house.json", """{ "sourceId": "modern.shop", "enabled": false }""", 0, 0, 0)]
    [InlineData(Manifest, "modern/shop/house.json", """{ "sourceId": "modern.tower" }""", 0, 1, 1)]
    [InlineData(Manifest, ".pending/shop/house.json", """{ "sourceId": "modern.shop" }""", 0, 1, 0)]
    [InlineData(Manifest + " ", "modern/shop/house.json", """{ "sourceId": "modern.shop" }""", 1, 0, 1)]
    public void PipelineCountsFollowPackagedBytesAndImportedHouses(
        string stagedManifest, string house, string houseJson, int waitingToCheck, int waitingToImport, int inFramework)
    {
        using var temp = new TempFolder();
        SaveBoth(temp, stagedManifest);
        temp.Write("framework/ImportedBuildings/" + house, houseJson);

        // Read gets the framework root, and the houses were written under its ImportedBuildings
        // folder.
        var counts = StudioPipeline.Read(temp.Combine("framework"));

        Assert.Equal((waitingToCheck, waitingToImport, inFramework), (counts.WaitingToCheck, counts.WaitingToImport, counts.InFramework));
    }

    [Fact]
    public void LibraryOnlyTakesCompleteSavesDirectlyInsideItsArea()
    {
        using var temp = new TempFolder();
        // A complete save outside the library area is refused.
        var outside = Path.GetDirectoryName(temp.Write("elsewhere/save/modern.shop/building-package.json", Manifest))!;
        Assert.Contains("must be saved", Assert.Throws<InvalidDataException>(() => StudioBuildingLibrary.Register(outside, false)).Message);
        var save = StudioBuildingLibrary.NewSaveLocation(false);
        // The area's save folder itself is not a building folder, so it is refused too.
        Assert.Contains("must be saved", Assert.Throws<InvalidDataException>(() => StudioBuildingLibrary.Register(save, false)).Message);
        // A staging save registered as validated is refused, because it is not inside the
        // validated area.
        Assert.Contains("must be saved", Assert.Throws<InvalidDataException>(() => StudioBuildingLibrary.Register(Path.Combine(save, "modern.shop"), true)).Message);
        Directory.CreateDirectory(Path.Combine(save, "modern.shop"));
        // An empty building folder passes the location check but fails as incomplete, since
        // building-package.json is missing.
        Assert.Contains("incomplete", Assert.Throws<InvalidDataException>(() => StudioBuildingLibrary.Register(Path.Combine(save, "modern.shop"), false)).Message);

        // A library-entry.json whose folder points outside its save makes List throw rather than
        // skip the entry.
        temp.Write(Path.Combine(save, "library-entry.json"), JsonSerializer.Serialize(new StudioBuildingLibrary.Entry("Shop", outside, DateTimeOffset.UtcNow)));
        Assert.Contains("outside its save folder", Assert.Throws<InvalidDataException>(() => StudioBuildingLibrary.List(false)).Message);
        // An entry pointing at a folder that does not exist inside its save is skipped, so List
        // comes back empty.
        temp.Write(Path.Combine(save, "library-entry.json"), JsonSerializer.Serialize(new StudioBuildingLibrary.Entry("Shop", Path.Combine(save, "deleted"), DateTimeOffset.UtcNow)));
        Assert.Empty(StudioBuildingLibrary.List(false));
    }

    [Fact]
    public void SboxEditorIsRememberedAndOpensProjects()
    {
        using var temp = new TempFolder();
        var folder = Sbox.Folder(temp);
        var project = temp.Write("game/game.sbproj", "{}");

        // Saving the folder makes it the selection that SelectedFolder, Check and ProjectStartInfo
        // use next.
        Assert.True(SboxInstallation.SaveFolder(folder).Succeeded);

        Assert.Equal(folder, SboxInstallation.SelectedFolder);
        Assert.Equal(Path.Combine(folder, "sbox-dev.exe"), SboxAssociationCheck.Check().ExecutablePath);
        var start = SboxInstallation.ProjectStartInfo(project);
        // The project is started through sbox-dev.exe in the saved folder, with the project's
        // folder as working directory and "-project <path>" as arguments.
        Assert.Equal((Path.Combine(folder, "sbox-dev.exe"), temp.Combine("game")), (start.FileName, start.WorkingDirectory));
        Assert.Equal(["-project", project], start.ArgumentList);
        // An association whose executable is named sbox.exe is accepted when the existence
        // callback reports true.
        Assert.True(SboxAssociationCheck.Check(() => "C:/Steam/sbox.exe", _ => true).Succeeded);
    }

    [Fact]
    public void OnlyAValidSavedSboxFolderIsUsed()
    {
        using var temp = new TempFolder();
        var project = temp.Write("game/game.sbproj", "{}");
        // A folder without sbox-dev.exe is refused.
        Assert.Contains("containing sbox-dev.exe", SboxInstallation.SaveFolder(temp.Combine("game")).Message);
        // An sbox-dev.exe whose content starts with other bytes than the folder helper's default
        // is refused as invalid.
        Assert.Contains("not contain a valid", SboxInstallation.SaveFolder(Sbox.Folder(temp, "broken", "PK")).Message);
        Assert.Null(SboxInstallation.SelectedFolder);
        // With no saved folder, ProjectStartInfo falls back to shell execution of the project
        // file.
        Assert.True(SboxInstallation.ProjectStartInfo(project).UseShellExecute);

        var folder = Sbox.Folder(temp);
        SboxInstallation.SaveFolder(folder);
        // Breaks the saved folder after it was accepted.
        File.Delete(Path.Combine(folder, "sbox-dev.exe"));
        var automatic = new SboxAssociationResult(true, "C:/Steam/sbox-dev.exe", "automatic");
        // Resolve fails even though the automatic association succeeds, so a saved but broken
        // folder is not silently replaced.
        Assert.False(SboxInstallation.Resolve(() => automatic).Succeeded);
        Assert.Throws<InvalidOperationException>(() => SboxInstallation.ProjectStartInfo(project));
        // A settings file that cannot be parsed is reported instead of being ignored.
        File.WriteAllText(SboxInstallation.SettingsPath, "{");
        Assert.Contains("could not be read", SboxInstallation.Resolve(() => automatic).Message);
    }

    [Theory]
    [InlineData(null, true, "no application")]
    [InlineData("C:/Steam/sbox-dev.exe", false, "missing application")]
    [InlineData("C:/Windows/notepad.exe", true, "different application")]
    public void SboxAssociationNeedsAnExistingSboxExecutable(string? executable, bool exists, string message)
    {
        // Check takes the lookup of the associated executable and the file-existence test as
        // callbacks; the rows cover no executable, a missing one and one with another name.
        var result = SboxAssociationCheck.Check(() => executable, _ => exists);
        Assert.False(result.Succeeded);
        Assert.Contains(message, result.Message);
    }

    [Fact]
    public async Task ToolsAreHandedBackToStudioAndAnswerCoordinationRequests()
    {
        using var temp = new TempFolder();
        var log = temp.Combine("arguments.txt");
        // The script sits where StudioExecutablePath looks under the redirected install root, and
        // it writes each argument on its own line.
        var studio = Script(temp, "install/packages/genesis-studio/Genesis.Studio.exe", $"printf '%s\\n' \"$@\" > '{log}.tmp' && mv '{log}.tmp' '{log}'");
        Assert.Equal(studio, StudioToolHandoff.StudioExecutablePath);
        var building = Directory.CreateDirectory(temp.Combine("buildings", "modern.shop")).FullName;

        Assert.True(StudioToolHandoff.TryOpen(StudioToolHandoff.ValidatorId, building));
        var arguments = await Lines(log);
        Assert.Equal([StudioToolHandoff.OpenToolArgument, StudioToolHandoff.ValidatorId, StudioToolHandoff.SelectBuildingArgument, building], arguments);
        Assert.Equal(building, StudioToolHandoff.SelectedBuilding(arguments));

        // Deletes the log so that Lines waits for the second launch's output and does not read the
        // first one.
        File.Delete(log);
        // Open passes only the select-building pair; the using disposes the returned handle.
        using (new GenesisProductLauncher().Open(studio, building)) Assert.Equal([StudioToolHandoff.SelectBuildingArgument, building], await Lines(log));

        var request = new GenesisCoordinationRequest("request-1", StudioToolHandoff.ValidatorId, temp.Combine("response.json"));
        var response = new GenesisCoordinationResponse(1, request.RequestId, request.TargetProductId, DateTimeOffset.UtcNow, "Validated.");
        // The tool writes the serialized response to the request's ResponsePath only if its first
        // argument is --genesis-request, using the same temp-then-mv pattern.
        var tool = Script(temp, "tool.sh", $"[ \"$1\" = --genesis-request ] && cat > '{request.ResponsePath}.tmp' <<'EOF' && mv '{request.ResponsePath}.tmp' '{request.ResponsePath}'\n{JsonSerializer.Serialize(response)}\nEOF");
        using var process = new GenesisProductLauncher().LaunchWithRequest(tool, temp.Write("request.json", JsonSerializer.Serialize(request)));
        // ResponseAsync reads the response written for this request, with the exit callback always
        // false.
        Assert.Equal("Validated.", (await LaunchWait.ResponseAsync(request, () => false, TimeSpan.FromSeconds(10))).Message);
    }

    /// <summary>
    /// Traced rows: a response to another requestId is ignored until the timeout, giving
    /// TimeoutException. Schema version 2 and malformed JSON give InvalidDataException. No file
    /// plus an exited process gives InvalidOperationException.
    /// </summary>
    [Theory]
    [InlineData("""{ "schemaVersion": 1, "requestId": "other", "productId": "validator-v2", "completedAtUtc": "2026-01-01T00:00:00+00:00", "message": "Done" }""", false, typeof(TimeoutException))]
    [InlineData("""{ "schemaVersion": 2, "requestId": "request-1", "productId": "validator-v2", "completedAtUtc": "2026-01-01T00:00:00+00:00", "message": "Done" }""", false, typeof(InvalidDataException))]
    [InlineData("{", false, typeof(InvalidDataException))]
    [InlineData(null, true, typeof(InvalidOperationException))]
    public async Task LaunchWaitAcceptsOnlyAValidResponseToItsOwnRequest(string? json, bool exited, Type error)
    {
        using var temp = new TempFolder();
        var request = new GenesisCoordinationRequest("request-1", StudioToolHandoff.ValidatorId, temp.Combine("response.json"));
        if (json is not null) File.WriteAllText(request.ResponsePath, json);

        // Record.ExceptionAsync captures the exception instead of failing the test, and the 300 ms
        // limit keeps the timeout row short.
        var thrown = await Record.ExceptionAsync(() => LaunchWait.ResponseAsync(request, () => exited, TimeSpan.FromMilliseconds(300)));

        Assert.IsType(error, thrown);
    }

    [Fact]
    public void SuiteToolsAreFoundRememberedAndCheckedForOutdatedLibraries()
    {
        using var temp = new TempFolder();
        var suite = temp.Combine("suite");
        Directory.CreateDirectory(Path.Combine(suite, "Genesis Studio"));
        // The validator exists only as a release build inside the suite tree.
        var validator = temp.Write("suite/Genesis Validator V2/src/Genesis.Validator.App/bin/Release/net8.0-windows/GenesisValidator.V2.exe", "MZ");
        // The generator lies outside the suite, so it can only be found through the remembered
        // location.
        var generator = temp.Write("moved/Genesis.AssetGenerator.exe", "MZ");
        var locator = new GenesisSuiteLocator();
        var locations = temp.Combine("tool-locations.json");

        // The suite root is found from a folder nested below it; the folder that marks the root is
        // Genesis Studio, and without it FindSuiteRoot throws in the next test.
        Assert.Equal(suite, locator.FindSuiteRoot(Path.Combine(suite, "Genesis Validator V2", "src")));
        ToolLocations.Save(locations, new Dictionary<string, string> { ["Genesis Asset Generator"] = generator });
        var products = locator.Discover(suite, ToolLocations.Load(locations)).ToDictionary(status => status.Product.Name);
        Assert.Equal(validator, products["Genesis Validator V2"].ExecutablePath);
        Assert.Equal(generator, products["Genesis Asset Generator"].ExecutablePath);
        // A product found neither in the suite nor in the remembered locations is reported as not
        // installed.
        Assert.False(products["Genesis Framework V2"].IsInstalled);

        var tool = temp.Combine("tool");
        Directory.CreateDirectory(Path.Combine(tool, "app"));
        // Copies the real contracts assembly so that Read finds an actual assembly version in the
        // tool's app folder.
        File.Copy(typeof(BuildingPackage).Assembly.Location, Path.Combine(tool, "app", "Genesis.BuildingContracts.dll"));
        var versions = SharedLibraryVersions.Read(tool);
        Assert.Equal(new Version(1, 0, 0, 0), versions["Genesis.BuildingContracts"]);
        // The "newer" key stands for a second tool with its versions given directly, so it needs
        // no folder on disk.
        var notices = SharedLibraryVersions.FindOutdated(new Dictionary<string, IReadOnlyDictionary<string, Version>>
        {
            [tool] = versions,
            ["newer"] = new Dictionary<string, Version> { ["Genesis.BuildingContracts"] = new(1, 2, 0) },
        });
        // Only the tool behind the newest version of a shared library gets a notice, and the
        // notice names both versions.
        Assert.Equal(new KeyValuePair<string, string>(tool, "Update needed: built with shared building rules 1.0.0; other tools use 1.2.0."), Assert.Single(notices));
    }

    [Fact]
    public void RememberedLocationsWinOverDiscoveredBuilds()
    {
        using var temp = new TempFolder();
        var suite = temp.Combine("suite");
        temp.Write("suite/Genesis Validator V2/src/Genesis.Validator.App/bin/Release/net8.0-windows/GenesisValidator.V2.exe", "MZ");
        var importer = temp.Write("old/Genesis.FrameworkImporter.exe", "MZ");

        var products = new GenesisSuiteLocator().Discover(suite, new Dictionary<string, string>
        {
            ["Genesis Validator V2"] = temp.Combine("deleted/GenesisValidator.V2.exe"),
            ["Genesis Framework Building Importer"] = temp.Write("old/Genesis.BuildingImporter.exe", "MZ"),
            ["Genesis Building Importer"] = importer,
        }).ToDictionary(status => status.Product.Name);

        // The remembered path points at a deleted file, and it still wins over the discovered
        // build, so the validator is reported as not built.
        Assert.False(products["Genesis Validator V2"].IsBuilt);
        // Its own remembered entry points at Genesis.BuildingImporter.exe, yet the path used is
        // the one stored under "Genesis Building Importer".
        Assert.Equal(importer, products["Genesis Framework Building Importer"].ExecutablePath);
        Assert.Throws<DirectoryNotFoundException>(() => new GenesisSuiteLocator().FindSuiteRoot(suite));
    }
}
