using System.Globalization;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Avalonia.Admin;

/// <summary>
/// Whether this till's licence terms were accepted: the moment of acceptance is kept in the
/// settings, and a till without it shows the terms before anything else.
/// </summary>
public static class Licence
{
    /// <summary>The setting that holds when the terms were accepted.</summary>
    public const string AcceptedKey = "licence.terms_accepted_at";

    public static async Task<bool> IsAcceptedAsync(ISettingsStore settings) =>
        !string.IsNullOrWhiteSpace(await settings.GetAsync(AcceptedKey));

    public static Task AcceptAsync(ISettingsStore settings, DateTime now) =>
        settings.SetAsync(AcceptedKey, now.ToString("O", CultureInfo.InvariantCulture));
}
