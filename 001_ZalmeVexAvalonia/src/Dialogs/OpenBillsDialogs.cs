/*
 * Three Avalonia dialogs for a till's open bills. OpenBillsDialog gets the bills from
 * OpenBillActions and shows them in a table. Every open, transfer and merge check and change also
 * goes through that actions object, and the list reloads after a transfer or merge succeeds. A
 * merge first shows an OpenBillPickerDialog, built from the actions' merge targets and waiter
 * names, to choose the bill that receives the selected one. Closing a dialog with a bill hands
 * that bill to the caller, and closing with null means nothing was chosen. BillDetailsDialog shows
 * one prepared BillDetails read-only.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Ports;
using ZalmeVex.Till;
using Microsoft.Extensions.DependencyInjection;

namespace ZalmeVex.Avalonia.Dialogs;

/// <summary>The store's open bills — touch-sized, Отвори/Пренеси/Спои.</summary>
public sealed class OpenBillsDialog : Dialog<OpenDocumentInfo>
{
    /// <summary>
    /// Row ink for bills the actions report as not belonging to the current user. The user's own
    /// bills pass null and keep the table's default ink.
    /// </summary>
    private static readonly IBrush Others = Ui.Brush("#788694");
    private readonly OpenBillActions _actions;
    /// <summary>
    /// The third column argument is the same Right flag named in BillDetailsDialog, so only the
    /// order count and the amount are right-aligned.
    /// </summary>
    private readonly ServiceTable<OpenDocumentInfo> _list = new(
        [new ServiceColumn("Маса"), new ServiceColumn("Келнер", 160), new ServiceColumn("Отворена", 130),
            new ServiceColumn("Нарачки", 100, true), new ServiceColumn("Износ", 120, true)],
        46, 16);
    private readonly Tap _open = new("Отвори", null, TapKind.Primary) { Width = 170, Height = 60 };
    private readonly Tap _transfer = new("Пренеси") { Width = 170, Height = 60 };
    private readonly Tap _merge = new("Спои") { Width = 170, Height = 60 };
    /// <summary>
    /// Only RunAsync sets this flag, so it serialises transfer and merge. Отвори does not pass
    /// through it and is not blocked by it.
    /// </summary>
    private bool _busy;

    public OpenBillsDialog(IServiceProvider services, UserInfo user) : base(width: 780)
    {
        // A single actions object, built from the services, the till dialogs and the user, does
        // the loading, the permission checks and the changes.
        _actions = new OpenBillActions(services, services.GetRequiredService<ITillDialogs>(), user);
        Height = BillListFrame.FitHeight(600);

        var close = new Tap("Затвори", "Esc") { Width = 160, Height = 60 };
        close.Click += (_, _) => Close(null);
        _open.Click += (_, _) => OpenSelected();
        // The returned task is discarded rather than awaited. RunAsync's busy flag is what stops a
        // second tap from starting another run.
        _transfer.Click += (_, _) => _ = RunAsync(TransferAsync);
        _merge.Click += (_, _) => _ = RunAsync(MergeAsync);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Margin = new Thickness(0, 10, 0, 0),
            Children = { _open, _transfer, _merge, close },
        };
        var hint = new TextBlock
        {
            Text = "„Спои“ ја пренесува избраната сметка во друга — изберете ја втората во следниот чекор.",
            FontSize = 14,
            Foreground = Ui.Muted,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 10, 0, 0),
        };

        _list.SelectionChanged += ShowSelection;
        _list.Activated += _ => OpenSelected();
        Child = BillListFrame.Build(BillListFrame.Title("Отворени сметки"), _list, hint, actions);
        // Loading is deferred until the dialog joins the visual tree, and each attach reloads the
        // list.
        AttachedToVisualTree += (_, _) => _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        var bills = await _actions.LoadAsync();
        // Each row keeps its bill as the item. The opening time is formatted as 24-hour HH:mm, so
        // 9:05 pm shows as 21:05.
        _list.SetRows(bills.Select(bill => new ServiceRow<OpenDocumentInfo>(
            bill,
            [
                OpenBillActions.Describe(bill),
                _actions.WaiterOf(bill),
                bill.OpenedAt.ToString("HH:mm"),
                bill.Rounds.ToString(),
                _actions.AmountOf(bill),
            ],
            _actions.IsMine(bill) ? null : Others)));
        // Called directly after replacing the rows so the button states match the new list,
        // whether or not SetRows raises SelectionChanged.
        ShowSelection();
    }

    private void ShowSelection()
    {
        var selected = _list.Selected is not null;
        _open.Enabled = selected;
        _transfer.Enabled = selected;
        // Спои перенесува една сметка во друга. За една отворена нема со што или во што.
        _merge.Enabled = selected && _list.Count > 1;
    }

    // Отвори only enters the bill, once the actions allow the selected one to be opened.
    private async void OpenSelected()
    {
        if (_list.Selected is not OpenDocumentInfo bill)
        {
            return;
        }
        // The dialog passes itself to the actions so they can prompt over it. Only a true result
        // closes the dialog, with the bill as its result.
        if (await _actions.MayOpenAsync(this, bill))
        {
            Close(bill);
        }
    }

    private async Task RunAsync(Func<Task> action)
    {
        if (_busy)
        {
            return;
        }
        _busy = true;
        // The flag is reset in finally, so an action that throws does not leave the buttons dead
        // for the rest of the dialog's life.
        try { await action(); }
        finally { _busy = false; }
    }

    private async Task TransferAsync()
    {
        // Short-circuits: without a selection the transfer is never attempted. A false result
        // leaves the list as it is, and only a completed transfer triggers a reload.
        if (_list.Selected is not OpenDocumentInfo bill || !await _actions.TransferAsync(this, bill))
        {
            return;
        }
        await LoadAsync();
    }

    private async Task MergeAsync()
    {
        // Repeats the rule ShowSelection uses to enable the button, so a stale button state cannot
        // start a merge with no selection or only one bill.
        if (_list.Selected is not OpenDocumentInfo source || _list.Count < 2)
        {
            return;
        }
        var targets = _actions.MergeTargets(source);
        var picker = new OpenBillPickerDialog(OpenBillActions.MergeCaption(source), targets, _actions.Waiters);
        // A cancelled picker gives null and ends here. The merge runs only when a target was
        // chosen, and the reload runs only when the merge reports success.
        var target = await DialogLayer.Current.ShowAsync(picker);
        if (target is null || !await _actions.MergeAsync(this, source, target))
        {
            return;
        }
        await LoadAsync();
    }

    public override bool OnKey(Key key, KeyModifiers modifiers = KeyModifiers.None)
    {
        switch (key)
        {
            case Key.Down:
                _list.Move(1);
                return true;
            case Key.Up:
                _list.Move(-1);
                return true;
            case Key.Enter:
                OpenSelected();
                return true;
            default:
                return base.OnKey(key, modifiers);
        }
    }
}

/// <summary>The second bill of a merge. The caller gives the caption.</summary>
public sealed class OpenBillPickerDialog : Dialog<OpenDocumentInfo>
{
    private readonly ServiceTable<OpenDocumentInfo> _list = new(
        [new ServiceColumn("Маса"), new ServiceColumn("Келнер", 150), new ServiceColumn("Износ", 120, true)],
        46, 16);
    /// <summary>
    /// Starts disabled further down and is re-enabled only while a row is selected.
    /// </summary>
    private readonly Tap _ok = new("Спои", null, TapKind.Primary) { Height = 60, Margin = new Thickness(4) };

    public OpenBillPickerDialog(
        string caption,
        IReadOnlyList<OpenDocumentInfo> bills,
        IReadOnlyDictionary<long, string> waiters) : base(width: 560)
    {
        // Both inputs are checked before any control is built, so a null fails at construction.
        ArgumentNullException.ThrowIfNull(bills);
        ArgumentNullException.ThrowIfNull(waiters);
        Height = BillListFrame.FitHeight(470);

        var title = Ui.Text(caption, 17, Ui.Ink, FontWeight.Bold);
        title.TextWrapping = TextWrapping.Wrap;
        title.Margin = new Thickness(0, 0, 0, 10);

        var cancel = new Tap("Откажи", null, TapKind.Cancel) { Height = 60, Margin = new Thickness(4) };
        cancel.Click += (_, _) => Close(null);
        _ok.Click += (_, _) => Accept();

        var buttons = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            Margin = new Thickness(-4, 10, -4, 0),
        };
        buttons.Children.Add(cancel);
        Grid.SetColumn(_ok, 1);
        buttons.Children.Add(_ok);

        _list.SetRows(bills.Select(bill => new ServiceRow<OpenDocumentInfo>(
            bill,
            [
                OpenBillActions.Describe(bill),
                waiters.TryGetValue(bill.OwnerUserId, out var name) ? name : bill.OwnerUserId.ToString(),
                MoneyText.Format(bill.Total),
            ])));
        _list.SelectionChanged += () => _ok.Enabled = _list.Selected is not null;
        _list.Activated += _ => Accept();
        _ok.Enabled = false;
        // No hint is passed, so only the title, list and buttons are shown.
        Child = BillListFrame.Build(title, _list, null, buttons);
    }

    private void Accept()
    {
        // With no selection nothing happens, so Enter on an empty list leaves the picker open.
        if (_list.Selected is OpenDocumentInfo bill)
        {
            Close(bill);
        }
    }

    public override bool OnKey(Key key, KeyModifiers modifiers = KeyModifiers.None)
    {
        switch (key)
        {
            case Key.Down:
                _list.Move(1);
                return true;
            case Key.Up:
                _list.Move(-1);
                return true;
            case Key.Enter:
                Accept();
                return true;
            default:
                return base.OnKey(key, modifiers);
        }
    }
}

/// <summary>
/// The details of one bill: its facts, totals, payments and lines;
/// cancelled lines are shown lighter.
/// </summary>
public sealed class BillDetailsDialog : Dialog<string>
{
    /// <summary>
    /// Lighter ink applied only to rows whose line is marked cancelled.
    /// </summary>
    private static readonly IBrush Cancelled = Ui.Brush("#96A0AA");

    public BillDetailsDialog(BillDetails details) : base(width: 1000)
    {
        Height = BillListFrame.FitHeight(700);

        var lines = new ServiceTable<BillDetailLine>(
            [
                new ServiceColumn("Тура", 60, Right: true),
                new ServiceColumn("Артикл"),
                new ServiceColumn("Кол.", 70, Right: true),
                new ServiceColumn("Цена", 100, Right: true),
                new ServiceColumn("Попуст", 95, Right: true),
                new ServiceColumn("ДДВ", 55),
                new ServiceColumn("Износ", 110, Right: true),
                new ServiceColumn("Внесено од", 160),
            ],
            38, 15);
        // The cells come from BillDetailLine as given. A cancelled line keeps its cells and
        // changes only its ink.
        lines.SetRows(details.Lines.Select(line => new ServiceRow<BillDetailLine>(
            line,
            [line.Round, line.Name, line.Quantity, line.Price, line.Discount, line.Vat, line.Total, line.AddedBy],
            Ink: line.Cancelled ? Cancelled : null)));

        var summary = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), Margin = new Thickness(0, 0, 0, 10) };
        summary.Children.Add(Pairs(details.Facts));
        // Payments follow the totals in the right-hand column, each with its label prefixed, so a
        // payment labelled X reads "Платено: X".
        var amounts = Pairs(details.Totals.Concat(details.Payments.Select(
            payment => (Label: $"Платено: {payment.Label}", Value: payment.Value))).ToList());
        Grid.SetColumn(amounts, 1);
        summary.Children.Add(amounts);

        var close = new Tap("Затвори", "Esc") { Width = 170, Height = 60,
            HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) };
        close.Click += (_, _) => Close(null);

        // DockPanel docks children in the order they are added, and its last child fills what is
        // left. The lines table is therefore added after the title, summary and close button, so
        // it takes the remaining height.
        var panel = new DockPanel();
        var title = BillListFrame.Title(details.Title);
        DockPanel.SetDock(title, Dock.Top);
        DockPanel.SetDock(summary, Dock.Top);
        DockPanel.SetDock(close, Dock.Bottom);
        panel.Children.Add(title);
        panel.Children.Add(summary);
        panel.Children.Add(close);
        panel.Children.Add(lines);
        Child = panel;
    }

    /// <summary>
    /// Builds a two-column grid with one auto-height row per pair. Labels size the first column to
    /// the widest one, and values wrap in the second. An empty list gives an empty grid.
    /// </summary>
    private static Grid Pairs(IReadOnlyList<(string Label, string Value)> pairs)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        for (var index = 0; index < pairs.Count; index++)
        {
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var label = new TextBlock { Text = pairs[index].Label, FontSize = 14, Foreground = Ui.Muted,
                Margin = new Thickness(0, 2, 12, 2) };
            var value = new TextBlock { Text = pairs[index].Value, FontSize = 14, Foreground = Ui.Ink,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 8, 2) };
            Grid.SetRow(label, index);
            Grid.SetRow(value, index);
            Grid.SetColumn(value, 1);
            grid.Children.Add(label);
            grid.Children.Add(value);
        }
        return grid;
    }
}
