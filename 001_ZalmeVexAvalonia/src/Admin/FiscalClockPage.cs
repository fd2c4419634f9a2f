/*
 * Shows the fiscal device's clock next to the till's clock and sets the device to the till's time.
 * Reading and setting share one busy state: each disables both buttons until the device answers. A
 * successful set reads both clocks again, so the device time on screen reflects the change. When
 * the till's device offers no fiscal operations, each action only writes that on the state line.
 */
using Avalonia.Controls;
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Avalonia.Dialogs;
using ZalmeVex.Avalonia.Screens;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Avalonia.Admin;

/// <summary>
/// Датум и час на фискалниот апарат: го чита неговиот часовник покрај часовникот на касата и го
/// поставува на времето на касата.
/// </summary>
public sealed class FiscalClockPage : PageDialog
{
    private readonly IFiscalOperations? _device;
    private readonly IClock _clock;
    private readonly TextBlock _deviceTime = DevicesUi.Label(string.Empty, 20);
    private readonly TextBlock _tillTime = DevicesUi.Label(string.Empty, 20);
    private readonly TextBlock _state = DevicesUi.StateLine();
    private readonly Tap _read, _set;

    public FiscalClockPage(AdminContext context) : base("Датум и час на фискалниот апарат", 640, 420)
    {
        // Null when the registered fiscal device does not also implement IFiscalOperations; both
        // actions check this before touching the device.
        _device = FiscalPages.Operations(context);
        _clock = context.Services.GetRequiredService<IClock>();
        _read = DevicesUi.Button("Прочитај", ReadAsync);
        _set = DevicesUi.Button("Постави го часот на касата", SetAsync, TapKind.Primary, 300);

        var stack = new StackPanel { Spacing = 8 };
        stack.Children.Add(DevicesUi.Captioned("Фискален апарат", _deviceTime));
        stack.Children.Add(DevicesUi.Captioned("Каса", _tillTime));
        stack.Children.Add(DevicesUi.Row(12, _read, _set));
        stack.Children.Add(_state);
        Body = stack;
        AttachedToVisualTree += async (_, _) => await ReadAsync();
    }

    /// <summary>Both clocks side by side; a device that cannot be read says so.</summary>
    private async Task ReadAsync()
    {
        // The till time is refreshed first, so it shows even when there is no device or the device
        // cannot be read.
        _tillTime.Text = FiscalPages.Stamp(_clock.Now);
        if (_device is null)
        {
            FiscalPages.Refuse(_state, FiscalPages.NoDevice);
            return;
        }
        // Disabling both buttons keeps a read and a set from overlapping on the device; the
        // finally block re-enables them even if the call throws.
        _read.Enabled = _set.Enabled = false;
        try
        {
            DateTime? when = await _device.GetClockAsync();
            // A null answer means the device gave no time, which is shown as text rather than an
            // empty line.
            _deviceTime.Text = when is { } time ? FiscalPages.Stamp(time) : "не може да се прочита";
        }
        finally { _read.Enabled = _set.Enabled = true; }
    }

    private async Task SetAsync()
    {
        if (_device is null)
        {
            FiscalPages.Refuse(_state, FiscalPages.NoDevice);
            return;
        }
        _read.Enabled = _set.Enabled = false;
        bool done;
        try { done = await _device.SetClockAsync(_clock.Now); }
        finally { _read.Enabled = _set.Enabled = true; }
        if (!done)
        {
            FiscalPages.Refuse(_state, "Апаратот не го прифати часот.");
            return;
        }
        DevicesUi.Show(_state, new Till.SetupMessage("Часот на апаратот е поставен.", false));
        // Reading again shows the device time just set beside a fresh till time.
        await ReadAsync();
    }
}
