/*
 * Lets only one Asset Generator instance run per Windows session by holding a named mutex from
 * startup until exit; a second instance shows a notice and shuts down before creating its window.
 */
namespace Genesis.AssetAuthoring.Studio;

using System.Threading;
using System.Windows;

public partial class App : Application
{
    private const string InstanceMutexName = @"Local\Genesis.AssetStudio.SingleInstance";
    private Mutex? instanceMutex;
    private bool ownsInstanceMutex;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // createdNew comes back false when another process already created the mutex, and in that
        // case this thread does not own it.
        instanceMutex = new Mutex(true, InstanceMutexName, out ownsInstanceMutex);
        if (!ownsInstanceMutex)
        {
            MessageBox.Show(
                "Genesis Asset Generator is already open. Close the existing window before starting it again.",
                "Genesis Asset Generator",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            Shutdown();
            return;
        }

        MainWindow = new MainWindow();
        MainWindow.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // ReleaseMutex throws when the calling thread does not own the mutex, so a second instance
        // only disposes its handle.
        if (ownsInstanceMutex)
        {
            instanceMutex?.ReleaseMutex();
        }

        instanceMutex?.Dispose();
        base.OnExit(e);
    }
}
