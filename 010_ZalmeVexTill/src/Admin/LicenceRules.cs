using System.Globalization;
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Core.Licensing;
using ZalmeVex.Core.Ports;
using ZalmeVex.Stratus;

namespace ZalmeVex.Till;

/// <summary>
/// The standalone till's licence page: the installation's mark, the licence state, a licence
/// pasted in (checked by <see cref="DesktopLicenceGate"/>, never taken on trust) and a check with
/// the licence server now.
/// </summary>
public sealed class DesktopLicenceRules(DesktopLicenceGate gate, DesktopLicenceCheck check, ITillDialogs dialogs)
{
    public Task<string> InstallIdAsync() => gate.InstallIdAsync();

    /// <summary>The state in words, and whether the till is held back by it.</summary>
    public async Task<(string Caption, bool Restricted)> StateAsync()
    {
        var state = await gate.RefreshAsync().ConfigureAwait(false);
        return (StateText(state), state.Mode != LicenceMode.Full || !gate.IsLicensed);
    }

    internal static string StateText(LicenceState state) => state.Mode switch
    {
        LicenceMode.Full => "Лиценцата важи" + Until(state.ValidUntil) + ".",
        LicenceMode.Warning => state.Message.Length > 0 ? state.Message : "Лиценцата истекува" + Until(state.ValidUntil) + ".",
        _ => state.Message.Length > 0 ? state.Message : $"Бесплатна верзија: до {state.ProductLimit} артикли.",
    };

    private static string Until(DateTime? until) =>
        until is { } day ? " до " + day.ToString("d.M.yyyy", CultureInfo.InvariantCulture) : string.Empty;

    /// <summary>Takes a pasted licence; true when the gate accepted it (then the server is asked for its lease).</summary>
    public async Task<bool> EnterAsync(object owner, string text)
    {
        if (await gate.EnterAsync(text) is { } why)
        {
            await dialogs.InformAsync(owner, why).ConfigureAwait(false);
            return false;
        }
        await CheckAsync(owner).ConfigureAwait(false);
        return true;
    }

    /// <summary>Asks the licence server now and says its answer.</summary>
    public async Task CheckAsync(object owner)
    {
        // Stays on the caller's thread, where the answer is shown.
        var (_, message) = await check.RunAsync();
        await dialogs.InformAsync(owner, message).ConfigureAwait(false);
    }

    /// <summary>The QR activation over the given client, entering and checking through this till's gate.</summary>
    public QrActivation Activation(QrActivationClient client) => new(client, gate.EnterAsync, check.RunAsync);
}

/// <summary>The edition page of a till whose licence comes from Stratus (or the ERP, or the master).</summary>
public sealed class StratusLicenceRules(EditionService edition, StratusLicenceGate gate, StratusPlanCheck? plan, ITillDialogs dialogs,
    IClock clock)
{
    /// <summary>Whether this till can ask Stratus for its plan (not a second till, not an ERP till).</summary>
    public bool CanCheck => plan is not null;

    public async Task<(string Caption, bool Restricted)> StateAsync()
    {
        var current = await edition.RefreshAsync().ConfigureAwait(false);
        return (EditionDescription.Describe(current, clock.Now), current.Kind == EditionKind.Free || !gate.IsLicensed
            || current.State.Mode != LicenceMode.Full);
    }

    public async Task CheckAsync(object owner)
    {
        if (plan is null) return;
        // Stays on the caller's thread, where the answer is shown.
        var (_, message) = await plan.RunAsync();
        await dialogs.InformAsync(owner, message).ConfigureAwait(false);
    }
}

/// <summary>The edition a till runs as, in words.</summary>
public static class EditionDescription
{
    public static string Describe(Edition edition, DateTime now)
    {
        var name = edition.Kind switch
        {
            EditionKind.Desktop => "самостојна каса со лиценца",
            EditionKind.Stratus => "каса со Stratus",
            EditionKind.Erp => "каса со надворешен систем (ERP)",
            _ => $"бесплатна верзија (до {edition.State.ProductLimit} артикли)",
        };
        if (edition.Kind == EditionKind.Free) return name + ".";
        var until = edition.State.ValidUntil is { } day
            ? $", важи до {day.ToString("d.M.yyyy", CultureInfo.InvariantCulture)} (уште {Math.Max(0, (day.Date - now.Date).Days)} дена)"
            : string.Empty;
        return name + until + (edition.State.Mode == LicenceMode.Warning && edition.State.Message.Length > 0
            ? ". " + edition.State.Message
            : ".");
    }
}

/// <summary>
/// Once a day, when the floor or the shop opens: a free till is reminded that a licence can be
/// bought, and a licence about to run out says so.
/// </summary>
public static class LicenceNag
{
    public const string ShownKey = "licence.nag.day";

    public static async Task ShowAsync(object owner, IServiceProvider services, UserInfo user)
    {
        if (services.GetService<EditionService>() is not { } editions || services.GetService<ITillDialogs>() is not { } dialogs
            || services.GetService<ISettingsStore>() is not { } settings)
            return;
        var edition = editions.Current;
        string? text = edition.State.Mode == LicenceMode.Warning
            ? EditionDescription.Describe(edition, services.GetRequiredService<IClock>().Now)
            : edition.Kind == EditionKind.Free && editions.Allows(Feature.PurchaseReminder) && user.IsSupervisor
                ? $"Касата работи во бесплатна верзија (до {edition.State.ProductLimit} артикли). "
                  + "Со лиценца нема ограничување: Администрација → Систем → Лиценца."
                : null;
        if (text is null) return;
        var today = services.GetRequiredService<IClock>().Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        if (await settings.GetAsync(ShownKey) == today) return;
        await settings.SetAsync(ShownKey, today);
        await dialogs.InformAsync(owner, text).ConfigureAwait(false);
    }
}
