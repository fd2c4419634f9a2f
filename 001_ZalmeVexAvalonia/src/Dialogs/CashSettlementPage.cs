/*
 * Shows the day's waiters in a list and, for the chosen one, the expected cash, a box for the
 * counted amount and the difference, with settle, cancel and print buttons. The page holds only
 * screen state. Loading, summarising, settling, cancelling and printing go through the
 * CashSettling helper. Every asynchronous action runs through RunAsync, which drops a new action
 * while one is still running. After a settle or cancel succeeds, the list is reloaded and the same
 * waiter is chosen again, so the expectation and the existing settlement are refreshed together.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Avalonia.Admin;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Ports;
using ZalmeVex.Data.Reports;
using ZalmeVex.Till;

namespace ZalmeVex.Avalonia.Dialogs;

/// <summary>
/// Settles each waiter's cash for the day: shows what the waiter is expected to hand over,
/// takes the counted amount, and settles, cancels or prints the settlement.
/// </summary>
public sealed class CashSettlementPage : PageDialog
{
    private static readonly IBrush Off = Ui.Red;

    /// <summary>
    /// Does the loading and settlement work; the page passes it the chosen waiter's id and its own
    /// stored expectation and settlement.
    /// </summary>
    private readonly CashSettling _settling;
    private TextBlock _day;
    private readonly CatalogueList _list;
    private readonly TextBlock _expected;
    private readonly TextBox _counted;
    private readonly TextBlock _difference;
    private readonly Tap _settle;
    private readonly Tap _cancelSettlement;

    /// <summary>
    /// Rows from the last load; empty until the page is attached to the visual tree.
    /// </summary>
    private IReadOnlyList<SettlementRow> _waiters = Array.Empty<SettlementRow>();
    /// <summary>
    /// Expectation for the chosen waiter; null until a waiter is chosen, which keeps ShowDifference
    /// blank and SettleAsync inactive.
    /// </summary>
    private CashExpectation? _expectation;
    /// <summary>
    /// Saved settlement of the chosen waiter, or null when none exists; cancel and print act only
    /// on it.
    /// </summary>
    private CashSettlement? _existing;
    /// <summary>
    /// Set while an action runs, so a second tap, key or selection event is ignored instead of
    /// overlapping it.
    /// </summary>
    private bool _busy;

    public CashSettlementPage(IServiceProvider services, UserInfo user) : base("Раздолжување", 860, 721)
    {
        // The waiter's column takes the width the four fixed columns leave.
        _list = CatalogueList.Of(
            "*,80,135,135,130",
            new[] { "Келнер", "Сметки", "Промет", "Готовина", "Состојба" },
            1, 2, 3);

        _expected = new TextBlock
        {
            Text       = "Изберете келнер.",
            FontSize   = 16,
            Foreground = Ui.Ink,
            TextWrapping = TextWrapping.Wrap,
        };
        _counted = new TextBox
        {
            FontSize              = 20,
            Width                 = 200,
            Height                = 44,
            TextAlignment         = TextAlignment.Right,
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        _difference = Ui.Text(string.Empty, 20, Ui.Ink, FontWeight.Bold);

        _settling = new CashSettling(services, services.GetRequiredService<ITillDialogs>(), user);

        DockPanel totals = new() { Margin = new Thickness(0, 10, 0, 0) };
        TextBlock countedLabel = Ui.Text("Изброена готовина", 17, null);
        countedLabel.Margin = new Thickness(0, 0, 14, 0);
        DockPanel.SetDock(countedLabel, Dock.Left);
        DockPanel.SetDock(_counted, Dock.Left);
        _difference.HorizontalAlignment = HorizontalAlignment.Right;
        totals.Children.Add(countedLabel);
        totals.Children.Add(_counted);
        totals.Children.Add(_difference);

        Border expected = new()
        {
            Background      = Ui.Face,
            BorderBrush     = Ui.Line,
            BorderThickness = new Thickness(1),
            Padding         = new Thickness(12, 9),
            Margin          = new Thickness(0, 10, 0, 0),
            MinHeight       = 80,
            Child           = _expected,
        };

        _day = Ui.Text(_settling.DayText, 15, Ui.Muted);
        _day.Margin = new Thickness(0, 0, 0, 8);

        DockPanel body = new();
        DockPanel.SetDock(_day,     Dock.Top);
        DockPanel.SetDock(totals,   Dock.Bottom);
        DockPanel.SetDock(expected, Dock.Bottom);
        body.Children.Add(_day);
        body.Children.Add(totals);
        body.Children.Add(expected);
        body.Children.Add(_list);
        Body = body;

        // Both buttons start disabled; ChooseAsync enables one of them depending on whether the
        // chosen waiter is already settled.
        _settle = AddButton("Раздолжи", () => RunAsync(SettleAsync), TapKind.Command, 170);
        _cancelSettlement = AddButton("Откажи раздолжување", () => RunAsync(CancelAsync), TapKind.Cancel, 240);
        AddButton("Печати", () => RunAsync(PrintAsync));
        _settle.Enabled = false;
        _cancelSettlement.Enabled = false;

        _list.SelectionChanged += () => _ = RunAsync(ChooseAsync);
        _counted.TextChanged   += (_, _) => ShowDifference();
        // Loading waits until the page is shown, and the discard keeps the handler synchronous.
        AttachedToVisualTree   += (_, _) => _ = RunAsync(LoadAsync);
    }

    private async Task RunAsync(Func<Task> action)
    {
        // A call arriving while another runs is dropped, not queued.
        if (_busy) return;
        _busy = true;
        try { await action(); }
        finally { _busy = false; }
    }

    private async Task LoadAsync()
    {
        _waiters = await _settling.WaitersAsync();
        _day.Text = _settling.DayText;
        _list.SetRows(_waiters.Select(row => new CatalogueRow(row,
            new[] { row.Waiter.Name, row.Waiter.Bills.ToString(), MoneyText.Format(row.Waiter.Total), MoneyText.Format(row.Waiter.Cash), row.State },
            row.IsOff ? Off : null)));
        // With no rows nobody can be chosen, so the prompt is replaced by a note saying so.
        if (_waiters.Count == 0) _expected.Text = "Никој не продал ништо денес.";
    }

    private async Task ChooseAsync()
    {
        // A cleared selection leaves the previous waiter's figures on screen.
        if (_list.SelectedTag is not SettlementRow row) return;

        (CashExpectation expected, CashSettlement? existing) = await _settling.ChooseAsync(row.Waiter.UserId);
        _expectation = expected;
        _existing    = existing;

        _expected.Text = CashSettling.Summary(expected);
        // An existing settlement locks the counted box to its saved amount and allows only
        // cancelling; otherwise the box is cleared for a new count and only settling is allowed.
        if (existing is { } settled)
        {
            _counted.Text     = MoneyText.Format(settled.Counted);
            _counted.IsEnabled = false;
            _settle.Enabled   = false;
            _cancelSettlement.Enabled = true;
        }
        else
        {
            _counted.Text      = string.Empty;
            _counted.IsEnabled = true;
            _settle.Enabled    = true;
            _cancelSettlement.Enabled = false;
        }
        ShowDifference();
    }

    private void ShowDifference()
    {
        // Difference returns null when there is nothing to compare, for example before a waiter is
        // chosen, and the label is then cleared.
        if (CashSettling.Difference(_expectation, _counted.Text) is not (string text, int sign))
        {
            _difference.Text = string.Empty;
            return;
        }
        _difference.Text       = text;
        // A zero sign gets one fixed brush, a negative sign the Off brush, and a positive sign
        // another fixed brush.
        _difference.Foreground = sign == 0 ? Ui.Brush("#1B5E20")
                               : sign <  0 ? Off
                               : Ui.Brush("#E69138");
    }

    private async Task SettleAsync()
    {
        // Checking the button's state as well keeps an already settled waiter from being settled
        // again.
        if (_expectation is not { } expected || !_settle.Enabled) return;

        // The list is refreshed only when the helper reports success.
        if (await _settling.SettleAsync(this, expected, _counted.Text))
            await ReloadAsync();
    }

    private async Task CancelAsync()
    {
        if (_existing is not { } settled || !_cancelSettlement.Enabled) return;

        if (await _settling.CancelAsync(this, settled))
            await ReloadAsync();
    }

    /// <summary>Remembers whose account the screen showed so the list does not move under the cashier.</summary>
    private async Task ReloadAsync()
    {
        // Because ReloadAsync runs inside RunAsync, any selection event raised during the reload
        // is dropped by the busy flag, so ChooseAsync is called directly after reselecting.
        long? keep = (_list.SelectedTag as SettlementRow)?.Waiter.UserId;
        await LoadAsync();
        if (keep is { } id)
        {
            _list.SelectWhere(tag => tag is SettlementRow row && row.Waiter.UserId == id);
            await ChooseAsync();
        }
    }

    private Task PrintAsync()
    {
        // Printing needs a saved settlement; with none chosen the tap does nothing.
        if (_existing is not { } settled) return Task.CompletedTask;
        return _settling.PrintAsync(this, settled);
    }

    public override bool OnKey(Key key, KeyModifiers modifiers = KeyModifiers.None)
    {
        // The arrow keys move through the waiters unless the counted box has focus, in which case
        // they are left to the text box.
        if ((key is Key.Up or Key.Down) && !_counted.IsFocused)
        {
            _list.Step(key == Key.Down ? 1 : -1);
            return true;
        }
        return base.OnKey(key, modifiers);
    }
}
