/*
 * Installs a tool package into the package store for the current Windows account, and installs
 * Genesis Studio first when it is missing or unusable. After the window first renders,
 * PrepareAsync finds the archives, reads their manifests, builds the wording and enables the
 * install button. InstallAsync then installs on a worker thread and creates a Studio shortcut when
 * Studio itself is installed. Afterwards it either brings a running Studio forward or, if the user
 * asked, launches Studio, then closes the window. The busy flag is shared by both async paths and
 * the Closing handler, and Cleanup deletes the temporary scratch folder on close.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using Genesis.Studio.Delivery;

namespace Genesis.Setup;

public sealed class CustomerSetupWindow : Window
{
    /// <summary>
    /// Studio counts as usable only when Find returns an entry whose Error is null. A null result
    /// and an entry carrying an Error both mean Studio must be installed.
    /// </summary>
    readonly PackageStore store = new();
    readonly TextBlock heading = new()
    { FontSize = 30, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
    readonly TextBlock detail = new()
    { FontSize = 19, Margin = new Thickness(0, 16, 0, 20), TextWrapping = TextWrapping.Wrap };
    readonly TextBlock status = new()
    {
        Name = "InstallStatus",
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 18, 0, 0)
    };
    readonly Button install = new()
    {
        Name = "InstallButton",
        Padding = new Thickness(24, 14, 24, 14),
        HorizontalAlignment = HorizontalAlignment.Left,
        IsEnabled = false,
        IsDefault = true
    };
    readonly Button open = new()
    {
        Name = "OpenStudioButton",
        Content = "Open Genesis Studio",
        Padding = new Thickness(24, 14, 24, 14),
        Margin = new Thickness(0, 12, 0, 0),
        HorizontalAlignment = HorizontalAlignment.Left,
        Visibility = Visibility.Collapsed
    };
    readonly ProgressBar progress = new()
    {
        Height = 5,
        Margin = new Thickness(0, 18, 0, 0),
        IsIndeterminate = true,
        Visibility = Visibility.Collapsed
    };
    /// <summary>
    /// When a package path is supplied, nothing is extracted, and the supplied Studio path may stay
    /// null for a tool-only install.
    /// </summary>
    readonly string? suppliedPackage;
    readonly string? suppliedStudio;
    /// <summary>
    /// These are set inside PrepareAsync's Task.Run. scratch is set only when embedded resources
    /// are extracted, so Cleanup has nothing to delete when paths were supplied.
    /// </summary>
    string? archive, studioArchive, scratch;
    PackageManifest? manifest;
    /// <summary>
    /// This flag is true while preparing or installing. It blocks a second install and cancels
    /// window closing.
    /// </summary>
    bool busy;
    readonly CheckBox launchAfter = new()
    {
        Name = "LaunchAfterCheck",
        Content = "Open Genesis Studio when finished",
        IsChecked = true,
        Margin = new Thickness(0, 0, 0, 16)
    };
    /// <summary>
    /// These Win32 calls are used only by ActivateStudio to signal and raise an already-running
    /// Studio window.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern uint RegisterWindowMessage(string name);
    [DllImport("user32.dll")]
    static extern bool PostMessage(IntPtr window, uint message, IntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll")]
    static extern bool ShowWindow(IntPtr window, int command);
    [DllImport("user32.dll")]
    static extern bool SetForegroundWindow(IntPtr window);

    public CustomerSetupWindow(string? package = null, string? studio = null)
    {
        suppliedPackage = package;
        suppliedStudio = studio;
        Title = "Genesis — Setup";
        Width = 760;
        Height = 590;
        MinWidth = 480;
        MinHeight = 480;
        FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI");
        FontSize = 18;
        Background = new SolidColorBrush(Color.FromRgb(246, 244, 239));
        Foreground = new SolidColorBrush(Color.FromRgb(25, 38, 66));
        // The template wraps string content, so long labels such as "Install Studio and …" wrap
        // inside the button instead of being clipped.
        install.ContentTemplate = (DataTemplate)XamlReader.Parse("<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\"><TextBlock Text=\"{Binding}\" TextWrapping=\"Wrap\"/></DataTemplate>");

        var root = new StackPanel { Margin = new Thickness(32) };
        Content = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        heading.Text = "Preparing your installer…";
        root.Children.Add(heading);
        root.Children.Add(detail);
        root.Children.Add(new TextBlock
        {
            Text = "s&box is needed to open and use tools, but not to install them.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 24)
        });
        root.Children.Add(launchAfter);
        root.Children.Add(install);
        root.Children.Add(open);
        root.Children.Add(progress);
        root.Children.Add(status);
        // An assertive live region makes screen readers announce each status change at once.
        AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Assertive);
        var details = new Expander
        {
            Header = "Installation details",
            Margin = new Thickness(0, 22, 0, 0),
            Content = new TextBlock { Text = "Installed for your Windows account:\n" + store.Root, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) }
        };
        root.Children.Add(details);

        install.Click += async (_, _) => await InstallAsync();
        open.Click += (_, _) => OpenStudio();
        // Closing is refused while work runs. InstallAsync clears busy before calling Close so its
        // own close is not cancelled.
        Closing += (_, e) =>
        {
            if (busy) { e.Cancel = true; status.Text = "Please wait for installation to finish."; }
        };
        Closed += (_, _) => Cleanup();
        // Preparation starts only after the first paint, so the "Preparing" heading and the
        // progress bar are visible during extraction.
        ContentRendered += async (_, _) => await PrepareAsync();
    }

    async Task PrepareAsync()
    {
        busy = true;
        progress.Visibility = Visibility.Visible;
        try
        {
            // Extraction and manifest inspection run off the UI thread. All control updates happen
            // after the await, back on the UI thread.
            await Task.Run(() =>
            {
                if (suppliedPackage is not null)
                {
                    archive = suppliedPackage;
                    studioArchive = suppliedStudio;
                }
                else
                {
                    // A fresh GUID-named folder keeps Extract's FileMode.CreateNew from colliding
                    // with files from earlier runs.
                    scratch = Path.Combine(Path.GetTempPath(), "GenesisSetup-" + Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(scratch);
                    archive = Extract("Genesis.CustomerPackage", "tool.genesis.zip");
                    // This resource is optional: a download without Studio yields null here.
                    // Whether that is acceptable is decided once the store has been checked.
                    studioArchive = Extract("Genesis.StudioPackage", "studio.genesis.zip", true);
                }
                manifest = PackageStore.Inspect(archive);
                // The bundled Studio archive must really carry the Studio id. Otherwise it could
                // be installed in Studio's place.
                if (studioArchive is not null && PackageStore.Inspect(studioArchive).Id != PackageContract.StudioId)
                    throw new InvalidDataException("The included Studio installer is invalid.");
            });
            Title = manifest!.Name + " — Setup";
            heading.Text = manifest.Name;
            // Example: for a tool package with no usable Studio in the store, requiresStudio is
            // true. For the Studio package itself, it is always false.
            bool requiresStudio = manifest.Id != PackageContract.StudioId && store.Find(PackageContract.StudioId) is not { Error: null };
            if (requiresStudio && studioArchive is null)
                throw new InvalidDataException("This download is incomplete. Download the complete installer again. Nothing was installed.");
            detail.Text = manifest.Id == PackageContract.StudioId
                ? "Install Genesis Studio to manage your s&box tools. Studio starts empty; download and install the tools you want separately."
                : requiresStudio
                    ? "Genesis Studio is required and will be installed first, followed by " + manifest.Name + ". Both are included in this download."
                    : "Add " + manifest.Name + " to Genesis Studio. Your existing tools and saved work are kept.";
            // The label reflects three cases: Studio will also be installed, the package is new,
            // or the package already exists and will be replaced.
            install.Content = requiresStudio ? "Install Studio and " + manifest.Name : store.Find(manifest.Id) is null ? "Install " + manifest.Name : "Update / reinstall " + manifest.Name;
            // The returned process is disposed by using. The launch checkbox is hidden when Studio
            // already runs, because InstallAsync then activates that instance instead of
            // launching.
            using var running = FindRunningStudio();
            launchAfter.Visibility = running is null ? Visibility.Visible : Visibility.Collapsed;
            install.IsEnabled = true;
            status.Text = "Version " + manifest.Version + " • Ready to install";
            install.Focus();
        }
        catch (Exception error)
        {
            heading.Text = "Unable to prepare installation";
            status.Text = error.Message;
        }
        finally { busy = false; progress.Visibility = Visibility.Collapsed; }
    }

    /// <summary>
    /// A missing optional resource returns null despite the non-nullable type. FileMode.CreateNew
    /// throws if the target file already exists.
    /// </summary>
    string Extract(string resource, string filename, bool optional = false)
    {
        using var source = typeof(Program).Assembly.GetManifestResourceStream(resource);
        if (source is null)
        {
            if (optional) return null!;
            throw new InvalidDataException("The installer package is missing. Download the complete installer again.");
        }
        string path = Path.Combine(scratch!, filename);
        using var file = new FileStream(path, FileMode.CreateNew);
        source.CopyTo(file);
        return path;
    }

    async Task InstallAsync()
    {
        // This guard covers a second click during work and a failed preparation, where manifest or
        // archive was never set.
        if (busy || manifest is null || archive is null) return;
        busy = true;
        install.IsEnabled = false;
        open.IsEnabled = false;
        progress.Visibility = Visibility.Visible;
        status.Text = "Installing " + manifest.Name + "…";
        try
        {
            string studioShortcut = await Task.Run(() =>
            {
                string shortcut = "";
                // Studio's state is checked again against the store at install time rather than
                // reusing PrepareAsync's result.
                if (manifest.Id != PackageContract.StudioId && (store.Find(PackageContract.StudioId) is not { Error: null }))
                {
                    // Status updates from the worker thread must be marshalled back through the
                    // Dispatcher.
                    Dispatcher.Invoke(() => status.Text = "Installing Genesis Studio first (1 of 2)…");
                    // Studio is installed before the tool. If the tool install then fails, the
                    // Studio install stays in place, as the retry message states.
                    shortcut = SetupWindow.CreateStudioShortcut(store.Install(studioArchive ?? throw new InvalidDataException("Studio is missing from this download.")).EntryPoint);
                }
                Dispatcher.Invoke(() => status.Text = "Installing " + manifest.Name + "…");
                var installed = store.Install(archive!);
                // The text returned by the shortcut helper is appended to the final status
                // message. It stays empty when no Studio install happened.
                if (installed.Manifest.Id == PackageContract.StudioId) shortcut = SetupWindow.CreateStudioShortcut(installed.EntryPoint);
                return shortcut;
            });
            heading.Text = "Installation complete";
            status.Text = manifest.Name + " is installed. " + studioShortcut;
            install.Visibility = Visibility.Collapsed;
            using var running = FindRunningStudio();
            // A running Studio gets a refresh message and focus instead of a second launch.
            if (running is not null) ActivateStudio(running);
            // The install itself succeeded, so a Studio that cannot be opened is reported and
            // the window stays open without offering a retry.
            else if (launchAfter.IsChecked == true)
                try { OpenStudio(); }
                catch (InvalidOperationException error) { status.Text = error.Message; return; }
            // busy is cleared here, before Close, so the Closing handler lets the window close.
            busy = false;
            Close();
        }
        catch (Exception error)
        {
            // The install button is restored as a retry; the same archive paths are reused on the
            // next click.
            status.Text = "Installation did not complete. " + error.Message + "\nYou can retry. Any successfully installed Studio remains available; incomplete tools are not registered.";
            install.Visibility = Visibility.Visible;
            install.Content = "Retry installation";
            install.IsEnabled = true;
        }
        finally { busy = false; progress.Visibility = Visibility.Collapsed; }
    }

    /// <summary>
    /// Every failure, including an unusable Studio entry, is rethrown as InvalidOperationException
    /// with an "Installation succeeded" prefix. InstallAsync shows that message and keeps the
    /// window open.
    /// </summary>
    void OpenStudio()
    {
        try
        {
            var studio = store.Find(PackageContract.StudioId);
            if (studio is null || studio.Error is not null) throw new InvalidOperationException("Studio is unavailable. Run its installer again.");
            Process.Start(new ProcessStartInfo(studio.EntryPoint) { UseShellExecute = true });
            status.Text = "Studio was requested. Select your installed tool there.";
        }
        catch (Exception error)
        {
            throw new InvalidOperationException("Installation succeeded, but Studio could not be opened: " + error.Message, error);
        }
    }

    /// <summary>
    /// Candidates are found by executable name, then matched on full path, ignoring case. Processes
    /// whose module cannot be read are skipped. Non-matching processes are disposed, and the
    /// matching one is returned for the caller to dispose.
    /// </summary>
    Process? FindRunningStudio()
    {
        var studio = store.Find(PackageContract.StudioId);
        if (studio is null || studio.Error is not null) return null;
        foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(studio.EntryPoint)))
        {
            try { if (string.Equals(process.MainModule?.FileName, studio.EntryPoint, StringComparison.OrdinalIgnoreCase)) return process; }
            catch (System.ComponentModel.Win32Exception) { }
            catch (InvalidOperationException) { }
            process.Dispose();
        }
        return null;
    }

    /// <summary>
    /// Nothing happens when the process has no main window. The message id comes from
    /// RegisterWindowMessage, so any process registering the same string gets the same id.
    /// </summary>
    static void ActivateStudio(Process process)
    {
        process.Refresh();
        var window = process.MainWindowHandle;
        if (window == IntPtr.Zero) return;
        const int SW_RESTORE = 9;
        PostMessage(window, RegisterWindowMessage("Genesis.Studio.RefreshTools.v1"), IntPtr.Zero, IntPtr.Zero);
        ShowWindow(window, SW_RESTORE);
        SetForegroundWindow(window);
    }

    /// <summary>
    /// Deletion failures are swallowed, so a locked scratch folder is simply left behind in the
    /// temp directory.
    /// </summary>
    void Cleanup()
    {
        if (scratch is null) return;
        try { Directory.Delete(scratch, true); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
