/*
 * Prints a fiscal periodic report over a range of Z report numbers, with an optional detailed
 * part. Both number boxes start at 1 and take whole numbers from 1 to 9999. Printing checks device
 * support and then the range before calling the device, keeps the button disabled during the call,
 * and writes the result to the state line.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Avalonia.Dialogs;
using ZalmeVex.Avalonia.Screens;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Avalonia.Admin;

/// <summary>
/// Периодичен извештај по број на Z: фискалниот апарат ги печати збировите на дневните извештаи
/// од првиот до последниот број; „детален“ го додава и даночниот извештај.
/// </summary>
public sealed class PeriodicByNumberPage : PageDialog
{
    private readonly IFiscalOperations? _device;
    private readonly NumericUpDown _first = Number(), _last = Number();
    private readonly CheckBox _detailed = new() { Content = "Детален (со даночниот извештај)", FontSize = 16 };
    private readonly TextBlock _state = DevicesUi.StateLine();
    private readonly Tap _print;

    public PeriodicByNumberPage(AdminContext context) : base("Периодичен извештај по број на Z", 640, 440)
    {
        _device = FiscalPages.Operations(context);
        _print = DevicesUi.Button("Печати", PrintAsync, TapKind.Primary, 220);

        var stack = new StackPanel { Spacing = 8 };
        stack.Children.Add(DevicesUi.Row(20, DevicesUi.Captioned("Од Z бр.", _first), DevicesUi.Captioned("До Z бр.", _last)));
        stack.Children.Add(_detailed);
        stack.Children.Add(_print);
        stack.Children.Add(_state);
        Body = stack;
    }

    /// <summary>
    /// Minimum 1 with FormatString "0" keeps the boxes at positive whole numbers; starting both at
    /// 1 gives a valid one-report range at once.
    /// </summary>
    private static NumericUpDown Number() => new()
    {
        Minimum = 1, Maximum = 9999, Increment = 1, Value = 1, FormatString = "0",
        FontSize = 17, Height = 46, Width = 180, HorizontalAlignment = HorizontalAlignment.Left,
    };

    private async Task PrintAsync()
    {
        if (_device is null)
        {
            FiscalPages.Refuse(_state, FiscalPages.NoDevice);
            return;
        }
        // An emptied box gives null, which becomes 0 here and is refused below; the cast drops any
        // fraction.
        int first = (int)(_first.Value ?? 0), last = (int)(_last.Value ?? 0);
        // Example: 5 to 5 prints one report, 7 to 5 is refused, and a cleared first box (0) is
        // refused.
        if (first < 1 || first > last)
        {
            FiscalPages.Refuse(_state, "Првиот број не смее да биде поголем од последниот.");
            return;
        }
        // The finally block re-enables the button whether the device answers or throws.
        _print.Enabled = false;
        try { FiscalPages.Show(_state, await _device.PrintPeriodicReportByNumberAsync(first, last, _detailed.IsChecked == true)); }
        finally { _print.Enabled = true; }
    }
}
