using System.Globalization;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Ports;
using ZalmeVex.Stratus;

namespace ZalmeVex.Till;

/// <summary>What is typed on the Stratus page: the address, the till's key, plain http, the sync minutes.</summary>
public sealed record StratusTyped(string Url, string Key, bool AllowHttp, string SyncMinutes);

/// <summary>
/// The Stratus page's work: which destination (production or test) the till sends to, activating
/// a key there, a sync now, and returning to a till on its own.
/// </summary>
public sealed class StratusConnection(ISettingsStore settings, StratusOptions options, StratusClient client, MasterDataSync sync,
    OutboxUploader outbox, SyncSignals? signals)
{
    public StratusOptions Options => options;

    /// <summary>The stored values, as the page's fields show them.</summary>
    public StratusTyped Current => new(options.BaseUrl, options.ApiKey, options.AllowHttp,
        ((int)options.SyncInterval.TotalMinutes).ToString(CultureInfo.InvariantCulture));

    public string Title => options.UseTest ? "Поврзување со Stratus — ТЕСТ" : "Поврзување со Stratus";

    private string UrlKey => options.UseTest ? StratusOptions.TestBaseUrlKey : StratusOptions.BaseUrlKey;
    private string ApiKeyKey => options.UseTest ? StratusOptions.TestApiKeyKey : StratusOptions.ApiKeyKey;
    private string PosKey => options.UseTest ? StratusOptions.TestPosIdKey : StratusOptions.PosIdKey;

    public async Task<string> StateAsync()
    {
        if (!options.IsConfigured) return "Не е поврзан: касата работи самостојно.";
        var pending = await outbox.PendingCountAsync().ConfigureAwait(false);
        var since = await settings.GetAsync(StratusOptions.ConnectedAtKey).ConfigureAwait(false);
        return $"Поврзан со {options.BaseUrl} ({options.EnvironmentName}), продажно место {options.PosId}"
            + (string.IsNullOrEmpty(since) ? string.Empty : $", од {since}") + $". Чекаат за праќање: {pending}.";
    }

    /// <summary>Switches the destination; what was typed stays with the one left. Null when nothing changed.</summary>
    public async Task<string?> ChooseAsync(bool useTest, StratusTyped typed)
    {
        if (useTest == options.UseTest) return null;
        await settings.SetAsync(UrlKey, typed.Url.Trim()).ConfigureAwait(false);
        await settings.SetAsync(ApiKeyKey, typed.Key.Trim()).ConfigureAwait(false);
        await settings.SetAsync(StratusOptions.UseTestKey, useTest ? "1" : "0").ConfigureAwait(false);
        await options.LoadAsync(settings).ConfigureAwait(false);
        return $"Касата сега праќа во {options.EnvironmentName}.";
    }

    /// <summary>Saves what was typed, signs in with the key and, once Stratus takes it, syncs; <paramref name="log"/> runs on the caller's thread.</summary>
    public async Task ActivateAsync(StratusTyped typed, Action<string> log)
    {
        var url = typed.Url.Trim().TrimEnd('/');
        var key = typed.Key.Trim();
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || !(uri.Scheme == "https" || (uri.Scheme == "http" && typed.AllowHttp)))
        {
            log("Адресата мора да почнува со https:// (http:// само со дозволата за тестирање).");
            return;
        }
        if (key.Length == 0)
        {
            log("Внесете го клучот на продажното место.");
            return;
        }
        if (!int.TryParse(typed.SyncMinutes.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var minutes) || minutes is < 1 or > 1440)
        {
            log("Синхронизацијата е на секои 1 до 1440 минути.");
            return;
        }
        await settings.SetAsync(UrlKey, url);
        await settings.SetAsync(ApiKeyKey, key);
        await settings.SetAsync("network.allowHttp", typed.AllowHttp ? "1" : "0");
        await settings.SetAsync(StratusOptions.SyncMinutesKey, minutes.ToString(CultureInfo.InvariantCulture));
        await options.LoadAsync(settings);
        log("Се поврзува…");
        var token = await client.GetTokenAsync();
        if (token is not { Success: true })
        {
            log("Stratus не го прифати клучот: " + (token?.ErrorDescription is { Length: > 0 } why ? why : client.LastError));
            return;
        }
        await settings.SetAsync(PosKey, token.PosId.ToString(CultureInfo.InvariantCulture));
        await settings.SetAsync(StratusOptions.ConnectedAtKey, DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
        await options.LoadAsync(settings);
        log($"Поврзано: продажно место {token.PosId}.");
        await SyncNowAsync(log);
    }

    /// <summary>Takes what Stratus holds and sends what waits, saying how it went.</summary>
    public async Task SyncNowAsync(Action<string> log)
    {
        if (!options.IsConfigured)
        {
            log("Касата не е поврзана со Stratus.");
            return;
        }
        log("Се синхронизира…");
        var report = await sync.RunAsync();
        log(report.Failed ? "Синхронизацијата не успеа: " + report.Error : "Преземено: " + report);
        var sent = await outbox.RunAsync();
        log($"Испратено: {sent}.");
        signals?.PullNow();
    }

    /// <summary>Returns the till to working on its own; null when not confirmed.</summary>
    public async Task<string?> DisconnectAsync(object owner, ITillDialogs dialogs)
    {
        if (!await dialogs.AskAsync(owner, "Касата повеќе нема да праќа во Stratus и нема да зема од него. Да се исклучи?",
                "Исклучи", danger: true).ConfigureAwait(false))
            return null;
        await settings.SetAsync(UrlKey, null).ConfigureAwait(false);
        await settings.SetAsync(ApiKeyKey, null).ConfigureAwait(false);
        await settings.SetAsync(PosKey, null).ConfigureAwait(false);
        await settings.SetAsync(StratusOptions.ConnectedAtKey, null).ConfigureAwait(false);
        await options.LoadAsync(settings).ConfigureAwait(false);
        return "Stratus е исклучен: касата работи самостојно.";
    }

    /// <summary>Why the items and users cannot be moved to Stratus now; null when they can.</summary>
    public string? WhyNoMigration() =>
        options.IsConfigured ? null : "Прво поврзете ја касата со Stratus („Зачувај и активирај“).";
}
