using ZalmeVex.Core.Application;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Web;

/// <summary>
/// A phone terminal's session: who is logged in on this phone, locally or
/// through the remote access, and which view the phone shows.
/// </summary>
public sealed class PhoneSession
{
    private readonly LoginService _login;
    private readonly IMasterDataStore _masterData;
    private readonly IClock _clock;
    private readonly PhoneLogins? _logins;
    private readonly BusinessDay? _businessDay;
    private readonly IAuditLog _audit;
    private readonly PulseAccess? _pulse;
    private UserInfo? _resumed;

    public PhoneSession(IMasterDataStore masterData, IAuditLog audit, IClock clock,
        IUserKeyStore? keys = null, PhoneLogins? logins = null, BusinessDay? businessDay = null,
        PulseAccess? pulse = null, PhonePinLocks? pinLocks = null)
    {
        // The PIN lock is looked up lazily through PhoneId, so a lock applies to whatever phone
        // identity is set when the login runs, not at construction.
        _login = new LoginService(masterData, audit, clock, keys,
            pinLocks is null ? null : new Func<PinLock>(() => pinLocks.For(PhoneId)));
        _masterData = masterData;
        _clock = clock;
        _logins = logins;
        _businessDay = businessDay;
        _audit = audit;
        _pulse = pulse;
    }

    /// <summary>
    /// Reached through the remote access: the login goes through the
    /// supervisor-only remote sign-in, and a PIN confirmation is refused.
    /// </summary>
    public bool IsRemote { get; set; }

    public string PhoneName { get; set; } = string.Empty;
    /// <summary>
    /// A fresh login takes precedence over a day's resumed user.
    /// </summary>
    public UserInfo? User => _login.CurrentUser ?? _resumed;

    /// <summary>This phone's identity: the remembered login, the PIN locks
    /// and the audit entries are keyed on it.</summary>
    public Guid PhoneId { get; set; }

    /// <summary>Only the Own mode (a waiter's own phone) remembers the phone's user for the
    /// rest of the business day.</summary>
    public PhoneMode PhoneMode { get; set; }

    public bool IsScreen { get; set; }

    /// <summary>Whether the floor shows rather than the dashboard.</summary>
    public bool ShowFloor { get; set; }
    /// <summary>A supervisor lands on the dashboard unless he chose the floor.</summary>
    public bool LandsOnDashboard => User?.IsSupervisor == true && !ShowFloor;
    /// <summary>The business day of the current time, if a day rule is set.</summary>
    private DateOnly? Today => _businessDay?.DateOf(_clock.Now);

    /// <summary>The stations this phone's waiter covers.</summary>
    public IReadOnlyList<long> Stations { get; set; } = Array.Empty<long>();

    /// <summary>In Own mode, a waiter who logged in on this phone today
    /// comes back without a new PIN.</summary>
    public async Task ResumeAsync()
    {
        // Resuming never happens remotely, over an existing user, outside Own mode, or without
        // a store and a day rule; any of these leaves the phone waiting for a PIN.
        if (IsRemote || User is not null || PhoneMode != PhoneMode.Own
            || _logins is null || Today is not { } day || _logins.Who(PhoneId, day) is not { } userId) return;
        _resumed = await _masterData.GetUserAsync(userId);
        Changed?.Invoke();
    }

    /// <summary>Logs in with a PIN; returns the refusal text, or null on success.</summary>
    public async Task<string?> LogInAsync(string pin)
    {
        if (IsRemote) return await LogInRemotelyAsync(pin);
        // A local login skips the remote lockout and the supervisor check.
        var user = await _login.LoginAsync(pin);
        // In Own mode the store remembers who is on this phone, today only.
        if (user is not null && PhoneMode == PhoneMode.Own && _logins is not null
            && Today is { } day) _logins.Remember(PhoneId, user.Id, day);
        Changed?.Invoke();
        // Null means success, so every refusal must come back as text; the login service's own
        // reason wins over the generic one.
        return user is null ? _login.RefusalText ?? "Погрешен ПИН." : null;
    }

    /// <summary>
    /// The remote sign-in: the same login service as the comptoir, behind a
    /// lockout after repeated wrong PINs. Only a supervisor gets a session;
    /// every refusal, lockout and login is audited under the phone's name.
    /// </summary>
    private async Task<string?> LogInRemotelyAsync(string pin)
    {
        var now = _clock.Now;
        // The open check comes first, so a closed remote access neither counts a failure nor
        // writes an audit entry.
        if (_pulse is not { IsOpen: true }) return "„Оксипулс“ не е вклучен на касата.";
        // While locked, the PIN is never checked; the wait is rounded up to whole minutes with at
        // least one, so 30 seconds left shows 1 min and 61 seconds shows 2.
        if (_pulse.LockedFor(PhoneId, now) is { } waits)
            return $"Премногу погрешни обиди. Обидете се повторно за {Math.Max(1, (int)Math.Ceiling(waits.TotalMinutes))} мин.";
        var user = await _login.LoginAsync(pin);
        if (user is null)
        {
            // Failed reports whether this miss started the lockout; the message then quotes the
            // full lock time.
            var locked = _pulse.Failed(PhoneId, now);
            await _audit.WriteAsync(locked ? "PulseLocked" : "PulseLoginRefused",
                "phone", PhoneId.ToString(), null, null, new { Name = PhoneName });
            Changed?.Invoke();
            return locked
                ? $"Премногу погрешни обиди. Обидете се повторно за {(int)PulseAccess.LockTime.TotalMinutes} мин."
                : _login.RefusalText ?? "Погрешен ПИН.";
        }
        // A correct PIN from a non-supervisor is undone at once, so no session remains; it is
        // audited with the user's id but does not count toward the lockout.
        if (!user.IsSupervisor)
        {
            _login.Logout();
            await _audit.WriteAsync("PulseLoginRefused", "phone", PhoneId.ToString(),
                user.Id, null, new { Name = PhoneName, Reason = "not a supervisor" });
            Changed?.Invoke();
            return "„Оксипулс“ е само за супервизори.";
        }
        // Only a supervisor's success resets the phone's failure count.
        _pulse.Succeeded(PhoneId);
        await _audit.WriteAsync("PulseLogin", "phone", PhoneId.ToString(),
            user.Id, null, new { Name = PhoneName });
        Changed?.Invoke();
        return null;
    }

    public async Task<UserInfo?> ConfirmAsync(string pin)
        => IsRemote ? null : await _login.ConfirmUserAsync(pin);
    public string? RefusalText => _login.RefusalText;

    public void LogOut()
    {
        Flash = null;
        // Clearing the resumed user and forgetting the phone's day entry keeps ResumeAsync from
        // bringing the same waiter back after logging out.
        _resumed = null;                    // logged out is logged out
        _logins?.Forget(PhoneId);
        _login.Logout();
        Changed?.Invoke();
    }

    /// <summary>Which section the waiter was reading: the choice persists
    /// while he moves between tables.</summary>
    public Guid? SectionId { get; set; }

    /// <summary>Switches between the floor and the dashboard.</summary>
    public void GoToFloor(bool floor)
    { ShowFloor = floor; Changed?.Invoke(); }
    /// <summary>A message flashed on the phone; null clears it.</summary>
    public string? Flash { get; set; }

    /// <summary>Something changed on this seat — the user came or went, or
    /// the view switched. The page renders the seat's current face.</summary>
    public event Action? Changed;
}

/// <summary>One table's face on the waiter's floor: the state, the amount,
/// the minutes, late against its reservation, the guests, the owner, the
/// note and reservation marks, who holds it, and the kitchen state.</summary>
public sealed record PhoneTableTile(
    Guid Id, string Name, TableState State, string Amount, string Minutes,
    bool Late, int Guests, string Owner, bool HasNote, string Reservation,
    string HeldBy, bool Faded, string? Kitchen = null, bool KitchenDone = false);
/// <summary>The waiter's floor: the sections, the chosen section, its tables,
/// the messages, and whether only his own tables show.</summary>
public sealed record PhoneFloor(
    IReadOnlyList<SectionInfo> Sections, Guid SectionId,
    IReadOnlyList<PhoneTableTile> Tables, IReadOnlyList<string> Messages,
    bool MineOnly);
