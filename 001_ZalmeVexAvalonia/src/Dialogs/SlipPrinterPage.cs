/*
 * Lets the user choose, describe and test the slip printer. The page only shows things;
 * SlipPrinterSetup does the loading, saving, guessing and test printing. Once the page is in the
 * visual tree it loads the saved choice and the found targets. Picking a row fills the manual
 * field and may also fill model and width. Save, Test and the no-printer button each hand the
 * field texts (or the page) to the setup and show the returned message on the state line. List
 * rows are tagged by their index, so the list and _setup.Targets must stay in the same order.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ZalmeVex.Avalonia.Admin;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Ports;
using ZalmeVex.Till;

namespace ZalmeVex.Avalonia.Dialogs;

/// <summary>
/// Печатач на сметки. Печатачите и сериските (COM) портови се во еден список,
/// со рачен внес, модел, ширина и брзина; тест печатење веднаш.
/// </summary>
public sealed class SlipPrinterPage : PageDialog
{
    private readonly SlipPrinterSetup _setup;

    /// <summary>
    /// A single star-width column with an empty header; its rows are filled in LoadAsync.
    /// </summary>
    private readonly CatalogueList _targets = CatalogueList.Of("*", [string.Empty]);   // наоѓања: принтери + сериски (COM) портови
    private readonly TextBox _manual = DevicesUi.Field();
    private readonly ComboBox _profile = new() { IsEditable = true, Width = 300, Height = 46, FontSize = 17, VerticalContentAlignment = VerticalAlignment.Center };
    private readonly TextBox _columns = DevicesUi.Field(width: 140);
    private readonly TextBox _baud = DevicesUi.Field(width: 140);
    private readonly TextBlock _state = DevicesUi.StateLine();
    private readonly Tap _test;

    public SlipPrinterPage(IServiceProvider services)
        : base("Печатач на маркери (POS принтер)", 760, 720)
    {
        _setup = new SlipPrinterSetup(
            services.GetRequiredService<Core.Ports.ISettingsStore>(),
            services.GetRequiredService<global::ZalmeVex.Printing.SlipService>(),
            services.GetRequiredService<ITillDialogs>(),
            services.GetService<ILoggerFactory>());
        // The model box is editable, so a name that is not in Profiles can still be typed and
        // saved.
        _profile.ItemsSource = SlipPrinterSetup.Profiles;
        // This is only a default until LoadAsync replaces it with the saved value.
        _baud.Text = "9600";
        _targets.Height = 190;
        // Only the selected index is passed on; ChooseFromList looks it up in _setup.Targets.
        _targets.SelectionChanged += () => ChooseFromList(_targets.SelectedIndex);

        var body = new StackPanel { Spacing = 8 };
        body.Children.Add(DevicesUi.Label("Изберете печатач или сериски порт"));
        body.Children.Add(_targets);
        body.Children.Add(DevicesUi.Captioned("…или внесете рачно (мрежен печатач: 10.0.0.50:9100)", _manual));
        body.Children.Add(DevicesUi.Row(20,
            DevicesUi.Captioned("Модел", _profile),
            DevicesUi.Captioned("Ширина (знаци)", _columns),
            DevicesUi.Captioned("Брзина (сериски)", _baud)));
        body.Children.Add(_state);
        _test = DevicesUi.Button("Тест печатење", TestAsync, width: 200);
        body.Children.Add(DevicesUi.Row(10, _test, DevicesUi.Button("Без печатач", NoneAsync, width: 200)));

        Body = new ScrollViewer { Content = body };
        AddButton("Зачувај", SaveAsync, TapKind.Ok);
        // Loading is posted to the UI thread and repeats each time the page is attached again.
        AttachedToVisualTree += (_, _) => Dispatcher.UIThread.Post(async () => await LoadAsync());
    }

    private async Task LoadAsync()
    {
        var (current, selected) = await _setup.LoadAsync();
        // Each row's tag is its position i in _setup.Targets, which lets a list index map back to
        // its target.
        _targets.SetRows(_setup.Targets.Select((t, i) => new CatalogueRow(i, new[] { t.ToString() })));
        _manual.Text = current.Target;
        _profile.Text = current.Profile;
        _columns.Text = current.Columns;
        _baud.Text = current.Baud;
        // A negative index leaves the list with nothing selected, and the saved target still shows
        // in the manual field.
        if (selected >= 0) _targets.Select(selected);
        DevicesUi.Show(_state, _setup.State());
    }

    private void ChooseFromList(int index)
    {
        // Ignores -1 (no selection, as after Select(-1) in NoneAsync) and any index past the end
        // of the target list.
        if (index < 0 || index >= _setup.Targets.Count) return;
        var target = _setup.Targets[index];
        _manual.Text = target.Target;
        // The current width text is passed along. Each guessed value overwrites its field only
        // when it is not null, so a value that cannot be guessed keeps what was typed.
        var (profile, columns) = SlipPrinterSetup.Guess(target, _columns.Text ?? string.Empty);
        if (profile != null) _profile.Text = profile;
        if (columns != null) _columns.Text = columns;
    }

    private async Task SaveAsync()
    {
        // Null texts become empty strings, and the list index goes along with the typed choice.
        var message = await _setup.SaveAsync(new SlipPrinterChoice(_manual.Text ?? string.Empty,
            _profile.Text ?? string.Empty, _columns.Text ?? string.Empty, _baud.Text ?? string.Empty), _targets.SelectedIndex);
        DevicesUi.Show(_state, message);
    }

    private async Task NoneAsync()
    {
        // The page itself is passed to the setup; the manual field and the list selection are
        // cleared only when a message comes back.
        var message = await _setup.NoneAsync(this);
        if (!message.HasValue) return;                          // одбиено потврдување
        _manual.Text = string.Empty;
        _targets.Select(-1);
        DevicesUi.Show(_state, message.Value);
    }

    private async Task TestAsync()
    {
        // Disabled while the test runs so it cannot be started twice; the finally block re-enables
        // it even when the test throws.
        _test.Enabled = false;
        try { DevicesUi.Show(_state, await _setup.TestAsync()); }
        finally { _test.Enabled = true; }
    }
}
