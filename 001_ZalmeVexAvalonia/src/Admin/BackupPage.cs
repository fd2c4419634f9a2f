/*
 * Opens the backup settings page from the admin "backup" entry and shows the restore page, with
 * the actual backup work handled by BackupRules. BackupPage builds a form for the daily hour,
 * target folder, Stratus upload and number of copies to keep, alongside a list of existing copies.
 * Each time the page is attached to the visual tree, it refills every field from
 * BackupRules.LoadAsync. Saving and "copy now" hand control back to BackupRules and reload only
 * when it reports success. A picked folder's FileChoice handle stays held until it is replaced or
 * the page closes.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Avalonia.Dialogs;
using ZalmeVex.Avalonia.Screens;
using ZalmeVex.Core.Ports;
using ZalmeVex.Data;
using ZalmeVex.Till;

namespace ZalmeVex.Avalonia.Admin;

public static class BackupEntry
{
    /// <summary>
    /// BackupWorker is resolved with GetService, so it may be null where it is not registered,
    /// while the other three services throw if missing.
    /// </summary>
    [AdminEntry("backup")]
    public static Task OpenAsync(AdminContext context) => DialogLayer.Current.ShowAsync<string>(new BackupPage(
        new BackupRules(context.Services.GetRequiredService<DatabaseBackup>(),
            context.Services.GetRequiredService<ISettingsStore>(),
            context.Services.GetRequiredService<IClock>(),
            context.Services.GetService<BackupWorker>()),
        context.Dialogs));

    /// <summary>
    /// With no file given, this restores AppPaths.DatabaseFile; it returns true only when the page
    /// closes with "ok", and any other result, including null, gives false.
    /// </summary>
    public static async Task<bool> RestoreAsync(ITillDialogs dialogs, string? databaseFile = null) =>
        await DialogLayer.Current.ShowAsync<string>(new RestorePage(databaseFile ?? AppPaths.DatabaseFile, dialogs)) == "ok";
}

/// <summary>Backup of the whole database — when it is taken, where the copies go, and the copies waiting.</summary>
public sealed class BackupPage : PageDialog
{
    private readonly BackupRules _rules;
    private readonly ITillDialogs _dialogs;
    private readonly Border _state;
    private readonly TextBox _hour;
    private readonly TextBox _folder;
    private readonly CheckBox _stratus;
    private readonly NumericUpDown _keep;
    private readonly CatalogueList _list;
    /// <summary>
    /// The folder picked last, kept open until another is picked or the page closes.
    /// </summary>
    private FileChoice? _held;

    public BackupPage(BackupRules rules, ITillDialogs dialogs) : base("Резервна копија на базата", 960, 640)
    {
        _rules = rules;
        _dialogs = dialogs;

        _state = SystemTabUi.Band(SystemTabUi.Line());
        _hour = SystemTabUi.Box("на пр. 04:00 — празно = само по Z");
        _folder = SystemTabUi.Box(@"D:\galreRo-backup или USB");
        _stratus = SystemTabUi.Check("Испраќај во Stratus");
        // Allows 1 to 365 copies, and the "0" format shows whole numbers only.
        _keep = new NumericUpDown
        {
            Minimum = 1, Maximum = 365, FormatString = "0", Width = 140, Height = 42,
            FontSize = 15, HorizontalAlignment = HorizontalAlignment.Left,
        };

        var pick = SystemTabUi.Button("Избери…", TapKind.Normal, 112, 44);
        pick.Click += async (_, _) => await PickFolderAsync();
        var place = new DockPanel();
        // The button is docked right and added before the text box, so the box fills the remaining
        // width.
        DockPanel.SetDock(pick, Dock.Right);
        pick.Margin = new Thickness(8, 0, 0, 0);
        place.Children.Add(pick);
        place.Children.Add(_folder);

        var settings = new StackPanel { Spacing = 4 };
        settings.Children.Add(SystemTabUi.Field("Секој ден во", _hour, 170));
        settings.Children.Add(SystemTabUi.Field("Папка или USB", place, 170));
        settings.Children.Add(SystemTabUi.Field(string.Empty, _stratus, 170));
        settings.Children.Add(SystemTabUi.Field("Чувај копии", _keep, 170));

        _list = CatalogueList.Of("150,110,*", ["Кога", "Причина", "Големина"]);
        var side = new DockPanel { Width = 400, Margin = new Thickness(16, 0, 0, 0) };
        var heading = SystemTabUi.Line("Копии на касата", 15);
        heading.FontWeight = FontWeight.Bold;
        heading.Margin = new Thickness(0, 0, 0, 6);
        DockPanel.SetDock(heading, Dock.Top);
        side.Children.Add(heading);
        side.Children.Add(_list);

        var split = new DockPanel();
        DockPanel.SetDock(side, Dock.Right);
        split.Children.Add(side);
        split.Children.Add(settings);

        var left = new StackPanel { Spacing = 2 };
        left.Children.Add(SystemTabUi.Hint(
            "Цела база — сметки, маси, поставки — по секој дневен извештај, по избран час и пред секоја "
            + "надградба; се чува тука на касата, и дополнително во папка или на USB и во Stratus. "
            + "Клучевите на касата не се во копијата (тие се на оваа машина)."));
        left.Children.Add(_state);

        var content = new DockPanel();
        DockPanel.SetDock(left, Dock.Bottom);
        content.Children.Add(left);
        split.Margin = new Thickness(0, 8, 0, 0);
        content.Children.Add(split);
        Body = content;

        var now = SystemTabUi.Button("Направи копија сега", TapKind.Primary, 220, 56);
        // Reloads only when NowAsync returns true, so the list picks up the new copy.
        now.Click += async (_, _) => { if (await _rules.NowAsync(this, _dialogs)) await LoadAsync(); };
        var check = SystemTabUi.Button("Провери ја избраната", TapKind.Normal, 220, 56);
        // When no row is selected or its tag is not a BackupFile, null is passed on to CheckAsync.
        check.Click += async (_, _) => await BackupRules.CheckAsync(this, _dialogs, _list.SelectedTag as BackupFile);
        SetFooter(SystemTabUi.Buttons(now, check));

        AddButton("Зачувај", SaveAsync);
        AttachedToVisualTree += async (_, _) => await LoadAsync();
        Closed += LetGo;
    }

    private async Task LoadAsync()
    {
        // Overwrites any unsaved edits in the fields.
        var shown = await _rules.LoadAsync();
        _hour.Text = shown.Hour;
        _folder.Text = shown.Folder;
        _stratus.IsChecked = shown.ToStratus;
        // When Stratus is not possible, the box is disabled and its label says why, but IsChecked
        // still mirrors the stored setting.
        _stratus.IsEnabled = shown.StratusPossible;
        _stratus.Content = shown.StratusPossible
            ? "Испраќај во Stratus"
            : "Испраќај во Stratus (само на каса со Stratus)";
        _keep.Value = shown.Keep;
        // Each row's tag is the copy itself, which the check button reads back; the date uses the
        // invariant culture, so it looks the same on every machine.
        _list.SetRows(shown.Copies.Select(copy => new CatalogueRow(copy,
        [
            copy.WrittenAt.ToString("d.M.yyyy HH:mm", CultureInfo.InvariantCulture),
            BackupRules.ReasonText(copy.Reason),
            BackupRules.Megabytes(copy.Size),
        ])));
        // Problem shows red, Warning the warning colour, and any other tone green.
        SystemTabUi.Say(_state, shown.State, shown.Tone switch
        {
            BackupTone.Problem => Ui.Red,
            BackupTone.Warning => SystemTabUi.Warning,
            _ => Ui.Green,
        });
    }

    private async Task SaveAsync()
    {
        // Null texts become empty strings, an indeterminate checkbox counts as off, and an empty
        // keep value becomes 1; the decimal is cast to int, so 7.9 would become 7.
        if (await _rules.SaveAsync(this, _dialogs, _hour.Text ?? string.Empty, _folder.Text ?? string.Empty,
                _stratus.IsChecked == true, (int)(_keep.Value ?? 1))) await LoadAsync();
    }

    /// <summary>Lets the backup folder, or the pen drive it is on, be chosen rather than typed.</summary>
    private async Task PickFolderAsync()
    {
        var chosen = await FileChooser.PickFolderAsync("Папка или USB за резервни копии", null);
        // Null means the chooser was cancelled, and the current choice and text stay as they are.
        if (chosen is null) return;
        var previous = _held;
        // The previous handle is released before the new one takes its place, so only one is held
        // at a time.
        if (previous is not null) await previous.DisposeAsync();
        _held = chosen;
        _folder.Text = chosen.Path;
    }

    /// <summary>On close, lets go of the chosen folder's handle.</summary>
    private void LetGo()
    {
        // Takes the handle and clears the field in one step, so a repeated close finds null and
        // does not dispose twice; disposal is started but not awaited.
        var held = Interlocked.Exchange(ref _held, null);
        if (held is not null) held.DisposeAsync().AsTask();
    }
}
