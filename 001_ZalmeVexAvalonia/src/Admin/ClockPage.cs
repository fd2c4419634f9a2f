/*
 * Shows a supervisor one month of work shifts at a time, with total rows mixed in, and lets them
 * close an open shift or correct any shift. Rows come from the hours report, which builds them.
 * `_shifts` mirrors those rows index by index so keys and selection can tell a shift row from a
 * total row. The close and correct buttons open a time dialog, hand what was entered back to the
 * report, and reload the month only when the report returns true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Avalonia.Dialogs;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Avalonia.Admin;

/// <summary>
/// The supervisor's worked-hours page: a month of shifts at a time with their
/// totals, open shifts marked. The chosen open shift can be closed and any
/// chosen shift corrected.
/// </summary>
public sealed class ClockPage : PageDialog
{
    /// <summary>
    /// The page opens on the first day of the current month. It loads its rows only once it is
    /// attached to the visual tree.
    /// </summary>
    public ClockPage(Screens.AdminContext context) : base("Работно време", 900, 640)
    {
        _supervisor = context.User;
        var services = context.Services;
        _report = new Till.WorkHoursReport(services.GetRequiredService<IWorkShiftStore>(), services.GetRequiredService<WorkClock>(), context.Dialogs);
        _first = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        var prev = new Tap("◀", null, default, null, 18) { Width = 64, Height = 52 };
        prev.Click += async (_, _) => await MoveAsync(-1);
        var next = new Tap("▶", null, default, null, 18) { Width = 64, Height = 52 };
        next.Click += async (_, _) => await MoveAsync(1);
        _month.Width = 220;
        _month.TextAlignment = TextAlignment.Center;
        var month = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
        month.Children.Add(prev);
        month.Children.Add(_month);
        month.Children.Add(next);
        var body = new DockPanel();
        DockPanel.SetDock(month, Dock.Top);
        body.Children.Add(month);
        body.Children.Add(_list);
        Body = body;
        _list.SelectionChanged += ShowButtons;
        _close.Click += async (_, _) => await CloseShiftAsync();
        _correct.Click += async (_, _) => await CorrectAsync();
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Left };
        buttons.Children.Add(_close);
        buttons.Children.Add(_correct);
        SetFooter(buttons);
        ShowButtons();
        AttachedToVisualTree += async (_, _) => await ShowMonthAsync();
    }

    /// <summary>
    /// Up and down move the chosen row from shift to shift, skipping the month's
    /// total rows; other keys go to the page.
    /// </summary>
    public override bool OnKey(Key key, KeyModifiers modifiers = KeyModifiers.None)
    {
        // Up and Down are always reported as handled, even when no further shift row lies that way
        // and the selection stays put.
        if (key is Key.Up or Key.Down)
        {
            var by = key == Key.Down ? 1 : -1;
            // With nothing selected the index is -1, so Down lands on row 0 and Up finds nothing.
            var at = _list.SelectedIndex + by;
            while (at >= 0 && at < _shifts.Count)
            {
                // A null entry is a total row, so the search steps past it to the next shift.
                if (_shifts[at] != null) { _list.Select(at); break; }
                at += by;
            }
            return true;
        }
        return base.OnKey(key, modifiers);
    }

    private static readonly IBrush TotalBack = Ui.Brush("#EEF1F4");
    private readonly Till.WorkHoursReport _report;
    private readonly UserInfo _supervisor;
    private readonly TextBlock _month = Ui.Text(string.Empty, 20, Ui.Ink, FontWeight.Bold);
    private readonly CatalogueList _list = CatalogueList.Of("170,120,90,130,90,*", Till.WorkHoursReport.Columns, 4);
    private readonly Tap _close = new("Затвори смена", null, TapKind.Danger) { Width = 190, Height = 56 };
    private readonly Tap _correct = new("Поправи") { Width = 190, Height = 56 };
    private DateTime _first;
    /// <summary>
    /// Holds one entry per list row in the same order, with null at each total row.
    /// </summary>
    private List<WorkShift?> _shifts = [];
    private WorkShift? Selected => _list.SelectedTag as WorkShift;

    private void ShowButtons()
    {
        // Close is enabled only for a selected shift that has no end time yet.
        _close.Enabled = Selected is { Out: null };
        _correct.Enabled = Selected != null;
    }

    private async Task MoveAsync(int months)
    {
        // Because `_first` is always day 1, adding months keeps it on day 1. For example, 1
        // January minus one month gives 1 December of the year before.
        _first = _first.AddMonths(months);
        await ShowMonthAsync();
    }

    private async Task ShowMonthAsync()
    {
        _month.Text = Till.WorkHoursReport.MonthTitle(_first);
        var rows = await _report.MonthAsync(_first);
        // Keeping a null for each total row keeps indices aligned with the list rows.
        _shifts = [.. rows.Select(row => row.IsTotal ? null : row.Shift)];
        _list.SetRows(rows.Select(row => row.IsTotal
            ? new CatalogueRow(null, row.Cells, null, null, TotalBack, true, false)
            : new CatalogueRow(row.Shift, row.Cells, row.IsOpen ? Ui.Red : null)));
        // The previous selection may no longer exist after a reload, so the button states are
        // worked out again.
        ShowButtons();
    }

    private async Task CloseShiftAsync()
    {
        // These checks are repeated here, so a click that arrives after the state has changed does
        // nothing.
        if (!_close.Enabled || Selected is not { } shift || shift.Out != null)
            return;
        var entered = await DialogLayer.Current!.ShowAsync(new ClockShiftTimeDialog(Till.WorkHoursReport.CloseCaption(shift), shift, askStart: false));
        // A null result means the dialog was left without entering a time.
        if (entered is null)
            return;
        if (await _report.CloseAsync(this, shift, entered.End, _supervisor))
            await ShowMonthAsync();
    }

    private async Task CorrectAsync()
    {
        if (!_correct.Enabled || Selected is not { } shift)
            return;
        // Unlike closing, a correction also asks for the start time, and it passes the note on as
        // well.
        var entered = await DialogLayer.Current!.ShowAsync(new ClockShiftTimeDialog(Till.WorkHoursReport.CorrectCaption(shift), shift, askStart: true));
        if (entered is null)
            return;
        // The month is reloaded only when the report says the correction went through.
        if (await _report.CorrectAsync(this, shift, entered.Start, entered.End, entered.Note, _supervisor))
            await ShowMonthAsync();
    }
}
