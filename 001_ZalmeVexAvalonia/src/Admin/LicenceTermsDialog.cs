using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Avalonia.Dialogs;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Ports;
using Microsoft.Extensions.DependencyInjection;

namespace ZalmeVex.Avalonia.Admin;

/// <summary>
/// The licence terms for the till: the operator ticks the box and accepts before the till carries
/// on. Declining closes the dialog without accepting.
/// </summary>
public sealed partial class LicenceTermsDialog : Dialog<string>
{
    private readonly ISettingsStore _settings;
    private readonly IClock _clock;
    private readonly CheckBox _accept;
    private readonly Tap _yes;

    private async Task AcceptAsync()
    {
        // Checked here as well as in OnKey, because any caller reaching AcceptAsync must also
        // respect the box.
        if (_accept.IsChecked != true)
        {
            return;                        // Да is disabled — the keyboard must not get past it either
        }
        // Acceptance is stored before closing, so the "ok" result always means it has been
        // recorded.
        await Licence.AcceptAsync(_settings, _clock.Now);
        Close("ok");
    }

    /// <summary>
    /// Enter accepts once the box is ticked; every other key goes to the base.
    /// </summary>
    public override bool OnKey(Key key, KeyModifiers modifiers = KeyModifiers.None)
    {
        if (key == Key.Enter
            && _accept.IsChecked == true)
        {
            // Fire-and-forget so the key handler returns at once; the dialog closes once the
            // acceptance has been stored.
            _ = AcceptAsync();
            return true;
        }
        return base.OnKey(key, modifiers);
    }

    /// <summary>
    /// Shows the terms unless the licence is already accepted — true exactly when the till may
    /// carry on.
    /// </summary>
    public static async Task<bool> EnsureAcceptedAsync(IServiceProvider services)
    {
        ArgumentNullException.ThrowIfNull(services);
        var settings = services.GetRequiredService<ISettingsStore>();
        // Already accepted: no dialog is shown and the till carries on.
        if (await Licence.IsAcceptedAsync(settings))
        {
            return true;
        }
        // Any result other than "ok", such as declining or closing, returns false and the till
        // must not carry on.
        return await DialogLayer.Current
            .ShowAsync(new LicenceTermsDialog(settings, services.GetRequiredService<IClock>())) == "ok";
    }
}
