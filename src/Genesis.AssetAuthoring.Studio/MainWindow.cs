/*
 * WPF wizard window that builds a draft from combo-box answers, writes it as a JSON build request
 * beside the chosen s&box project and launches s&box. After the scene is saved, it exports that
 * scene as a package, registers it in the Studio library and tries to open it in the Validator.
 * The shared state is the chosen project directory: it is loaded from a per-user settings file
 * when the window is created, replaced by ChooseProject, and read through ProjectFile by both
 * CreateBuild and Save. Every button action runs inside a wrapper that shows any exception in the
 * status text instead of letting it escape.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Microsoft.Win32;
using Genesis.AssetAuthoring.Core;
using Genesis.BuildingContracts;
using Genesis.Studio.Core;

namespace Genesis.AssetAuthoring.Studio;

/// <summary>
/// The wizard fills a draft, hands it to s&amp;box as a standalone build request, and saves the
/// s&amp;box scene as a package in the Studio library for the Validator.
/// </summary>
public sealed class MainWindow : Window
{
    /// <summary>Written into the s&amp;box project folder by Create s&amp;box build.</summary>
    public const string BuildRequestFileName = "genesis-build-request.json";
    private static readonly string SettingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Genesis", "AssetGenerator", "settings.json");
    private readonly StackPanel panel = new() { Margin = new Thickness(24) };
    private readonly StackPanel actions = new() { Orientation = Orientation.Horizontal };
    private readonly TextBox projectName = new() { Margin = new Thickness(0, 4, 0, 12) };
    private readonly TextBlock project = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 16, 0, 0) };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 16, 0, 0) };
    private readonly ComboBox genre, buildingType, storeys, roof, palette, access;
    /// <summary>
    /// Read once when the window is created. A settings file holding the JSON literal null
    /// deserializes to null and falls back to settings with no chosen project.
    /// </summary>
    private StudioSettings settings = File.Exists(SettingsPath)
        ? JsonSerializer.Deserialize<StudioSettings>(File.ReadAllText(SettingsPath)) ?? new(null)
        : new(null);

    public MainWindow()
    {
        Title = "Genesis Asset Generator";
        Width = 720; Height = 860; MinWidth = 520; MinHeight = 560; FontSize = 16;
        Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        panel.Children.Add(new TextBlock { Text = "Project name" });
        panel.Children.Add(projectName);
        // Each Ask call appends its controls to the panel at once, so the order of these calls is
        // the order on screen. genre must be assigned before the palette question because Palettes
        // reads the current genre answer.
        genre = Ask(new WizardQuestion("Genre", "The style family of the building.",
            GenesisMaterialCatalog.Genres.Entries.Select(entry => new WizardOption(entry.DisplayName, entry.Description, entry.Id)).ToArray()));
        buildingType = Ask(new WizardQuestion("Building type", "What the building is used for.",
            new[] { "House", "Shop", "Warehouse", "Apartment", "Office", "School", "Church" }.Select(type => new WizardOption(type, type + " building.", type)).ToArray()));
        storeys = Ask(new WizardQuestion("Storeys", "Floors above the ground; a warehouse is always two storeys high.",
            Enumerable.Range(1, 4).Select(count => new WizardOption(count.ToString(), count + " storey(s).", count.ToString())).ToArray()));
        roof = Ask(new WizardQuestion("Roof", "The roof shape.",
            new[] { "Flat", "Gable", "Hip" }.Select(shape => new WizardOption(shape, shape + " roof.", shape)).ToArray()));
        palette = Ask(new WizardQuestion("Palette", "Ready material palettes of the chosen genre.", Palettes()));
        access = Ask(new WizardQuestion("Access", "Whether players can enter the building.",
            [new("Enterable", "Players can walk inside.", nameof(BuildingPackageAccessMode.Enterable)),
             new("Not enterable", "A closed facade.", nameof(BuildingPackageAccessMode.NonEnterable))]));
        // Changing genre rebuilds the palette list and selects its first entry. If the new genre
        // has no ready palettes, the list is empty and Answer(palette) yields an empty string.
        genre.SelectionChanged += (_, _) => { palette.ItemsSource = Palettes(); palette.SelectedIndex = 0; };
        panel.Children.Add(project);
        panel.Children.Add(actions);
        Add("Choose s&box project…", ChooseProject);
        Add("Create s&box build", CreateBuild);
        Add("Save", Save);
        panel.Children.Add(status);
        ShowProject();
    }

    private ComboBox Ask(WizardQuestion question)
    {
        // SelectedIndex 0 makes every question start with its first option selected, so Draft sees
        // an empty answer only when an options list is empty.
        var box = new ComboBox { ItemsSource = question.Options, DisplayMemberPath = nameof(WizardOption.Label), SelectedIndex = 0 };
        var description = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 12) };
        // The description under the box follows the selection through a binding to the selected
        // WizardOption's Description, so no change handler is needed.
        description.SetBinding(TextBlock.TextProperty, new Binding("SelectedItem." + nameof(WizardOption.Description)) { Source = box });
        panel.Children.Add(new TextBlock { Text = question.Title, FontWeight = FontWeights.SemiBold });
        panel.Children.Add(new TextBlock { Text = question.Hint, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(box);
        panel.Children.Add(description);
        return box;
    }

    private WizardOption[] Palettes()
    {
        var genreId = Answer(genre);
        // Keeps only Ready palettes whose genre list contains the current genre id, compared
        // case-insensitively, in catalog order.
        return GenesisMaterialCatalog.Palettes
            .Where(entry => entry.Readiness == MaterialCatalogReadiness.Ready && entry.GenreIds.Contains(genreId, StringComparer.OrdinalIgnoreCase))
            .Select(entry => new WizardOption(entry.DisplayName, entry.Description, entry.Id))
            .ToArray();
    }

    private static string Answer(ComboBox box) => (box.SelectedItem as WizardOption)?.Value ?? "";

    /// <summary>
    /// The storeys values are the strings "1" to "4" from its options, so int.Parse succeeds while
    /// a storey is selected.
    /// </summary>
    private BuildingPackageExportDraft Draft() => new(
        BuildingPackageExportDraft.CurrentSchemaVersion, projectName.Text, Answer(genre), Answer(buildingType),
        int.Parse(Answer(storeys)), Answer(roof), Answer(palette));

    private void Add(string label, Action action)
    {
        var button = new Button { Content = label, Padding = new Thickness(10), Margin = new Thickness(0, 12, 8, 0) };
        // Any exception from the action, such as no chosen project or a refused export, becomes
        // the status text and is not rethrown.
        button.Click += (_, _) => { try { action(); } catch (Exception ex) { status.Text = ex.Message; } };
        actions.Children.Add(button);
    }

    private void ShowProject() => project.Text = "s&box project: " + (settings.LastProjectDirectory ?? "none chosen yet");

    /// <summary>
    /// Throws InvalidOperationException when no project has been chosen. First also throws when the
    /// directory holds no .sbproj, and when there are several it uses the first one enumerated.
    /// </summary>
    private string ProjectFile() => Directory.EnumerateFiles(
        settings.LastProjectDirectory ?? throw new InvalidOperationException("Choose the s&box project first."), "*.sbproj").First();

    private void ChooseProject()
    {
        var dialog = new OpenFileDialog { Title = "Choose your s&box project", Filter = "s&box projects (*.sbproj)|*.sbproj" };
        if (dialog.ShowDialog(this) != true) return;
        settings = new StudioSettings(Path.GetDirectoryName(dialog.FileName));
        // The settings folder may not exist on first use, so it is created before the write.
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings));
        ShowProject();
    }

    private void CreateBuild()
    {
        var file = ProjectFile();
        var request = new StandaloneBuildRequest(Guid.NewGuid().ToString("D"), DateTimeOffset.UtcNow, Draft());
        // The request goes beside the project file under BuildRequestFileName, with a fresh GUID
        // and timestamp each time. It is written before s&box starts, so the file exists when the
        // project opens.
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(file)!, BuildRequestFileName), JsonSerializer.Serialize(request, new JsonSerializerOptions { WriteIndented = true }));
        // using disposes only the returned Process object and leaves s&box running. Process.Start
        // may return null, which using accepts.
        using var sbox = Process.Start(SboxInstallation.ProjectStartInfo(file));
        status.Text = "Build request written and s&box opened. Save the scene in s&box, then click Save.";
    }

    private void Save()
    {
        var assets = Path.Combine(Path.GetDirectoryName(ProjectFile())!, "Assets");
        var dialog = new OpenFileDialog { Title = "Choose the saved s&box scene", Filter = "s&box scenes (*.scene)|*.scene", InitialDirectory = assets };
        if (dialog.ShowDialog(this) != true) return;
        // The access option's Value is the enum member name, so Enum.Parse maps it back exactly.
        var result = BuildingPackageExporter.Export(new BuildingPackageExportRequest(
            Draft(), Enum.Parse<BuildingPackageAccessMode>(Answer(access)), assets, dialog.FileName,
            StudioBuildingLibrary.NewSaveLocation(false), DateTimeOffset.UtcNow));
        StudioBuildingLibrary.Register(result.PackageDirectory, false);
        // The package is already saved and registered before TryOpen runs, so a false result only
        // changes the message.
        status.Text = $"Saved {result.BuildingId} ({result.ResourceCount} files) to {result.PackageDirectory}. " +
            (StudioToolHandoff.TryOpen(StudioToolHandoff.ValidatorId, result.PackageDirectory)
                ? "Opened in the Validator."
                : "Genesis Studio is not installed; open the save in the Validator yourself.");
    }
}
