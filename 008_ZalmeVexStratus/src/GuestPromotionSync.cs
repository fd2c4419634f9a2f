using ZalmeVex.Core.Ports;
using Microsoft.Extensions.Logging;

namespace ZalmeVex.Stratus;

/// <summary>
///     Brings the guest-screen promotion pictures from Stratus down into the local copy. A listing
///     that matches what the till already holds changes nothing; otherwise only the pictures not
///     held yet are downloaded, and each is checked against its hash.
/// </summary>
public sealed class GuestPromotionSync
{
    /// <summary>
    ///     Entity of the guest-screen promotions.
    /// </summary>
    public const string Entity = "guestscreen";

    private readonly StratusClient _client;
    private readonly IGuestPromotionStore _store;
    private readonly ILogger? _log;

    public GuestPromotionSync(StratusClient client, IGuestPromotionStore store, ILogger? log = null)
    {
        _client = client;
        _store = store;
        _log = log;
    }

    /// <summary>Raised after the local copy was replaced with the pictures from Stratus.</summary>
    public static event EventHandler? Changed;

    /// <summary>One pass: -1 when nothing could be read, 0 when the local copy already knows it all, otherwise the number of pictures downloaded.</summary>
    public async Task<int> RunAsync(CancellationToken cancellationToken = default)
    {
        var listing = await _client.GetGuestPromotionsAsync(cancellationToken).ConfigureAwait(false);
        if (listing is null || !listing.Success)
        {
            _log?.LogDebug("Guest pictures: {Error}", _client.LastError);
            return -1;
        }

        // only the pictures that came from Stratus are compared with the listing
        var held = (await _store.GetAllAsync(cancellationToken).ConfigureAwait(false))
            .Where(p => p.IsFromStratus && p.RemoteKey is not null).ToList();
        var offered = listing.Pictures.Select(p => (Key: p.Id.ToString(System.Globalization.CultureInfo.InvariantCulture), p.Hash)).ToList();
        // The comparison is order-sensitive: the same pictures in a different order still trigger
        // a full replace, though nothing is downloaded for them.
        if (offered.SequenceEqual(held.Select(p => (p.RemoteKey!, p.Hash ?? string.Empty))))
            return 0;

        var pictures = new List<(string RemoteKey, string? Hash, byte[] Image)>(offered.Count);
        var downloaded = 0;
        foreach (var (key, hash) in offered)
        {
            // A held picture is reused only when both key and hash match; a changed hash forces a
            // fresh download.
            var have = held.FirstOrDefault(p => p.RemoteKey == key && p.Hash == hash);
            if (have is not null)
            {
                pictures.Add((key, hash, have.Image));
                continue; // the picture behind a row this till already holds is the same
            }

            // Keys come from numeric ids formatted with the invariant culture, so parsing them
            // back with the same culture round-trips.
            var bytes = await DownloadAsync(long.Parse(key, System.Globalization.CultureInfo.InvariantCulture), hash, cancellationToken).ConfigureAwait(false);
            if (bytes is not null)
            {
                pictures.Add((key, hash, bytes));
                downloaded++;
            }
        }
        // Pictures that failed to download are left out, so the replace drops them locally; the
        // next pass sees a mismatch and retries.
        await _store.ReplaceFromStratusAsync(pictures, cancellationToken).ConfigureAwait(false);
        Changed?.Invoke(this, EventArgs.Empty);
        // Reused pictures are not counted, so a reorder-only change returns 0 while the store is
        // still replaced and Changed is raised.
        return downloaded;
    }

    private async Task<byte[]?> DownloadAsync(long id, string? hash, CancellationToken cancellationToken)
    {
        var response = await _client.GetGuestPromotionAsync(id, cancellationToken).ConfigureAwait(false);
        if (response is null || !response.Success || response.Pictures.FirstOrDefault() is not { } offered)
        {
            _log?.LogWarning("Guest picture {Id}: download failed — {Error}", id, _client.LastError);
            return null;
        }

        try
        {
            var bytes = Convert.FromBase64String(offered.Content);
            // The hash is compared as hex ignoring case; a null hash never matches, so such a
            // picture is always dropped.
            if (!Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes))
                    .Equals(hash, StringComparison.OrdinalIgnoreCase))
            {
                _log?.LogWarning("Guest picture {Id} does not match its hash and was dropped", id);
                return null;
            }
            return bytes;
        }
        catch (FormatException)
        {
            _log?.LogWarning("Guest picture {Id} did not arrive as base64", id);
            return null;
        }
    }
}
