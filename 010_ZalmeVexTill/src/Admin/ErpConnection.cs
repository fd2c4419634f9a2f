using System.Globalization;
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Licensing;
using ZalmeVex.Core.Ports;
using ZalmeVex.Erp;
using ZalmeVex.Stratus;

namespace ZalmeVex.Till;

/// <summary>What a look at the ERP's address found: its name and company, or why it did not answer.</summary>
public sealed record ErpProbe(bool Bad, string Text);

/// <summary>The ERP page's state line: the licence, whether the ERP is the backend, the connection.</summary>
public sealed record ErpState(bool IsErp, string Licence, bool LicenceBad, string State);

/// <summary>
/// The ERP page's work: the address, this till's key (made here, typed into the ERP), looking at
/// the ERP, making it the till's backend or leaving it, a pull now and the licence.
/// </summary>
public sealed class ErpConnection(IServiceProvider services, ITillDialogs dialogs)
{
    private const string AllowHttpKey = "network.allowHttp";

    private ISettingsStore Settings => services.GetRequiredService<ISettingsStore>();
    private BackendSelection Backend => services.GetRequiredService<BackendSelection>();

    public ErpOptions Options => services.GetRequiredService<ErpOptions>();

    /// <summary>The till's sync status, told when a pull starts and ends.</summary>
    public StratusStatus Status => services.GetRequiredService<StratusStatus>();

    public bool IsErp => Backend.IsErp;

    public async Task SetAllowHttpAsync(bool allow)
    {
        await Settings.SetAsync(AllowHttpKey, allow ? "1" : "0").ConfigureAwait(false);
        Options.AllowHttp = allow;
    }

    /// <summary>This till's key; made and kept the first time it is asked for.</summary>
    public async Task<string> EnsureKeyAsync()
    {
        var key = await Settings.GetAsync(ErpOptions.KeyKey).ConfigureAwait(false);
        if (!string.IsNullOrEmpty(key)) return Options.Key = key;
        return await SaveKeyAsync(ErpKey.Generate()).ConfigureAwait(false);
    }

    /// <summary>A new key, once confirmed: the ERP must then be given it.</summary>
    public async Task<string?> NewKeyAsync(object owner)
    {
        if (!await dialogs.AskAsync(owner, "Со нов клуч ERP ја препознава касата дури кога и ќе го внесете новиот клуч. Нов клуч?",
                "Нов клуч", danger: IsErp).ConfigureAwait(false))
            return null;
        return await SaveKeyAsync(ErpKey.Generate()).ConfigureAwait(false);
    }

    private async Task<string> SaveKeyAsync(string key)
    {
        await Settings.SetAsync(ErpOptions.KeyKey, key).ConfigureAwait(false);
        return Options.Key = key;
    }

    /// <summary>The typed address, checked; null (and said why) when it is not one the till may use.</summary>
    public async Task<string?> UrlAsync(object owner, string text)
    {
        var url = text.Trim().TrimEnd('/');
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme == "https" || (uri.Scheme == "http" && Options.AllowHttp)))
            return url;
        await dialogs.InformAsync(owner, uri?.Scheme == "http"
            ? "Адресата е http://: дозволете http:// (само за тестирање) или користете https://."
            : "Внесете адреса како https://erp.example").ConfigureAwait(false);
        return null;
    }

    /// <summary>Asks the ERP at <paramref name="url"/> who it is, with this till's key.</summary>
    public async Task<ErpProbe> ProbeAsync(string url)
    {
        var options = new ErpOptions { BaseUrl = url, Key = await EnsureKeyAsync().ConfigureAwait(false), TillId = Options.TillId,
            AppVersion = Options.AppVersion, AllowHttp = Options.AllowHttp };
        var call = await new ErpClient(services.GetRequiredService<HttpClient>(), options).GetInfoAsync().ConfigureAwait(false);
        if (!call.Ok || call.Value is not { } info) return new ErpProbe(true, "ERP не одговори: " + call.Message);
        if (!info.IsCompatible) return new ErpProbe(true, $"ERP зборува протокол {info.Protocol}, касата 1.x.");
        return new ErpProbe(false, $"{info.Erp.Name} {info.Erp.Version} — {info.Company.Name}"
            + (info.Till.Name.Length > 0 ? $", каса „{info.Till.Name}“" : string.Empty));
    }

    /// <summary>Looks at the ERP and, when it answers, makes it the till's backend.</summary>
    public async Task<bool> ConnectAsync(object owner, string url, Action<ErpProbe> probed)
    {
        // Stays on the caller's thread: the page shows the probe and asks on it.
        var probe = await ProbeAsync(url);
        probed(probe);
        if (probe.Bad) return false;
        if (!await dialogs.AskAsync(owner, "Артиклите, корисниците и цените ќе доаѓаат од ERP, а сметките ќе одат таму. Да се поврзе?",
                "Поврзи").ConfigureAwait(false))
            return false;
        var settings = Settings;
        await settings.SetAsync(ErpOptions.BaseUrlKey, url).ConfigureAwait(false);
        await settings.SetAsync(ErpOptions.ConnectedAtKey, DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture))
            .ConfigureAwait(false);
        await Options.LoadAsync(settings).ConfigureAwait(false);
        await Backend.SaveAsync(settings, true).ConfigureAwait(false);
        await services.GetRequiredService<DesktopLicenceGate>().RefreshAsync().ConfigureAwait(false);
        services.GetRequiredService<SyncSignals>().PullNow();
        return true;
    }

    /// <summary>Returns the till to its own catalogue (or Stratus); false when not confirmed.</summary>
    public async Task<bool> DisconnectAsync(object owner)
    {
        if (!await dialogs.AskAsync(owner, "Касата повеќе нема да зема од ERP ниту да праќа таму. Да се откачи?", "Откачи", danger: true)
                .ConfigureAwait(false))
            return false;
        await Backend.SaveAsync(Settings, false).ConfigureAwait(false);
        await Settings.SetAsync(ErpOptions.ConnectedAtKey, null).ConfigureAwait(false);
        await services.GetRequiredService<DesktopLicenceGate>().RefreshAsync().ConfigureAwait(false);
        return true;
    }

    /// <summary>Wakes the pull now.</summary>
    public void PullNow(object owner)
    {
        services.GetRequiredService<SyncSignals>().PullNow();
        dialogs.Toast(owner, "Синхронизацијата почна.");
    }

    /// <summary>
    /// Takes a licence for the external system. It is verified before it is kept: with no
    /// verifying key on this till none verifies, and the till stays in its free mode.
    /// </summary>
    public async Task<bool> EnterLicenceAsync(object owner, string text)
    {
        var grant = LicenceText.Read(text, null);
        if (grant is null || grant.IsDesktop)
        {
            await dialogs.InformAsync(owner, grant is null
                ? "Ова не е лиценца за надворешен систем. Копирајте ја целата лиценца."
                : "Ова е лиценца за самостојна каса. Се внесува во „Лиценца“.").ConfigureAwait(false);
            return false;
        }
        await Settings.SetAsync("erp.licence", text.Trim());
        await CheckLicenceAsync(owner).ConfigureAwait(false);
        return true;
    }

    /// <summary>Reads the licence state again and says it.</summary>
    public async Task CheckLicenceAsync(object owner)
    {
        // Stays on the caller's thread, where the message is shown.
        var edition = await services.GetRequiredService<EditionService>().RefreshAsync();
        await dialogs.InformAsync(owner, LicenceLine(edition)).ConfigureAwait(false);
    }

    private static string LicenceLine(Edition edition) => edition.Kind == EditionKind.Erp
        ? "Лиценца: " + edition.State.Message
        : "Без лиценца за надворешен систем: касата работи во бесплатен режим. " + edition.State.Message;

    public async Task<ErpState> StateAsync()
    {
        var edition = services.GetRequiredService<EditionService>().Current;
        var since = await Settings.GetAsync(ErpOptions.ConnectedAtKey).ConfigureAwait(false);
        var state = !IsErp
            ? "Не е поврзана: касата не работи со ERP."
            : $"Поврзана со {Options.BaseUrl}" + (string.IsNullOrEmpty(since) ? "." : $" од {since}.")
              + (Status.LastSyncFailed ? " Последната синхронизација не успеа." : string.Empty);
        return new ErpState(IsErp, LicenceLine(edition), edition.Kind != EditionKind.Erp, state);
    }
}
