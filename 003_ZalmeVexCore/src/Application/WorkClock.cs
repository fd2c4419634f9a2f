using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Core.Application;

/// <summary>Стисни го копчето. Отвори, па затвори, па фас.</summary>
public sealed class WorkClock
{
    /// <summary>
    /// Set once in the constructor and never reassigned; every punch, close and correction goes
    /// through these four.
    /// </summary>
    private readonly IWorkShiftStore _store;
    private readonly IAuditLog _audit;
    private readonly IClock _clock;
    private readonly BusinessDay _businessDay;

    public WorkClock(IWorkShiftStore store, IAuditLog audit, IClock clock, BusinessDay businessDay)
    {
        _store = store;
        _audit = audit;
        _clock = clock;
        _businessDay = businessDay;
    }

    /// <summary>Стисни. Работи → излез. Не работи → влези.</summary>
    public async Task<Punch> PunchAsync(UserInfo user, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(user);
        // Read once, so the day check, the close time and the logged hours all use the same
        // instant.
        var now = _clock.Now;
        var open = await _store.GetOpenAsync(user.Id, cancellationToken).ConfigureAwait(false);
        // Смена од истиот работен ден се затвора. Постара смена останува, и се почнува нова.
        if (open is not null && _businessDay.DateOf(open.In) == _businessDay.DateOf(now))
        {
            // Null closer and note mark a shift the owner closed by punching; a supervisor close
            // fills both.
            await _store.CloseAsync(open.Id, now, null, null, cancellationToken).ConfigureAwait(false);
            // Hours are rounded to two places. In at 09:00 and out at 17:20 logs 8.33.
            await _audit.WriteAsync("ClockOut", "zalmevex_work_shift", open.Id.ToString(), user.Id,
                data: new { hours = Math.Round((now - open.In).TotalHours, 2) },
                cancellationToken: cancellationToken).ConfigureAwait(false);
            // The returned shift is the open one copied with Out set. The store is not read again.
            return new Punch(false, open with { Out = now });
        }
        // Reaching here with open set means that shift belongs to an earlier business day. It
        // stays open, and its id goes into the audit and into the Punch.
        var started = await _store.OpenAsync(user.Id, now, cancellationToken).ConfigureAwait(false);
        await _audit.WriteAsync("ClockIn", "zalmevex_work_shift", started.Id.ToString(), user.Id,
            data: open is null ? null : new { staleShift = open.Id },
            cancellationToken: cancellationToken).ConfigureAwait(false);
        // The display name comes from the caller's UserInfo.
        return new Punch(true, started with { UserName = user.DisplayName }, open);
    }

    /// <summary>
    /// Супервизорот ја затвора туѓата смена во даденото време.
    /// </summary>
    public async Task CloseForAsync(WorkShift shift, DateTime at, UserInfo supervisor,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(shift);
        ArgumentNullException.ThrowIfNull(supervisor);
        // An end equal to the start is refused as well.
        if (at <= shift.In) throw new InvalidOperationException("Крајот мора да биде по почетокот.");
        await _store.CloseAsync(shift.Id, at, supervisor.Id, "Затворена од супервизор", cancellationToken)
            .ConfigureAwait(false);
        // The audit user is the shift's owner. The supervisor goes in as approver.
        await _audit.WriteAsync("ShiftClosedBySupervisor", "zalmevex_work_shift", shift.Id.ToString(), shift.UserId,
            supervisor.Id, new { @out = at, of = shift.UserName }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Поправка од супервизорот, само со причина.
    /// </summary>
    public async Task CorrectAsync(WorkShift shift, DateTime clockIn, DateTime? clockOut, string note,
        UserInfo supervisor, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(shift);
        ArgumentNullException.ThrowIfNull(supervisor);
        if (string.IsNullOrWhiteSpace(note))
            throw new InvalidOperationException("Напишете зошто се поправа.");
        // The order is checked only when an end is given. Equal times are refused.
        if (clockOut is { } out0 && out0 <= clockIn)
            throw new InvalidOperationException("Крајот мора да биде по почетокот.");
        // The store gets the trimmed note, but the audit entry records the note as it was passed.
        await _store.CorrectAsync(shift.Id, clockIn, clockOut, supervisor.Id, note.Trim(), cancellationToken)
            .ConfigureAwait(false);
        // Каде беа бројките и зошто.
        await _audit.WriteAsync("ShiftCorrected", "zalmevex_work_shift", shift.Id.ToString(), shift.UserId,
            supervisor.Id,
            new { from = new { in0 = shift.In, out0 = shift.Out }, to = new { in0 = clockIn, out0 = clockOut }, note },
            cancellationToken).ConfigureAwait(false);
    }
}
