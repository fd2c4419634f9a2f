using ZalmeVex.Core.Ports;

namespace ZalmeVex.Core.Application;

/// <summary>
/// Who works the till: login by PIN or by key (a card or sticker swept through the reader), the
/// PIN confirmations a screen asks for, and logging out. Wrong PINs count against a
/// <see cref="PinLock"/>; a locked keypad checks no PIN. Every refusal leaves its reason in
/// <see cref="RefusalText"/>.
/// </summary>
public sealed class LoginService
{
    private readonly IMasterDataStore _users;
    private readonly IAuditLog _audit;
    private readonly IClock _clock;
    private readonly IUserKeyStore? _keys;
    private readonly Func<PinLock> _pinLock;

    /// <summary>
    /// <paramref name="pinLock"/> gives the lock to count against, asked at each check (a phone
    /// has its own); without it this service keeps one of its own.
    /// </summary>
    public LoginService(IMasterDataStore users, IAuditLog audit, IClock clock, IUserKeyStore? keys = null,
        Func<PinLock>? pinLock = null)
    {
        _users = users;
        _audit = audit;
        _clock = clock;
        _keys = keys;
        var own = new PinLock();
        _pinLock = pinLock ?? (() => own);
    }

    /// <summary>The user logged in, or null.</summary>
    public UserInfo? CurrentUser { get; private set; }

    /// <summary>Why the last check was refused; null after a success.</summary>
    public string? RefusalText { get; private set; }

    /// <summary>Why the last check was refused, as a kind.</summary>
    public PinRefusal Refusal { get; private set; }

    /// <summary>Logs in by PIN. Null when refused.</summary>
    public async Task<UserInfo?> LoginAsync(string pin, CancellationToken cancellationToken = default)
    {
        var user = await CheckPinAsync(pin, cancellationToken).ConfigureAwait(false);
        if (user is not null) await LogInAsync(user, "pin", cancellationToken).ConfigureAwait(false);
        return user;
    }

    /// <summary>Logs in by key. Null when the key is unknown.</summary>
    public async Task<UserInfo?> LoginWithKeyAsync(string code, CancellationToken cancellationToken = default)
    {
        var user = await CheckKeyAsync(code, cancellationToken).ConfigureAwait(false);
        if (user is not null) await LogInAsync(user, "key", cancellationToken).ConfigureAwait(false);
        return user;
    }

    /// <summary>Whose PIN this is, without logging in: a punch, a take-over, an approval.</summary>
    public Task<UserInfo?> ConfirmUserAsync(string pin, CancellationToken cancellationToken = default) =>
        CheckPinAsync(pin, cancellationToken);

    /// <summary>Whose key this is, without logging in.</summary>
    public Task<UserInfo?> ConfirmUserKeyAsync(string code, CancellationToken cancellationToken = default) =>
        CheckKeyAsync(code, cancellationToken);

    /// <summary>A supervisor's PIN; anyone else's is refused.</summary>
    public async Task<UserInfo?> ConfirmSupervisorAsync(string pin, CancellationToken cancellationToken = default) =>
        SupervisorOnly(await CheckPinAsync(pin, cancellationToken).ConfigureAwait(false));

    /// <summary>A supervisor's key; anyone else's is refused.</summary>
    public async Task<UserInfo?> ConfirmSupervisorKeyAsync(string code, CancellationToken cancellationToken = default) =>
        SupervisorOnly(await CheckKeyAsync(code, cancellationToken).ConfigureAwait(false));

    /// <summary>A supervisor logged in goes to the administration without a PIN again.</summary>
    public bool CanEnterAdministrationWithoutPin() => CurrentUser?.IsSupervisor == true;

    public void Logout() => CurrentUser = null;

    private async Task<UserInfo?> CheckPinAsync(string pin, CancellationToken cancellationToken)
    {
        var now = _clock.Now;
        var pinLock = _pinLock();
        if (pinLock.LockedFor(now) is { } wait)
            return Refuse(PinRefusal.Locked, LockedText(wait));
        pin = (pin ?? string.Empty).Trim();
        if (pin.Length > 0 && await _users.CountUsersWithPinAsync(pin, cancellationToken).ConfigureAwait(false) > 1)
            return Refuse(PinRefusal.Shared, "Овој ПИН го имаат повеќе корисници. Побарајте нов ПИН од супервизорот.");
        var user = pin.Length == 0 ? null : await _users.FindUserByPinAsync(pin, cancellationToken).ConfigureAwait(false);
        if (user is null)
        {
            var locked = pinLock.Failed(now);
            await _audit.WriteAsync(locked ? "PinLocked" : "PinRefused", cancellationToken: cancellationToken).ConfigureAwait(false);
            return locked
                ? Refuse(PinRefusal.Locked, LockedText(PinLock.LockTime))
                : Refuse(PinRefusal.Wrong, "Погрешен ПИН.");
        }
        pinLock.Succeeded();
        return Accept(user);
    }

    private async Task<UserInfo?> CheckKeyAsync(string code, CancellationToken cancellationToken)
    {
        var user = _keys is null || string.IsNullOrWhiteSpace(code)
            ? null
            : await _keys.FindUserAsync(code, cancellationToken).ConfigureAwait(false);
        return user is null ? Refuse(PinRefusal.Wrong, "Непознат клуч или картичка.") : Accept(user);
    }

    private UserInfo? SupervisorOnly(UserInfo? user) =>
        user is null || user.IsSupervisor ? user : Refuse(PinRefusal.Wrong, "Тоа не е супервизор.");

    private async Task LogInAsync(UserInfo user, string how, CancellationToken cancellationToken)
    {
        CurrentUser = user;
        await _audit.WriteAsync("Login", "user", user.Id.ToString(), user.Id, data: new { How = how },
            cancellationToken: cancellationToken).ConfigureAwait(false);
    }

    private UserInfo Accept(UserInfo user)
    {
        Refusal = PinRefusal.None;
        RefusalText = null;
        return user;
    }

    private UserInfo? Refuse(PinRefusal refusal, string text)
    {
        Refusal = refusal;
        RefusalText = text;
        return null;
    }

    /// <summary>Whole minutes, at least one: 30 seconds left read as 1 min.</summary>
    private static string LockedText(TimeSpan wait) =>
        $"Премногу погрешни ПИН-ови. Обидете се повторно за {Math.Max(1, (int)Math.Ceiling(wait.TotalMinutes))} мин.";
}
