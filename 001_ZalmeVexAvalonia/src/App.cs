using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using Serilog;

namespace ZalmeVex.Avalonia;

public sealed class App : Application
{
    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        RequestedThemeVariant = ThemeVariant.Light;
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // A click handler that throws must not kill the cashier's screen: log, keep going.
        Dispatcher.UIThread.UnhandledException += (sender, e) =>
        {
            // Marked handled first so the UI thread keeps running whatever the logging or dialog
            // below does.
            e.Handled = true;
            // InvalidOperationException counts as a refused operation; ObjectDisposedException
            // derives from it but is treated as a real error.
            var expected = e.Exception is InvalidOperationException and not ObjectDisposedException;
            if (expected) Log.Warning(e.Exception, "Refused"); else Log.Error(e.Exception, "Unhandled exception");
            // When the mask layer takes the message, no dialog is shown.
            if (Screens.MasterMaskLayer.Swallow(e.Exception.Message)) return;
            // The same exception again while its dialog is still open is not shown a second time.
            if (DialogLayerShowing(e.Exception)) return;
            // A refused operation is shown with its own message only.
            var text = expected ? e.Exception.Message : "Настана грешка:\n\n" + e.Exception.Message;
            ZalmeVex.Avalonia.Dialogs.DialogLayer.Current?.ShowAsync<string>(new ZalmeVex.Avalonia.Dialogs.MessageDialog(text));
        };

        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Log.Fatal(e.ExceptionObject as Exception, "Unhandled exception (process ends)");

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // The argument after --shot is handed to the main window.
            var args = desktop.Args ?? [];
            // The argument after --shot goes to the window; when --shot is last, null is passed.
            var at = Array.IndexOf(args, "--shot");
            desktop.MainWindow = new MainWindow(
                Program.Host.Services, at >= 0 && at + 1 < args.Length ? args[at + 1] : null);
        }

        base.OnFrameworkInitializationCompleted();
    }

    private static string _shown;

    /// True while a dialog is open and that is the same exception again: the layer is then already
    /// reporting it.
    private static bool DialogLayerShowing(Exception exception)
    {
        // The type together with the message identifies a repeat; the same type with another
        // message is shown again.
        var key = exception.GetType().FullName + ":" + exception.Message;
        if (_shown == key && ZalmeVex.Avalonia.Dialogs.DialogLayer.Current is { IsOpen: true })
            return true;
        _shown = key;
        return false;
    }
}
