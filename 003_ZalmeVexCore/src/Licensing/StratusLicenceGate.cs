/*
 * Keeps the till's licence state. A signed payload and signature are stored in settings and
 * checked by LicenceVerifier against this till's id and the optional key, and only Stratus leases
 * are kept. StratusLicencePolicy turns the lease, the first refusal time, the clock and the
 * business day into a LicenceState. Until RefreshAsync runs, Current reflects an evaluation with
 * no lease and no refusal. AcceptAsync and RefusedAsync write settings first and then refresh, so
 * Current and Lease follow the stored values.
 */
using System.Globalization;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Core.Licensing;

public sealed class StratusLicenceGate
{
    public const string PayloadKey = "stratus.licence.payload";
    public const string SignatureKey = "stratus.licence.signature";
    public const string RefusedAtKey = "stratus.licence.refused_at";
    public const string CheckedAtKey = "stratus.licence.checked_at";
    public const string EverLicensedKey = "stratus.licence.ever";

    private readonly ISettingsStore _settings;
    private readonly IClock _clock;
    private readonly BusinessDay _businessDay;
    private readonly string _tillId;
    private readonly string? _publicKeyPem;
    /// <summary>
    /// These fields are volatile so that other threads see the latest reference written by
    /// RefreshAsync. The two are assigned one after the other, not as a pair.
    /// </summary>
    private volatile LicenceState _current;
    private volatile LicenceContent? _lease;

    public StratusLicenceGate(ISettingsStore settings, IClock clock, BusinessDay businessDay, Guid tillId, string? publicKeyPem = null)
    {
        _settings = settings;
        _clock = clock;
        _businessDay = businessDay;
        _tillId = tillId.ToString();
        _publicKeyPem = publicKeyPem;
        // The initial state is evaluated with no lease and no refusal, using the current local
        // time.
        _current = StratusLicencePolicy.Evaluate(null, null, System.DateTime.Now, businessDay);
    }

    public LicenceState Current => _current;
    public LicenceContent? Lease => _lease;
    /// <summary>
    /// Licensed only when a lease is held and the mode is not Free; RefreshAsync already drops the
    /// lease in Free mode.
    /// </summary>
    public bool IsLicensed => _lease is not null && _current.Mode != LicenceMode.Free;

    public async Task<LicenceContent?> ReadLeaseAsync(System.Threading.CancellationToken cancellationToken = default)
    {
        var payload = await _settings.GetAsync(PayloadKey, cancellationToken).ConfigureAwait(false);
        var signature = await _settings.GetAsync(SignatureKey, cancellationToken).ConfigureAwait(false);
        var content = LicenceVerifier.Verify(payload, signature, _tillId, _publicKeyPem);
        // A lease that verifies but is not a Stratus lease is treated as absent.
        return content is not null && content.IsStratus ? content : null;
    }

    public async Task<LicenceState> RefreshAsync(System.Threading.CancellationToken cancellationToken = default)
    {
        var lease = await ReadLeaseAsync(cancellationToken).ConfigureAwait(false);
        var refusedRaw = await _settings.GetAsync(RefusedAtKey, cancellationToken).ConfigureAwait(false);
        // A missing or unreadable refusal stamp becomes null.
        var refused = ParseTime(refusedRaw);
        var state = StratusLicencePolicy.Evaluate(lease, refused, _clock.Now, _businessDay);
        // In Free mode the lease is dropped even if it verified, so Lease stays null.
        _lease = state.Mode == LicenceMode.Free ? null : lease;
        _current = state;
        return state;
    }

    public async Task<bool> AcceptAsync(string payload, string signature, System.Threading.CancellationToken cancellationToken = default)
    {
        var content = LicenceVerifier.Verify(payload, signature, _tillId, _publicKeyPem);
        // Rejected input leaves every stored setting untouched.
        if (content is null || !content.IsStratus)
        {
            return false;
        }
        await _settings.SetAsync(PayloadKey, payload, cancellationToken).ConfigureAwait(false);
        await _settings.SetAsync(SignatureKey, signature, cancellationToken).ConfigureAwait(false);
        // Clearing the refusal stamp lets the policy evaluate the new lease without an earlier
        // refusal.
        await _settings.SetAsync(RefusedAtKey, null, cancellationToken).ConfigureAwait(false);
        await _settings.SetAsync(CheckedAtKey, Stamp(_clock.Now), cancellationToken).ConfigureAwait(false);
        await _settings.SetAsync(EverLicensedKey, "1", cancellationToken).ConfigureAwait(false);
        // The refresh rereads from settings, so Current reflects what was just stored.
        await RefreshAsync(cancellationToken).ConfigureAwait(false);
        return true;
    }

    public async Task RefusedAsync(System.Threading.CancellationToken cancellationToken = default)
    {
        var existing = await _settings.GetAsync(RefusedAtKey, cancellationToken).ConfigureAwait(false);
        // Only the first refusal time is recorded; later refusals keep it and update only the
        // check time.
        if (string.IsNullOrEmpty(existing))
        {
            await _settings.SetAsync(RefusedAtKey, Stamp(_clock.Now), cancellationToken).ConfigureAwait(false);
        }
        await _settings.SetAsync(CheckedAtKey, Stamp(_clock.Now), cancellationToken).ConfigureAwait(false);
        await RefreshAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<bool> WasEverLicensedAsync(System.Threading.CancellationToken cancellationToken = default)
    {
        var value = await _settings.GetAsync(EverLicensedKey, cancellationToken).ConfigureAwait(false);
        return value == "1";
    }

    public async Task<DateTime?> CheckedAtAsync(System.Threading.CancellationToken cancellationToken = default)
    {
        return ParseTime(await _settings.GetAsync(CheckedAtKey, cancellationToken).ConfigureAwait(false));
    }

    /// <summary>
    /// The round-trip "O" format keeps the DateTime kind, which ParseTime restores with
    /// RoundtripKind.
    /// </summary>
    private static string Stamp(DateTime value) => value.ToString("O", CultureInfo.InvariantCulture);

    private static DateTime? ParseTime(string? text)
    {
        // Null or malformed text yields null instead of throwing.
        return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed) ? parsed : null;
    }
}
