using System.Globalization;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Core.Application;

/// <summary>A product's menu extras for the QR menu: its allergen mask and a short description.</summary>
public sealed record ProductMenuInfo(long ProductId, int Allergens, string Description);

/// <summary>
/// How QR ordering from the table works: whether it is on, whether drinks go straight through
/// without the waiter's confirmation, whether guests pick up at the bar, which groups are drinks,
/// and the name the menu shows.
/// </summary>
public sealed record QrOrderSettings(bool Enabled, bool DrinksDirect, bool PickupAtBar, IReadOnlyList<long> DrinkGroups, string StoreName)
{
    public static async Task<QrOrderSettings> LoadAsync(ISettingsStore settings, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var enabled = await settings.GetBoolAsync(QrOrderSettingKeys.Enabled, false, cancellationToken).ConfigureAwait(false);
        var confirm = await settings.GetAsync(QrOrderSettingKeys.Confirm, cancellationToken).ConfigureAwait(false);
        var pickup = await settings.GetAsync(QrOrderSettingKeys.Pickup, cancellationToken).ConfigureAwait(false);
        var groups = await settings.GetAsync(QrOrderSettingKeys.DrinkGroups, cancellationToken).ConfigureAwait(false);
        var store = await settings.GetAsync(QrOrderSettingKeys.StoreName, cancellationToken).ConfigureAwait(false);
        return new QrOrderSettings(
            enabled,
            confirm == QrOrderSettingKeys.ConfirmDrinksDirect,
            pickup == QrOrderSettingKeys.PickupBar,
            (groups ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(g => long.TryParse(g, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) ? id : 0)
                .Where(id => id > 0).ToList(),
            store ?? string.Empty);
    }

    public async Task SaveAsync(ISettingsStore settings, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        await settings.SetAsync(QrOrderSettingKeys.Enabled, Enabled ? "true" : "false", cancellationToken).ConfigureAwait(false);
        await settings.SetAsync(QrOrderSettingKeys.Confirm,
            DrinksDirect ? QrOrderSettingKeys.ConfirmDrinksDirect : QrOrderSettingKeys.ConfirmAlways, cancellationToken).ConfigureAwait(false);
        await settings.SetAsync(QrOrderSettingKeys.Pickup,
            PickupAtBar ? QrOrderSettingKeys.PickupBar : QrOrderSettingKeys.PickupTable, cancellationToken).ConfigureAwait(false);
        await settings.SetAsync(QrOrderSettingKeys.DrinkGroups,
            string.Join(",", DrinkGroups.Select(g => g.ToString(CultureInfo.InvariantCulture))), cancellationToken).ConfigureAwait(false);
        await settings.SetAsync(QrOrderSettingKeys.StoreName, StoreName.Trim(), cancellationToken).ConfigureAwait(false);
    }
}

/// <summary>A QR order as Stratus holds it: its lines as JSON, its state and who last moved it.</summary>
public sealed record RemoteQrOrder(long Id, string Token, string Table, string LinesJson, long TotalMinor, string Status,
    DateTime CreatedAt, DateTime? StatusAt, string By, string Reason);

/// <summary>A QR order as this till keeps it, with the waiter who claimed it and the bill it went to.</summary>
public sealed record QrOrder(long Id, string Token, string Table, string LinesJson, long TotalMinor, string Status,
    DateTime CreatedAt, string? ClaimedBy, Guid? DocumentId);
