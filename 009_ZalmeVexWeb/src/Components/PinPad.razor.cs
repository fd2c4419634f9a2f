using Microsoft.AspNetCore.Components;

namespace ZalmeVex.Web.Components;

/// <summary>
/// The PIN keys: digits fill the dots, Влез hands the PIN to <see cref="OnPin"/> and empties the
/// pad, and the caller's refusal shows underneath.
/// </summary>
public partial class PinPad
{
    private static readonly string[] Digits = ["1", "2", "3", "4", "5", "6", "7", "8", "9"];

    [Parameter] public EventCallback<string> OnPin { get; set; }
    [Parameter] public string? Error { get; set; }

    private string _pin = string.Empty;

    private void Press(string digit)
    {
        if (_pin.Length < 12) _pin += digit;
    }

    private void Clear() => _pin = string.Empty;

    private async Task SubmitAsync()
    {
        if (_pin.Length == 0) return;
        var pin = _pin;
        _pin = string.Empty;
        await OnPin.InvokeAsync(pin);
    }
}
