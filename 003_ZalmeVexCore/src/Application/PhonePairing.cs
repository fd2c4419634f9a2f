using System.Security.Cryptography;
using System.Text;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Core.Application;

/// <summary>
/// Pairing a phone, a kitchen screen, a scanner or a second till: the till shows a short-lived
/// code (a QR with a link, or six digits for a till), the device redeems it once and gets a
/// token for good, and every later request is recognised by that token. Only the token's hash is
/// stored. The licence's allowance caps how many devices of each kind may be paired.
/// </summary>
public sealed class PhonePairing
{
    /// <summary>How long a shown code can be redeemed.</summary>
    public static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(10);

    /// <summary>How often a device's last-seen time is written at most.</summary>
    private static readonly TimeSpan SeenEvery = TimeSpan.FromMinutes(1);

    private readonly record struct Pending(long UserId, DeviceKind Kind, IReadOnlyList<long>? Stations, bool Remote, DateTime Until);

    private readonly Lock _gate = new();
    private readonly Dictionary<string, Pending> _codes = new(StringComparer.Ordinal);
    private readonly IPhoneStore _store;
    private readonly IClock _clock;
    private readonly IPhoneAllowance _allowance;
    private readonly IAuditLog? _audit;

    public PhonePairing(IPhoneStore store, IClock clock, IPhoneAllowance? allowance = null, IAuditLog? audit = null)
    {
        _store = store;
        _clock = clock;
        _allowance = allowance ?? new UnlimitedPhones();
        _audit = audit;
    }

    /// <summary>
    /// A new code for a device of the kind, issued by the user. A till's code is six digits to
    /// type; the others go into a link. <paramref name="remote"/> lets the code be redeemed
    /// through the remote access too.
    /// </summary>
    public string NewCode(long userId, DeviceKind kind, IReadOnlyList<long>? stations, bool remote)
    {
        var now = _clock.Now;
        lock (_gate)
        {
            foreach (var gone in _codes.Where(c => c.Value.Until < now).Select(c => c.Key).ToList())
                _codes.Remove(gone);
            string code;
            do
                code = kind == DeviceKind.Till
                    ? RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6")
                    : Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant();
            while (_codes.ContainsKey(code));
            _codes[code] = new Pending(userId, kind, stations, remote, now + CodeLifetime);
            return code;
        }
    }

    /// <summary>
    /// What the code pairs, or null when it is unknown, expired, or not valid the way it came
    /// (screens and scanners never pair through the remote access).
    /// </summary>
    public DeviceKind? KindOf(string code, bool remote)
    {
        lock (_gate)
            return Find(code, remote)?.Kind;
    }

    /// <summary>What a code typed on a second till pairs.</summary>
    public DeviceKind? KindOfTillCode(string code) => KindOf(code, false);

    /// <summary>
    /// Redeems the code: the device is stored under the name and its token comes back. Null when
    /// the code is gone or the licence allows no more devices of the kind.
    /// </summary>
    public async Task<(PhoneDevice Device, string Token)?> CompleteAsync(string code, string name,
        CancellationToken cancellationToken = default, bool viaPulse = false)
    {
        code = (code ?? string.Empty).Trim();
        Pending pending;
        lock (_gate)
        {
            if (Find(code, viaPulse) is not { } found) return null;
            _codes.Remove(code);
            pending = found;
        }
        var paired = (await _store.GetAllAsync(cancellationToken).ConfigureAwait(false))
            .Where(d => d.RevokedAt is null).ToList();
        var allowed = pending.Kind switch
        {
            DeviceKind.Till => _allowance.MaxSecondTills is not { } tills || paired.Count(d => d.IsTill) < tills,
            DeviceKind.Screen => _allowance.AllowsScreens,
            _ => _allowance.MaxPhones is not { } phones || paired.Count(d => d.Kind is DeviceKind.Phone or DeviceKind.Scanner) < phones,
        };
        if (!allowed) return null;

        var now = _clock.Now;
        var device = new PhoneDevice(Guid.CreateVersion7(), string.IsNullOrWhiteSpace(name) ? DefaultName(pending.Kind) : name.Trim(),
            pending.UserId, now, now, null, PhoneMode.Own, pending.Kind, pending.Stations);
        var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        await _store.AddAsync(device, Hash(token), cancellationToken).ConfigureAwait(false);
        if (_audit is not null)
            await _audit.WriteAsync("PhonePaired", "phone", device.Id.ToString(), pending.UserId,
                data: new { device.Name, Kind = device.Kind.ToString(), ViaPulse = viaPulse }, cancellationToken: cancellationToken).ConfigureAwait(false);
        return (device, token);
    }

    /// <summary>The paired, not revoked device that holds the token; null for anything else.</summary>
    public async Task<PhoneDevice?> RecogniseAsync(string? token, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(token)) return null;
        var device = await _store.FindActiveAsync(Hash(token), cancellationToken).ConfigureAwait(false);
        var now = _clock.Now;
        if (device is not null && (device.LastSeenAt is not { } seen || now - seen >= SeenEvery))
            await _store.TouchAsync(device.Id, now, cancellationToken).ConfigureAwait(false);
        return device;
    }

    /// <summary>The live code's entry; the caller holds the gate.</summary>
    private Pending? Find(string code, bool remote) =>
        _codes.TryGetValue((code ?? string.Empty).Trim(), out var pending) && pending.Until >= _clock.Now
                && (!remote || (pending.Remote && pending.Kind is DeviceKind.Phone or DeviceKind.Till))
                ? pending : null;

    private static string DefaultName(DeviceKind kind) => kind switch
    {
        DeviceKind.Screen => "Екран",
        DeviceKind.Till => "Каса",
        DeviceKind.Scanner => "Скенер",
        _ => "Телефон",
    };

    /// <summary>One-way, as hex: the store keeps only this.</summary>
    private static string Hash(string token) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token.Trim())));
}
