using System.Globalization;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Licensing;
using ZalmeVex.Core.Ports;
using ZalmeVex.Data;

namespace ZalmeVex.Till;

/// <summary>What the general page shows and saves.</summary>
public sealed record GeneralChoice(string Vertical, string ScreenMode, TimeOnly DayStart, int AutoLogoutSeconds, bool IsVatPayer,
    bool LoginRoom, bool LoginAnimation, bool CashWholeDenars);

/// <summary>How the till's time stands after a check.</summary>
public sealed record GeneralClock(string Text, bool NeedsAttention, DateTime Now);

/// <summary>How a save went: the words, and whether they tell of a problem.</summary>
public sealed record GeneralSaved(bool Bad, string Message);

/// <summary>
/// The general page's checks and work: the till's mode (restaurant or shop), its screen, business
/// day, automatic logout and VAT, the login screen and cash rounding, and a check of its time.
/// </summary>
public sealed class GeneralSettingsRules(TerminalSettings terminal, IDbBridge db, IDocumentStore documents, TrustedClock clock,
    ClockSync sync, BusinessDay? businessDay, ISettingsStore settings, CashRounding? rounding, EditionService? edition)
{
    /// <summary>A time further off than this asks for attention.</summary>
    private static readonly TimeSpan FarOff = TimeSpan.FromMinutes(2);

    /// <summary>The mode the licence holds the till to (a plan without tables is a shop); null when the page may choose.</summary>
    public string? LicensedMode =>
        edition is { Current.Kind: not EditionKind.Free } licensed && !licensed.Allows(Feature.Tables) ? "Продавница (по лиценца)" : null;

    public string TillText => $"{terminal.Name} · {terminal.PosName} · {(terminal.Role == "Client" ? "втора каса" : "главна каса")}";

    /// <summary>Whether the chosen mode differs from the one the till runs in (it switches when the administration closes).</summary>
    public bool Switches(string vertical) => !string.Equals(vertical, terminal.Vertical, StringComparison.OrdinalIgnoreCase);

    public async Task<GeneralChoice> LoadAsync() => new(terminal.Vertical, terminal.DefaultScreenMode, terminal.BusinessDayStart,
        terminal.AutoLogoutSeconds, terminal.IsVatPayer,
        string.Equals(await settings.GetAsync(LoginRules.ScreenKey).ConfigureAwait(false), "Room", StringComparison.OrdinalIgnoreCase),
        await settings.GetBoolAsync(LoginRules.AnimationKey, true).ConfigureAwait(false),
        CashRounding.Parse(await settings.GetAsync(TillServices.CashRoundingKey).ConfigureAwait(false)));

    /// <summary>Checks and saves; null when the operator stepped back.</summary>
    public async Task<GeneralSaved?> SaveAsync(object owner, ITillDialogs dialogs, GeneralChoice choice)
    {
        if (LicensedMode is not null) choice = choice with { Vertical = terminal.Vertical };
        if (choice.AutoLogoutSeconds is < 0 or > 3600) return new GeneralSaved(true, "Автоматската одјава е од 0 до 3600 секунди.");
        var open = (await documents.GetOpenAsync()).Count;
        if ((Switches(choice.Vertical) || choice.DayStart != terminal.BusinessDayStart || choice.IsVatPayer != terminal.IsVatPayer) && open > 0)
            return new GeneralSaved(true, $"Има {open} отворени сметки: режимот, почетокот на денот и ДДВ се менуваат кога се затворени.");
        if (choice.IsVatPayer != terminal.IsVatPayer && !await dialogs.AskAsync(owner, choice.IsVatPayer
                ? "Касата станува даночен обврзник: артиклите продаваат со своите ДДВ групи. Продолжи?"
                : "Касата повеќе не е даночен обврзник: сè се продава во група Г. Продолжи?", "Продолжи").ConfigureAwait(false))
            return null;

        terminal.Vertical = choice.Vertical;
        terminal.DefaultScreenMode = choice.ScreenMode;
        terminal.BusinessDayStart = choice.DayStart;
        terminal.AutoLogoutSeconds = choice.AutoLogoutSeconds;
        terminal.IsVatPayer = choice.IsVatPayer;
        await terminal.SaveAsync(db).ConfigureAwait(false);
        if (businessDay is not null) businessDay.Start = choice.DayStart;
        await settings.SetAsync(LoginRules.ScreenKey, choice.LoginRoom ? "Room" : "Pin").ConfigureAwait(false);
        await settings.SetAsync(LoginRules.AnimationKey, choice.LoginAnimation ? "true" : "false").ConfigureAwait(false);
        await settings.SetAsync(TillServices.CashRoundingKey, choice.CashWholeDenars ? "1" : "0").ConfigureAwait(false);
        if (rounding is not null) rounding.WholeDenars = choice.CashWholeDenars;
        return new GeneralSaved(false, "Поставките се зачувани.");
    }

    /// <summary>Asks the time sources again and says how the till's time stands.</summary>
    public async Task<GeneralClock> CheckClockAsync()
    {
        var check = await sync.RunAsync().ConfigureAwait(false);
        if (!check.Trusted)
            return new GeneralClock(check.Behind is { } behind
                ? $"Времето на касата е вратено наназад ({behind.TotalMinutes:0} мин.). Проверете го часовникот."
                : "Ниту еден извор на точно време не одговори. Проверете ја врската и часовникот.", true, clock.Now);
        var off = check.Offset.Duration();
        return new GeneralClock($"Точно време од {check.Source}; часовникот на касата отстапува {off.TotalSeconds.ToString("0", CultureInfo.InvariantCulture)} с.",
            off > FarOff, clock.Now);
    }
}
