using ZalmeVex.Core.Application;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Till;

/// <summary>One row of the work-hours month: a shift, or a user's total (<see cref="IsTotal"/>, no shift).</summary>
public sealed record WorkHoursRow(WorkShift? Shift, string[] Cells, bool IsTotal, bool IsOpen);

/// <summary>
/// The work clock's month for the supervisor: each user's shifts with their hours and a total,
/// closing a shift left open and correcting one (with a reason).
/// </summary>
public sealed class WorkHoursReport(IWorkShiftStore shifts, WorkClock clock, ITillDialogs dialogs)
{
    private static readonly string[] Months =
        ["јануари", "февруари", "март", "април", "мај", "јуни", "јули", "август", "септември", "октомври", "ноември", "декември"];

    /// <summary>The list's columns (the hours are the fifth).</summary>
    public static IReadOnlyList<string> Columns { get; } = ["Вработен", "Датум", "Дојде", "Си замина", "Часови", "Белешка"];

    /// <summary>"декември 2026".</summary>
    public static string MonthTitle(DateTime first) => $"{Months[first.Month - 1]} {first.Year}";

    /// <summary>The month's shifts by user, each user closed by a total row.</summary>
    public async Task<IReadOnlyList<WorkHoursRow>> MonthAsync(DateTime first)
    {
        var from = new DateTime(first.Year, first.Month, 1);
        var rows = new List<WorkHoursRow>();
        foreach (var user in (await shifts.GetAsync(from, from.AddMonths(1)).ConfigureAwait(false))
                 .GroupBy(s => (s.UserId, s.UserName)).OrderBy(g => g.Key.UserName, StringComparer.CurrentCultureIgnoreCase))
        {
            var total = TimeSpan.Zero;
            foreach (var shift in user.OrderBy(s => s.In))
            {
                var hours = shift.Out is { } end ? end - shift.In : (TimeSpan?)null;
                total += hours ?? TimeSpan.Zero;
                rows.Add(new WorkHoursRow(shift, [shift.UserName, shift.In.ToString("dd.MM.yyyy"), shift.In.ToString("HH:mm"),
                    shift.Out?.ToString(shift.Out.Value.Date == shift.In.Date ? "HH:mm" : "dd.MM. HH:mm") ?? "отворена",
                    hours is { } h ? Hours(h) : "—", shift.Note ?? string.Empty], false, shift.Out is null));
            }
            rows.Add(new WorkHoursRow(null, [$"{user.Key.UserName} — вкупно", string.Empty, string.Empty, string.Empty, Hours(total),
                $"{user.Count()} смени"], true, false));
        }
        return rows;
    }

    /// <summary>The close dialog's caption.</summary>
    public static string CloseCaption(WorkShift shift) => $"Затвори ја смената на {shift.UserName} од {shift.In:dd.MM. HH:mm}";

    /// <summary>The correction dialog's caption.</summary>
    public static string CorrectCaption(WorkShift shift) => $"Поправи ја смената на {shift.UserName} од {shift.In:dd.MM. HH:mm}";

    /// <summary>Closes a shift left open at the time given. True when it closed; a refusal is told.</summary>
    public Task<bool> CloseAsync(object owner, WorkShift shift, DateTime? end, UserInfo supervisor) =>
        RunAsync(owner, () => end is { } at ? clock.CloseForAsync(shift, at, supervisor)
            : throw new InvalidOperationException("Внесете кога заврши смената."));

    /// <summary>Corrects a shift's times, with the reason. True when corrected; a refusal is told.</summary>
    public Task<bool> CorrectAsync(object owner, WorkShift shift, DateTime start, DateTime? end, string note, UserInfo supervisor) =>
        RunAsync(owner, () => clock.CorrectAsync(shift, start, end, note, supervisor));

    private async Task<bool> RunAsync(object owner, Func<Task> work)
    {
        try
        {
            await work();
            return true;
        }
        catch (InvalidOperationException refused)
        {
            await dialogs.InformAsync(owner, refused.Message).ConfigureAwait(false);
            return false;
        }
    }

    private static string Hours(TimeSpan span) => $"{(int)span.TotalHours}:{span.Minutes:00}";
}
