using Microsoft.AspNetCore.Components;

namespace ZalmeVex.Web.Components;

/// <summary>
/// The phone's login: a PIN through <see cref="PhoneSession.LogInAsync"/>; the page around it
/// redraws when the session changes.
/// </summary>
public partial class PinLogin
{
    [Inject] private PhoneSession Session { get; set; } = null!;

    private string? _error;

    private async Task LogInAsync(string pin) => _error = await Session.LogInAsync(pin);
}
