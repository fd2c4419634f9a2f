/*
 * Asks the fiscal device for a periodic report over a chosen range of days, starting with the
 * current month so far. Printing first checks that the device supports fiscal operations, then
 * that both dates are picked and "from" is not after "to". Only then is the button disabled for
 * the device call, and the device's answer goes to the state line through FiscalPages.Show.
 */
using Avalonia.Controls;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Avalonia.Dialogs;
using ZalmeVex.Avalonia.Screens;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Avalonia.Admin;

/// <summary>
/// Периодичен извештај по датум: фискалниот апарат ги печати збировите на деновите од „од“ до
/// „до“, вклучително; „детален“ го додава и даночниот извештај за истите денови.
/// </summary>
public sealed class PeriodicByDatePage : PageDialog
{
    private readonly IFiscalOperations? _device;
    private readonly CalendarDatePicker _from = FiscalPages.DateBox(), _to = FiscalPages.DateBox();
    private readonly CheckBox _detailed = new() { Content = "Детален (со даночниот извештај)", FontSize = 16 };
    private readonly TextBlock _state = DevicesUi.StateLine();
    private readonly Tap _print;

    public PeriodicByDatePage(AdminContext context) : base("Периодичен извештај по датум", 640, 440)
    {
        _device = FiscalPages.Operations(context);
        // The month so far, the range the report is usually asked for.
        _to.SelectedDate = DateTime.Today;
        // Example: opened on the seventeenth of a month, "from" is the first of that month and
        // "to" is the seventeenth.
        _from.SelectedDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        _print = DevicesUi.Button("Печати", PrintAsync, TapKind.Primary, 220);

        var stack = new StackPanel { Spacing = 8 };
        stack.Children.Add(DevicesUi.Row(20, DevicesUi.Captioned("Од", _from), DevicesUi.Captioned("До", _to)));
        stack.Children.Add(_detailed);
        stack.Children.Add(_print);
        stack.Children.Add(_state);
        Body = stack;
    }

    private async Task PrintAsync()
    {
        if (_device is null)
        {
            FiscalPages.Refuse(_state, FiscalPages.NoDevice);
            return;
        }
        // Either picker can be cleared to null and is refused then; equal dates pass and cover a
        // single day.
        if (_from.SelectedDate is not { } from || _to.SelectedDate is not { } to || from > to)
        {
            FiscalPages.Refuse(_state, "Изберете „од“ пред или на „до“.");
            return;
        }
        // The button is disabled during the call so a second tap cannot start another report.
        _print.Enabled = false;
        try
        {
            // DateOnly.FromDateTime drops any time of day the pickers carry, so only the calendar
            // days reach the device.
            FiscalPages.Show(_state, await _device.PrintPeriodicReportAsync(
                DateOnly.FromDateTime(from), DateOnly.FromDateTime(to), _detailed.IsChecked == true));
        }
        finally { _print.Enabled = true; }
    }
}
