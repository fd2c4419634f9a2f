/*
 * Runs the update flow for the till, one step at a time: each time the page is attached to the
 * visual tree it checks for a version, the download button then fetches it, and the install button
 * applies it. Control passes through three fields. LookAsync sets _available, DownloadAsync needs
 * it and sets _downloaded, and InstallAsync needs both. Before installing it asks WhyNotNowAsync
 * again and then asks the operator to confirm. After ApplyAsync the page either waits in place for
 * a background install or shuts down the desktop application.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Core.Application;
using ZalmeVex.Till;

namespace ZalmeVex.Avalonia.Admin;

/// <summary>
/// Software update page: shows the available version and its notes, downloads it and installs it,
/// and says why installing is not possible right now.
/// </summary>
public sealed class UpdatePage : Dialogs.PageDialog
{
    private readonly UpdateService _updates;
    private readonly ITillDialogs _dialogs;
    /// <summary>
    /// Main status line; every step replaces both its text and its colour.
    /// </summary>
    private readonly global::Avalonia.Controls.TextBlock _state = SystemTabUi.Line("Се проверува…", 18, null);
    private readonly global::Avalonia.Controls.TextBlock _notes = SystemTabUi.Line(string.Empty, 15, Ui.Muted);
    private readonly global::Avalonia.Controls.TextBlock _checked = SystemTabUi.Line(string.Empty, 15, Ui.Muted);
    /// <summary>
    /// Visible only while WhyNotNowAsync returns a reason that blocks installing.
    /// </summary>
    private readonly global::Avalonia.Controls.TextBlock _blocked = SystemTabUi.Line(string.Empty, 15, Ui.Brush("#E67E22"));
    private readonly global::Avalonia.Controls.ProgressBar _progress = new() { Minimum = 0, Maximum = 100, Height = 24, IsVisible = false };
    private readonly Tap _download;
    private readonly Tap _install;
    /// <summary>
    /// Null means no version is offered, so DownloadAsync does nothing.
    /// </summary>
    private UpdateManifest? _available;
    private string? _downloaded;
    /// <summary>
    /// Created only for a background install; cancelled when the page leaves the visual tree.
    /// </summary>
    private CancellationTokenSource? _waiting;

    public UpdatePage(UpdateService updates, ITillDialogs dialogs) : base("Ажурирање", 660, 460)
    {
        _updates = updates;
        _dialogs = dialogs;

        _download = AddButton("Преземи", DownloadAsync, TapKind.Primary, 270, null);
        _install = AddButton("Инсталирај и рестартирај", InstallAsync, TapKind.Success, 270, null);

        _state.FontWeight = global::Avalonia.Media.FontWeight.Bold;
        _blocked.FontWeight = global::Avalonia.Media.FontWeight.Bold;
        // Both buttons stay hidden until LookAsync finds a version; install also waits for a
        // successful download.
        _download.IsVisible = false;
        _install.IsVisible = false;

        var panel = new global::Avalonia.Controls.StackPanel { Spacing = 8, Margin = new global::Avalonia.Thickness(0, 0, 14, 0) };
        panel.Children.Add(SystemTabUi.Line(
            $"Оваа каса: {AppBuild.Label} ({UpdateService.Arch})", 15, Ui.Muted));
        panel.Children.Add(_state);
        panel.Children.Add(_notes);
        panel.Children.Add(_checked);
        panel.Children.Add(_blocked);
        panel.Children.Add(_progress);
        Body = SystemTabUi.Scroll(panel);
        // The check runs on every attach, so reopening the page asks again.
        AttachedToVisualTree += async (_, _) => await LookAsync();
        // Cancelling ends WaitForInstallAsync through OperationCanceledException, which that
        // method swallows.
        DetachedFromVisualTree += (_, _) => _waiting?.Cancel();
    }

    private async Task LookAsync()
    {
        var result = await _updates.CheckAsync();
        _available = result.Available;
        // The last answer is shown only when nothing was asked just now.
        _checked.Text = result.AskedNow ? string.Empty : UpdateWording.NotAsked(result.LastAnswer);
        _checked.IsVisible = !result.AskedNow;
        if (_available is null)
        {
            // With no version, AskedNow decides whether the till is reported current or the check
            // is reported impossible.
            _state.Text = result.AskedNow ? "Касата е ажурирана." : "Не може да се провери сега.";
            _state.Foreground = result.AskedNow ? Ui.Green : Ui.Brush("#E67E22");
            _download.IsVisible = _install.IsVisible = false;
            _notes.Text = string.Empty;
            return;
        }
        _state.Text = _available.Mandatory
            ? "Достапна е верзија " + _available.Version + " — задолжително ажурирање."
            : "Достапна е верзија " + _available.Version + ".";
        _state.Foreground = _available.Mandatory ? Ui.Red : Ui.Blue;
        _notes.Text = _available.Notes;
        _download.IsVisible = true;
        // Integer division: a Size of 5,767,168 shows 5 MB, and any size under 1,048,576 shows 0
        // MB. A Size of zero or less shows the bare label.
        _download.Label = _available.Size > 0
            ? $"Преземи ({_available.Size / 1024 / 1024} MB)" : "Преземи";
        _install.IsVisible = false;
        await ShowWhyNotAsync();
    }

    /// <summary>
    /// Why installing is not possible this minute.
    /// </summary>
    private async Task ShowWhyNotAsync()
    {
        var why = await _updates.WhyNotNowAsync();
        _blocked.Text = why ?? string.Empty;
        // A null reason hides the line, so nothing is shown as blocking.
        _blocked.IsVisible = why is not null;
    }

    private async Task DownloadAsync()
    {
        // The Enabled check stops a second tap from starting a parallel download.
        if (_available is null || !_download.Enabled) return;
        _download.Enabled = false; _progress.IsVisible = true; _progress.Value = 0;
        try
        {
            // Progress<int> reports through the context it was created on. Clamp keeps reported
            // values inside the bar's 0–100 range.
            var progress = new Progress<int>(percent => _progress.Value = Math.Clamp(percent, 0, 100));
            var (path, error) = await _updates.DownloadAsync(_available, progress);
            // A failed download falls back to a fixed text when no error is given. The finally
            // block still re-enables the button and hides the bar.
            if (path is null) { _state.Text = error ?? "Преземањето не успеа."; _state.Foreground = Ui.Red; return; }
            _downloaded = path;
            _state.Text = "Верзија " + _available.Version + " е преземена и проверена.";
            _state.Foreground = Ui.Green;
            _install.IsVisible = true;
            _download.IsVisible = false;
            // Asked again because the blocking reason may have changed while downloading.
            await ShowWhyNotAsync();
        }
        finally { _download.Enabled = true; _progress.IsVisible = false; }
    }

    private async Task InstallAsync()
    {
        if (_downloaded is null || _available is null || !_install.Enabled) return;

        // Checked at tap time, not from the shown line, since conditions can change after it was
        // drawn.
        var why = await _updates.WhyNotNowAsync();
        if (why is not null) { await _dialogs.InformAsync(this, why); return; }

        if (!await _dialogs.AskAsync(this,
                "Касата ќе се затвори и ќе се инсталира верзија " + _available.Version + "." +
                Environment.NewLine + Environment.NewLine + _updates.PermissionQuestion,
                yes: "Ажурирај", danger: true))
            return;

        // Disabled so repeated taps cannot apply the same file twice.
        _install.Enabled = false;
        try
        {
            // A false result means nothing was started. The page stays open and the operator can
            // try again.
            if (!await _updates.ApplyAsync(_downloaded))
            {
                _state.Text = "Ажурирањето не е стартувано. Дозволата е одбиена?";
                _state.Foreground = Ui.Red;
                return;
            }

            // In the background case the page stays open and waits. Otherwise, only a classic
            // desktop lifetime is shut down; any other lifetime leaves the app running.
            if (_updates.InstallsInBackground)
            {
                await WaitForInstallAsync(_available.Version);
                return;
            }
            if (global::Avalonia.Application.Current?.ApplicationLifetime is
                global::Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime c)
                c.Shutdown();
        }
        finally { _install.Enabled = true; }
    }

    /// <summary>
    /// Used where the installation runs in the background: shows that it is installing and
    /// restarts the till once it is ready, or reports that it failed.
    /// </summary>
    private async Task WaitForInstallAsync(string version)
    {
        _state.Text = "Се инсталира верзија " + version + ". Касата ќе се рестартира сама.";
        _state.Foreground = Ui.Blue;
        _install.IsVisible = false;
        _progress.IsVisible = true;
        _progress.IsIndeterminate = true;
        // This token is the one the detach handler cancels.
        _waiting = new CancellationTokenSource();

        try
        {
            var result = await _updates.WaitForInstallAsync(_waiting.Token);
            // Any result other than Done counts as a failure and the till stays on its
            // current version.
            if (result == UpdateInstallProgress.Done)
                TillRestart.Restart(false);
            else
            {
                _state.Text = "Инсталацијата не успеа. Касата продолжува со постојната верзија.";
                _state.Foreground = Ui.Red;
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            // Reset so a later determinate use of the bar shows real values.
            _progress.IsIndeterminate = false;
            _progress.IsVisible = false;
        }
    }
}
