using Microsoft.Extensions.Logging;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Stratus;

/// <summary>
/// The back-and-forth with Stratus over the QR menu.
///
/// Two jobs, kept apart so one of them failing never stops the other:
///
/// - <b>publishing the menu</b>. The menu is built from what the till sells
///   now and sent when it changed. Pictures are uploaded one at a time, and
///   only the ones Stratus does not have already (it says which), and never
///   more than a few a run.
///
/// - <b>picking up the orders</b>. Whatever has been made on a phone is read in
///   and merged into the till's orders.
///
/// Every call from here can fail - Stratus being down, the internet going -
/// and none of those are allowed to reach the till: they are just what did not
/// happen this run, and the next one tries again.
/// </summary>
public sealed class QrOrderSync
{
    /// <summary>The most pictures gone up in one run.</summary>
    private const int PicturesPerPass = 20;

    /// <summary>
    /// Holds the hash of the last menu that went up with all its pictures, or an empty string when
    /// that run was left incomplete.
    /// </summary>
    private const string SentMenu = "qr.menuHash";

    /// <summary>How long an unchanged menu goes without being sent up again.</summary>
    private static readonly TimeSpan Republish = TimeSpan.FromMinutes(10);

    private readonly StratusClient _client;
    private readonly QrOrders _orders;
    private readonly Func<CancellationToken, Task<QrMenu?>> _buildMenu;
    private readonly Func<long, byte[]?> _pictureOf;
    private readonly ISettingsStore _settings;
    private readonly ILogger? _log;

    /// <summary>
    /// Asked before each run; when it answers false, the run does nothing.
    /// Null means always go ahead.
    /// </summary>
    public Func<bool>? Allowed { get; set; }

    /// <summary>
    /// Kept only in memory, so after a restart the first run sends the menu up again even when the
    /// hash matches.
    /// </summary>
    private DateTime _published = DateTime.MinValue;

    public QrOrderSync(StratusClient client, QrOrders orders,
        Func<CancellationToken, Task<QrMenu?>> buildMenu, Func<long, byte[]?> pictureOf,
        ISettingsStore settings, ILogger? log = null)
    {
        _client = client;
        _orders = orders;
        _buildMenu = buildMenu;
        _pictureOf = pictureOf;
        _settings = settings;
        _log = log;
    }

    /// <summary>One run: publish if there is anything new, then pick up the orders.</summary>
    public async Task RunAsync(CancellationToken cancellationToken = default)
    {
        // Only an explicit false stops the run; a null callback lets it go ahead.
        if (Allowed?.Invoke() == false) return;

        // Each job has its own catch so a failed publish still lets orders be read; cancellation
        // is let through to stop the whole run.
        try { await PublishAsync(cancellationToken).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log?.LogWarning(ex, "Stratus: the QR menu could not be published");
        }

        try { await PullAsync(cancellationToken).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log?.LogWarning(ex, "Stratus: the QR orders could not be read");
        }
    }

    /// <summary>
    /// Sends the menu up if it is not what Stratus already has, and then any of
    /// its pictures Stratus does not have yet. Returns true when the menu is
    /// now fully up to date.
    /// </summary>
    public async Task<bool> PublishAsync(CancellationToken cancellationToken = default)
    {
        var menu = await _buildMenu(cancellationToken).ConfigureAwait(false);
        if (menu is null) return false;

        var sent = await _settings.GetAsync(SentMenu, cancellationToken).ConfigureAwait(false);
        // A matching hash is skipped only for ten minutes, after which the same menu is sent again
        // so Stratus can report pictures it has lost.
        if (sent == menu.Hash && DateTime.Now - _published < Republish) return true;

        var first = await _client.PutQrMenuAsync(menu.Json, menu.Hash, cancellationToken).ConfigureAwait(false);
        if (first is null || !first.Success) return false;

        var complete = true;
        var uploaded = 0;
        // Distinct keeps a picture named twice from being uploaded twice or counted twice against
        // the limit.
        foreach (var picture in first.Missing.Distinct())
        {
            // Pictures not in this menu are skipped and do not make the run incomplete.
            if (!menu.Pictures.TryGetValue(picture, out var stockId)) continue;
            // The limit is checked before the next upload, so at most 20 go up; a 21st missing
            // picture marks the run incomplete.
            if (uploaded >= PicturesPerPass) { complete = false; break; }

            var bytes = _pictureOf(stockId);
            // A picture whose bytes no longer match the hash Stratus asked for is left out, and
            // the run counts as incomplete.
            if (bytes is null || QrMenuBuilder.PictureHash(bytes) != picture) { complete = false; continue; }

            var answer = await _client.PutQrPictureAsync(picture, bytes, cancellationToken).ConfigureAwait(false);
            // A failed upload ends the run, as the rest would likely fail the same way.
            if (answer is null || !answer.Success) { complete = false; break; }
            uploaded++;
        }

        // Clearing the stored hash makes the next run send the menu again rather than wait out the
        // ten minutes.
        await _settings.SetAsync(SentMenu, complete ? menu.Hash : string.Empty, cancellationToken).ConfigureAwait(false);
        _published = DateTime.Now;
        return complete;
    }

    /// <summary>Reads what phones have ordered and merges it in.</summary>
    public async Task PullAsync(CancellationToken cancellationToken = default)
    {
        var answer = await _client.GetQrOrdersAsync(cancellationToken).ConfigureAwait(false);
        if (answer is null || !answer.Success) return;

        await _orders.MergeAsync([.. answer.Orders.Select(o => new RemoteQrOrder(
            o.Id, o.Token, o.Table, o.Lines,
            o.Total, o.Status,
            ParseTime(o.CreatedAt) ?? DateTime.Now, ParseTime(o.StatusAt), o.By, o.Reason))], cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Reads a time Stratus has sent back. Null when it cannot be read.</summary>
    internal static DateTime? ParseTime(string? text) =>
        DateTime.TryParse(text, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var at) ? at : null;
}
