/*
 * A WPF setup window that lets the user pick a Genesis package archive, install or update it
 * through a PackageStore, list the installed packages, remove one into a recovery folder and
 * launch the installed Studio. Install and remove run through Work, which disables the window
 * while a thread-pool task runs, shows the message that task returns, then re-lists the installed
 * packages. The chosen archive path is held in the archive field, and only Select sets it, after
 * PackageStore.Inspect accepts the file. Installing Studio creates a Start menu shortcut, and
 * removing Studio deletes that shortcut only when it points at that Studio's executable.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Genesis.Studio.Delivery;

namespace Genesis.Setup;

internal sealed class SetupWindow : Window
{
    private readonly PackageStore store = new();
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 16, 0, 0) };
    private readonly TextBlock selection = new() { TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Items come from store.Discover, and each row shows the item's Manifest.Name.
    /// </summary>
    private readonly ListBox installed = new() { MinHeight = 150, MaxHeight = 240, DisplayMemberPath = "Manifest.Name" };
    private readonly StackPanel actions = new() { Orientation = Orientation.Horizontal };
    /// <summary>
    /// Path of the last archive that Inspect accepted. It is null when no valid package is chosen,
    /// and DoInstall then throws "Choose a package first."
    /// </summary>
    private string? archive;

    public SetupWindow(string? package)
    {
        Title = "Genesis Studio for s&box — Setup";
        Width = 850; Height = 690; MinHeight = 560; MinWidth = 650;
        FontFamily = new("Segoe UI Variable"); FontSize = 18; Background = System.Windows.Media.Brushes.Beige;

        var panel = new StackPanel { Margin = new Thickness(24) };
        Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        panel.Children.Add(new TextBlock { Text = "Genesis Studio for s&box", FontSize = 30, FontWeight = FontWeights.SemiBold });
        panel.Children.Add(new TextBlock { Text = "Studio installs empty. Install tools separately. s&box is required to open and use tools, but is not required to install them.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 18) });
        panel.Children.Add(new TextBlock { Text = "To add a tool, run its downloaded installer. It includes everything needed for installation.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 16) });
        var maintenance = new StackPanel();
        maintenance.Children.Add(selection);
        maintenance.Children.Add(actions);
        var advanced = new Expander { Header = "Advanced package maintenance", Content = maintenance };
        panel.Children.Add(advanced);
        Add("Choose package…", () => Choose(false));
        Add("Install Studio first…", () => Choose(true));
        Add("Install / update", Install);
        panel.Children.Add(new TextBlock { Text = "Installed packages", Margin = new Thickness(0, 20, 0, 8) });
        panel.Children.Add(installed);
        var remove = new Button { Content = "Remove selected package", Margin = new Thickness(0, 10, 0, 0), Padding = new Thickness(10) };
        // Work calls RemoveSelected inside its try block, so the synchronous throws in
        // RemoveSelected also end up in the status text.
        remove.Click += async (_, _) => await Work(RemoveSelected);
        panel.Children.Add(remove);
        var launchStudio = new Button { Content = "Open Genesis Studio for s&box", Padding = new Thickness(10), Margin = new Thickness(0, 10, 0, 0) };
        launchStudio.Click += (_, _) =>
        {
            try
            {
                var studio = store.Find(PackageContract.StudioId);
                // A package that is found but has a non-null Error is treated the same as one that
                // is missing.
                if (studio == null || studio.Error != null) throw new InvalidOperationException("Install Studio first.");
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(studio.EntryPoint) { UseShellExecute = true });
                status.Text = "Studio opened. Click Refresh in Studio after installing tools.";
            }
            catch (Exception ex) { status.Text = ex.Message; }
        };
        panel.Children.Add(launchStudio);
        panel.Children.Add(status);
        status.Text = "Close the tool and its s&box project before updating or removing it. Install packages only from a source you trust.\nInstall location: " + store.Root;
        // Refresh runs before Select, so a package passed in at startup is only inspected and
        // preselected, not installed.
        Refresh();
        if (package != null) Select(package);
    }

    private void Add(string label, Action action)
    {
        var button = new Button { Content = label, Padding = new Thickness(10), Margin = new Thickness(0, 12, 8, 0) };
        // Only synchronous exceptions are caught here, such as the wrong-package throw in Choose.
        // The async install paths report their own errors through Work.
        button.Click += (_, _) => { try { action(); } catch (Exception ex) { status.Text = ex.Message; } };
        actions.Children.Add(button);
    }

    private void Select(string path)
    {
        // archive is assigned only after Inspect succeeds. On failure it is cleared, so an earlier
        // valid path cannot be installed by mistake.
        try { var manifest = PackageStore.Inspect(path); archive = path; selection.Text = $"{manifest.Name} {manifest.Version}\n{manifest.Description}\n{path}"; }
        catch (Exception ex) { archive = null; selection.Text = "No valid package selected."; status.Text = ex.Message; }
    }

    private void Choose(bool studio)
    {
        var dialog = new OpenFileDialog { Title = studio ? "Choose the separately downloaded Studio package" : "Choose a Genesis package", Filter = "Genesis packages (*.genesis.zip)|*.genesis.zip" };
        if (dialog.ShowDialog(this) != true) return;
        // Inspect runs before Select. If a non-Studio archive is picked, the throw leaves the
        // current selection unchanged.
        if (studio && PackageStore.Inspect(dialog.FileName).Id != PackageContract.StudioId) throw new InvalidDataException("Choose the Genesis Studio package first.");
        // Select overwrites archive, so the previously chosen tool package is saved here and
        // reselected once the Studio install finishes.
        var queued = archive;
        Select(dialog.FileName);
        if (studio) InstallThen(queued);
    }

    /// <summary>
    /// This is async void because Choose is synchronous, and Work catches the install errors. The
    /// hint is appended after Work has already refreshed the list.
    /// </summary>
    private async void InstallThen(string? queued)
    {
        await Work(DoInstall);
        if (queued != null) { Select(queued); status.Text += "\nYour tool package is selected. Click Install / update to continue."; }
    }
    private async void Install() => await Work(DoInstall);

    private Task<string> DoInstall()
    {
        // archive is read on the UI thread before Task.Run. A missing selection therefore throws
        // synchronously inside Work's try, and the background task gets a fixed path.
        var file = archive ?? throw new InvalidOperationException("Choose a package first.");
        return Task.Run(() =>
        {
            var installedPackage = store.Install(file);
            // Only a Studio install creates a shortcut. Its message, or an empty string, is
            // prepended to the install summary.
            string shortcut = installedPackage.Manifest.Id == PackageContract.StudioId ? CreateStudioShortcut(installedPackage.EntryPoint) : "";
            return shortcut + $"Installed {installedPackage.Manifest.Name} {installedPackage.Manifest.Version}.\n{installedPackage.Directory}\nOpen Studio and click Refresh. Studio executable: {store.Find(PackageContract.StudioId)?.EntryPoint}";
        });
    }

    private static string RemoveStudioShortcut(string executable)
    {
        // While GENESIS_STUDIO_INSTALL_ROOT is set, shortcut handling is skipped and nothing is
        // reported.
        if (Environment.GetEnvironmentVariable("GENESIS_STUDIO_INSTALL_ROOT") != null) return "";
        try
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Genesis Studio for s&box.lnk");
            if (!File.Exists(path)) return "";
            // The shortcut is opened through the WScript.Shell COM object to read its target. It
            // is deleted only on a case-insensitive match, so a shortcut to a different executable
            // stays.
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;
            if (string.Equals((string)shell.CreateShortcut(path).TargetPath, executable, StringComparison.OrdinalIgnoreCase)) File.Delete(path);
            return "";
        }
        catch (Exception ex) { return "\nStart menu shortcut could not be removed: " + ex.Message; }
    }

    internal static string CreateStudioShortcut(string executable)
    {
        if (Environment.GetEnvironmentVariable("GENESIS_STUDIO_INSTALL_ROOT") != null) return "";
        try
        {
            var shortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Genesis Studio for s&box.lnk");
            // An existing shortcut is left as it is, even if it targets another executable.
            if (File.Exists(shortcut)) return "";
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;
            dynamic link = shell.CreateShortcut(shortcut);
            link.TargetPath = executable;
            link.WorkingDirectory = Path.GetDirectoryName(executable);
            link.Description = "Open separately installed Genesis tools for s&box";
            link.Save();
            return "Start menu shortcut created.\n";
        }
        catch (Exception ex) { return "Installed, but the Start menu shortcut could not be created: " + ex.Message + "\n"; }
    }

    private async Task Work(Func<Task<string>> task)
    {
        // Disabling the whole window blocks every button while the task runs. The finally block
        // re-enables it and re-lists packages even after a failure.
        IsEnabled = false;
        status.Text = "Working…";
        try { status.Text = await task(); }
        catch (Exception ex) { status.Text = "Not completed — " + ex.Message; }
        finally { IsEnabled = true; Refresh(); }
    }

    private Task<string> RemoveSelected()
    {
        if (installed.SelectedItem is not InstalledPackage package) throw new InvalidOperationException("Select an installed package first.");
        // The confirmation is shown on the UI thread before any background work starts, and
        // declining returns a completed task.
        if (MessageBox.Show(this, $"Remove {package.Manifest.Name}? Its files and customer data will be retained in the recovery folder.", "Remove package", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
            return Task.FromResult("Removal cancelled.");
        // store.Remove returns the recovery location. For Studio, any shortcut-removal error
        // message is appended after it.
        return Task.Run(() => { var recovered = store.Remove(package.Manifest.Id); return "Removed. Files and customer data retained at: " + recovered + (package.Manifest.Id == PackageContract.StudioId ? RemoveStudioShortcut(package.EntryPoint) : ""); });
    }

    private void Refresh()
    {
        // If Discover throws, the previous list stays bound and the error is shown.
        try { installed.ItemsSource = store.Discover(); }
        catch (Exception ex) { status.Text = ex.Message; }
    }
}
