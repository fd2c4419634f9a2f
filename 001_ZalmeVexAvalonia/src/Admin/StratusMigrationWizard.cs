/*
 * Runs a step-by-step move of older products and codes into Stratus. When the dialog joins the
 * visual tree it syncs master data, asks the migration for a plan and turns that plan into steps.
 * Index -1 is the intro page, and each later index shows one step as a four-column table. In that
 * table a combo box per item writes the chosen action straight back into the item. On the last
 * step, Next asks for confirmation, runs the migration with live progress text, records the state
 * "done" and replaces the table with the report. The `_running` and `_finished` flags lock
 * navigation, the close button and keys during and after the run.
 */
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Avalonia.Dialogs;
using ZalmeVex.Stratus;
using ZalmeVex.Till;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace ZalmeVex.Avalonia.Admin;

/// <summary>
/// Пренос на стари производи и шифри во Stratus: кратки чекори, чекор по чекор.
/// </summary>
public sealed class StratusMigrationWizard : PageDialog
{
    private readonly CatalogueMigration _migration;
    private readonly MasterDataSync _sync;
    private readonly ITillDialogs _dialogs;

    private readonly Grid _table;
    private readonly ScrollViewer _introView;
    private readonly Border _tableView;

    private readonly TextBlock _hint = SystemTabUi.Hint(string.Empty, 15);
    private readonly TextBlock _intro = SystemTabUi.Line(string.Empty, 16);
    private readonly StackPanel _rows = new();
    private readonly ContentControl _content = new();
    private readonly Tap _back;
    private readonly Tap _next;

    /// <summary>
    /// Stays null until the sync and the planning succeed, and both Go and NextAsync do nothing
    /// while it is null.
    /// </summary>
    private MigrationPlan? _plan;
    private List<MigrationStep> _steps = new();
    /// <summary>
    /// A value of -1 means the intro page; 0 up to `_steps.Count - 1` are the steps.
    /// </summary>
    private int _stepIndex = -1;
    /// <summary>
    /// True only while RunAsync is in flight, which also makes OnKey swallow every key.
    /// </summary>
    private bool _running;
    /// <summary>
    /// Set after a successful run so that any later Go call, such as one from Back, does nothing.
    /// </summary>
    private bool _finished;

    public StratusMigrationWizard(CatalogueMigration migration, MasterDataSync sync, ITillDialogs dialogs) : base("Префрли во Stratus", 1040, 680)
    {
        _migration = migration;
        _sync = sync;
        _dialogs = dialogs;

        _back = new Tap("Назад", null, TapKind.Neutral, null, 16) { Width = 170, Height = 56, HorizontalAlignment = HorizontalAlignment.Left };
        // Back from step 0 asks for -1, which returns to the intro; Go clamps any lower value.
        _back.Click += (_, _) => Go(_stepIndex - 1);
        SetFooter(_back);
        _next = AddButton("Продолжи", NextAsync, TapKind.Primary, 260);

        // These column weights must match the row grids built in Fill, or the headers will not
        // line up with the cells.
        Grid header = new() { ColumnDefinitions = new ColumnDefinitions("34*,10*,24*,32*"), MinHeight = 40, Margin = new Thickness(10, 0) };
        string[] columns = { "Направено на касата", "", "Што да се направи", "Што има Stratus" };
        for (int i = 0; i < columns.Length; i++)
        {
            var text = Ui.Text(columns[i], 14, Ui.Muted, FontWeight.Bold);
            Grid.SetColumn(text, i);
            header.Children.Add(text);
        }
        // The header row takes its own height and the rows scroll in the remaining space, so the
        // header stays fixed.
        _table = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        Border head = new() { Background = Ui.Face, BorderBrush = Ui.Line, BorderThickness = new Thickness(0, 0, 0, 1), Child = header };
        _table.Children.Add(head);
        ScrollViewer rows = new() { Content = _rows };
        Grid.SetRow(rows, 1);
        _table.Children.Add(rows);

        DockPanel host = new();
        DockPanel.SetDock(_hint, Dock.Top);
        host.Children.Add(_hint);
        // As the last DockPanel child, the content fills everything below the docked hint.
        host.Children.Add(_content);
        Body = host;

        _intro.VerticalAlignment = VerticalAlignment.Top;
        _introView = SystemTabUi.Scroll(_intro);
        _tableView = new Border { BorderBrush = Ui.Line, BorderThickness = new Thickness(1), Child = _table };
        _content.Content = _introView;

        // The load runs each time the dialog is attached, not once per instance.
        AttachedToVisualTree += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Hiding Back and disabling Next here keeps the user from navigating while the sync runs.
        SetBusy("Се вчитува од Stratus …");
        try
        {
            // Планот ја зема тековната состојба на Stratus, па прво се пренесува таа.
            await _sync.RunAsync();
        }
        catch (Exception error)
        {
            // If the sync fails, the dialog stays on the intro with the error and offers no way
            // forward.
            _intro.Text = MigrationWizardSteps.NoConnection(error.Message);
            _back.IsVisible = false;
            _next.Enabled = false;
            return;
        }

        _plan = await _migration.PlanAsync();
        _steps = MigrationWizardSteps.Steps(_plan);
        _back.IsVisible = true;
        // An empty plan leaves only the message, and Go is never called.
        if (_plan.Count == 0) { _intro.Text = MigrationWizardSteps.NothingToMove; _next.Enabled = false; return; }
        _intro.Text = MigrationWizardSteps.Intro(_plan);
        // Go(-1) puts the intro back and enables Next with the label "Започни".
        Go(-1);
    }

    private void SetBusy(string text)
    {
        _intro.Text = text;
        _content.Content = _introView;
        _next.Enabled = false;
        _back.IsVisible = false;
    }

    private void Go(int index)
    {
        if (_plan is null || _finished) return;
        // With 3 steps, Go(5) gives 2 and Go(-3) gives -1; with no steps the range collapses to
        // -1.
        _stepIndex = Math.Clamp(index, -1, _steps.Count - 1);
        bool first = _stepIndex < 0;
        _hint.IsVisible = !first;
        _back.IsVisible = !first;
        _next.Enabled = true;

        if (first)
        {
            Title = "Префрли во Stratus";
            _hint.Text = string.Empty;
            _next.Label = "Започни";
            _content.Content = _introView;
            return;
        }
        MigrationStep step = _steps[_stepIndex];
        Title = MigrationWizardSteps.StepTitle(step, _stepIndex, _steps.Count);
        _hint.Text = step.Hint;
        // NextAsync uses the same last-step test to decide between advancing and running the
        // migration.
        _next.Label = _stepIndex == _steps.Count - 1 ? "Префрли" : "Продолжи";
        // The table is rebuilt on every visit, and each combo starts from the item's current
        // Action.
        Fill(step.Items(_plan));
        _content.Content = _tableView;
    }

    private void Fill(IReadOnlyList<MigrationItem> items)
    {
        _rows.Children.Clear();
        foreach (MigrationItem item in items)
        {
            Grid row = new() { ColumnDefinitions = new ColumnDefinitions("34*,10*,24*,32*"), MinHeight = 52, Margin = new Thickness(10, 0) };
            var name = Ui.Text(item.Title, 15, null, FontWeight.Normal);
            name.TextTrimming = TextTrimming.CharacterEllipsis;
            var detail = Ui.Text(item.Detail, 14, Ui.Muted, FontWeight.Normal);
            detail.TextTrimming = TextTrimming.CharacterEllipsis;
            ComboBox choice = new()
            {
                ItemsSource = MigrationWizardSteps.Choices(item),
                SelectedItem = MigrationWizardSteps.ToText(item.Action),
                FontSize = 15, MinHeight = 42, HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0),
            };
            // If the selected item is not a string, FromText receives null.
            choice.SelectionChanged += (_, _) => item.Action = MigrationWizardSteps.FromText(choice.SelectedItem as string);
            // Weak candidates are drawn in the warning colour.
            var candidate = Ui.Text(MigrationWizardSteps.Candidate(item), 14, MigrationWizardSteps.IsWeak(item) ? SystemTabUi.Warning : Ui.Ink, FontWeight.Normal);
            candidate.TextTrimming = TextTrimming.CharacterEllipsis;

            Control[] cells = { name, detail, choice, candidate };
            for (int col = 0; col < cells.Length; col++)
            {
                Grid.SetColumn(cells[col], col);
                row.Children.Add(cells[col]);
            }
            _rows.Children.Add(new Border
            {
                Child = row,
                BorderBrush = Ui.Brush("#E4E9EE"),
                BorderThickness = new Thickness(0, 0, 0, 1),
            });
        }
    }

    private async Task NextAsync()
    {
        // The check on `_running` stops a second run from starting while the first one is still
        // active.
        if (_plan is null || _running || !_next.Enabled) return;
        if (_stepIndex < _steps.Count - 1) { Go(_stepIndex + 1); return; }
        // If the user declines, the wizard stays on the last step with its choices unchanged.
        if (!await _dialogs.AskAsync(this, MigrationWizardSteps.Confirm(_plan), "Префрли")) return;

        _running = true;
        CloseButton.Enabled = false;
        SetBusy("Се префрла …");
        MigrationReport report;
        try
        {
            // Progress<T> posts to the context it was created on, so the text updates happen on
            // the UI thread.
            Progress<string> progress = new(text => _intro.Text = text);
            report = await _migration.RunAsync(_plan, progress);
            // The state is written only after RunAsync returns, and an exception from either call
            // lands in the catch.
            await _migration.SetStateAsync("done");
        }
        catch (Exception error)
        {
            // After a failure Next stays disabled and `_finished` stays false, so the intro shows
            // only the error.
            _running = false;
            _intro.Text = MigrationWizardSteps.Failed(error.Message);
            _next.Enabled = false;
            CloseButton.Enabled = true;
            return;
        }
        _running = false;
        _finished = true;
        CloseButton.Enabled = true;
        Title = "Готово";
        _hint.IsVisible = false;

        _content.Content = new Border
        {
            Background = Ui.Face,
            Padding = new Thickness(12),
            Child = SystemTabUi.Scroll(SystemTabUi.Line(MigrationWizardSteps.Result(report), 16)),
        };
        _back.IsVisible = false;
        _next.IsVisible = false;
    }

    /// <summary>
    /// While the migration runs, this returns true and skips the base key handling.
    /// </summary>
    public override bool OnKey(global::Avalonia.Input.Key key, global::Avalonia.Input.KeyModifiers modifiers = global::Avalonia.Input.KeyModifiers.None)
        => _running || base.OnKey(key, modifiers);
}
