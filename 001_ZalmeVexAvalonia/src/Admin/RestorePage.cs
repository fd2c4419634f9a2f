/*
 * A dialog for restoring the till's database from a backup, taken either from a file or USB, or
 * from a copy listed on a Stratus server. The page only gathers input and shows results, and hands
 * listing and restoring to RestoreRules. Picking a file holds the chosen file open until a later
 * pick or the dialog's closing disposes it. Choosing a listed copy empties the file box. The
 * restore button passes the file text, the chosen copy, the address and the key, and closes the
 * dialog with "ok" once the restore reports success.
 */
using Avalonia;
using Avalonia.Controls;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Avalonia.Dialogs;
using ZalmeVex.Data;
using ZalmeVex.Till;
using ZalmeVex.Stratus;

namespace ZalmeVex.Avalonia.Admin;

/// <summary>Враќање од резервна копија: од датотека или USB, или од Stratus.</summary>
/// <remarks>
/// Само покажува и прашува; проверките и самото враќање се во <see cref="RestoreRules"/>.
/// </remarks>
public sealed class RestorePage : PageDialog
{
    private readonly RestoreRules _rules;
    /// <summary>
    /// The picked file stays held so its path stays usable until a new pick replaces it or the
    /// dialog closes.
    /// </summary>
    private FileChoice? _held;
    private readonly TextBox _file = SystemTabUi.Box("zalmevex-20261012-000412-z.db или .db.gz", double.NaN);
    private readonly TextBox _url = SystemTabUi.Box("https://cloud.example", double.NaN);
    private readonly TextBox _key = SystemTabUi.Box("API клучот на касата од Stratus", double.NaN);
    private readonly CatalogueList _list = CatalogueList.Of("160,*,90", new[] { "Каса", "Копија", "Големина" });
    private readonly TextBlock _found = SystemTabUi.Line(string.Empty, 14, Ui.Muted);

    public RestorePage(string databaseFile, ITillDialogs dialogs)
        : base("Врати од резервна копија", 920, 700)
    {
        _rules = new RestoreRules(databaseFile, dialogs);
        CloseButton.Label = "Откажи";

        Tap pick = SystemTabUi.Button("Избери…", width: 150);
        pick.Click += async (_, _) =>
        {
            await PickFileAsync();
        };

        Tap list = SystemTabUi.Button("Листа", width: 150);
        list.Click += async (_, _) => { await ListAsync(); };

        _list.SelectionChanged += () =>
        {
            // A null tag leaves the box alone; SetRows raises this with nothing chosen, so listing
            // copies does not clear a typed path.
            if (_list.SelectedTag is not null) _file.Text = string.Empty;
        };

        _list.Height = 170;

        StackPanel from = new() { Spacing = 4, Margin = new Thickness(0, 0, 14, 0) };
        from.Children.Add(SystemTabUi.Heading("Од датотека или USB"));
        from.Children.Add(SystemTabUi.Field("Датотека", WithButton(_file, pick), 150));
        from.Children.Add(SystemTabUi.Heading("Или од Stratus"));
        from.Children.Add(SystemTabUi.Field("Адреса", _url, 150));
        from.Children.Add(SystemTabUi.Field("Клуч на касата", WithButton(_key, list), 150));
        from.Children.Add(SystemTabUi.Field(string.Empty, _list, 150));
        from.Children.Add(SystemTabUi.Field(string.Empty, _found, 150));

        Border warning = new()
        {
            Background = Ui.Brush("#FFEBEE"),
            Padding = new Thickness(14, 8),
            Margin = new Thickness(0, 8, 14, 0),
            Child = SystemTabUi.Line(
                "Оваа каса ќе продолжи со базата од копијата. Клучевите, фискалниот апарат и печатачите "
                + "се поставуваат одново; со Stratus, касата потоа ги зема сметките направени по копијата.",
                14, Ui.Brush("#B71C1C")),
        };

        DockPanel panel = new();
        DockPanel.SetDock(warning, Dock.Bottom);
        panel.Children.Add(warning);
        panel.Children.Add(SystemTabUi.Scroll(from));

        Body = panel;

        AddButton("Провери и врати", RestoreAsync, TapKind.Primary, 220);
        Closed += LetGo;
    }

    private static DockPanel WithButton(Control box, Control button)
    {
        DockPanel panel = new();
        DockPanel.SetDock(button, Dock.Right);
        button.Margin = new Thickness(8, 0, 0, 0);
        panel.Children.Add(button);
        panel.Children.Add(box);
        return panel;
    }

    private async Task PickFileAsync()
    {
        FileChoice? file = await FileChooser.OpenFileAsync(
            "Резервна копија", FileKind.Backups, [FileChooser.Folder("Резервни копии на касата", AppPaths.BackupFolder)]);
        if (file is null) return;

        // The old choice is disposed only after a new file is picked, so cancelling the chooser
        // keeps the previous file and path.
        FileChoice? old = _held;
        if (old is not null) await old.DisposeAsync();
        _held = file;
        _file.Text = file.Path;
    }

    private void LetGo()
    {
        // Exchange takes the file and clears the field in one step, so a second call finds null
        // and disposes nothing twice; the disposal runs unawaited because this handler is
        // synchronous.
        FileChoice? held = Interlocked.Exchange(ref _held, null);
        if (held is not null) _ = held.DisposeAsync().AsTask();
    }

    private async Task ListAsync()
    {
        StratusClient? client = await _rules.ClientAsync(this, _url.Text ?? string.Empty, _key.Text ?? string.Empty);
        // With no client, the search status and the earlier rows stay as they were.
        if (client is null) return;

        _found.Text = "Се бара…";
        (IReadOnlyList<StratusBackupInfo> copies, string status) =
            await RestoreRules.ListAsync(client);
        // Each row's tag is the backup info itself, which RestoreAsync reads back through
        // SelectedTag; a copy with an empty till name shows its id instead, e.g. PosId 3 gives
        // "каса 3".
        _list.SetRows(copies.Select(copy => new CatalogueRow(
            copy,
            new[] { copy.PosName.Length > 0 ? copy.PosName : $"каса {copy.PosId}", copy.Name, BackupRules.Megabytes(copy.Size) })));
        _found.Text = status;
    }

    private async Task RestoreAsync()
    {
        // A false result leaves the dialog open, with any status the rules reported shown under
        // the list.
        if (await _rules.RestoreAsync(
            this,
            _file.Text ?? string.Empty,
            _list.SelectedTag as StratusBackupInfo,
            _url.Text ?? string.Empty,
            _key.Text ?? string.Empty,
            status =>
            {
                _found.Text = status;
            })) Close("ok");
    }
}
