using ZalmeVex.Core.Ports;

namespace ZalmeVex.Till;

/// <summary>
/// One table or object as it was before a change: <see cref="Table"/> or <see cref="Object"/>
/// holds it; both null when it did not exist yet (taking the step back removes it).
/// </summary>
public sealed record FloorUndoStep(string What, Guid Id, Guid SectionId, bool IsObject, FloorTable? Table, FloorObject? Object);

/// <summary>The steps of one change, taken back together; <see cref="What"/> names the change.</summary>
public sealed record FloorUndoGroup(string What, Guid SectionId, IReadOnlyList<FloorUndoStep> Steps, bool AlsoNudge, DateTime At);

/// <summary>
/// The floor editor's undo and redo, kept in memory: each change is remembered as the state of
/// what it touched before; taking a group back writes that state to the stores and remembers the
/// state it replaced on the other list.
/// </summary>
public static class FloorUndo
{
    /// <summary>How many changes are kept.</summary>
    public const int Depth = 100;

    /// <summary>Moves of the same pieces this close together are one change (the arrow keys).</summary>
    public static readonly TimeSpan NudgeWindow = TimeSpan.FromSeconds(2);

    /// <summary>A table as it was; <paramref name="before"/> null when the change created it.</summary>
    public static FloorUndoStep TableStep(string what, Guid id, Guid sectionId, FloorTable? before) =>
        new(what, id, sectionId, false, before, null);

    /// <summary>An object as it was; <paramref name="before"/> null when the change created it.</summary>
    public static FloorUndoStep ObjectStep(string what, Guid id, Guid sectionId, FloorObject? before) =>
        new(what, id, sectionId, true, null, before);

    /// <summary>
    /// Remembers a change and forgets what could be redone. A move (<paramref name="alsoNudge"/>)
    /// of the same pieces within <see cref="NudgeWindow"/> of the last move joins it, so one undo
    /// takes back a run of arrow presses.
    /// </summary>
    public static void Remember(List<FloorUndoGroup> undo, List<FloorUndoGroup> redo, IReadOnlyList<FloorUndoStep> steps,
        bool alsoNudge, DateTime now)
    {
        ArgumentNullException.ThrowIfNull(undo);
        ArgumentNullException.ThrowIfNull(redo);
        ArgumentNullException.ThrowIfNull(steps);
        if (steps.Count == 0) return;
        redo.Clear();
        if (alsoNudge && undo.Count > 0 && undo[^1] is { AlsoNudge: true } last && now - last.At <= NudgeWindow
            && last.Steps.Select(s => s.Id).ToHashSet().SetEquals(steps.Select(s => s.Id)))
        {
            // The earlier state stays: taking the run back goes to where it started.
            undo[^1] = last with { At = now };
            return;
        }
        var what = steps.Count == 1 ? steps[0].What : $"{steps.Count} промени";
        undo.Add(new FloorUndoGroup(what, steps[0].SectionId, steps, alsoNudge, now));
        if (undo.Count > Depth) undo.RemoveAt(0);
    }

    /// <summary>
    /// Takes the last group off <paramref name="from"/>, puts its tables and objects back as they
    /// were and remembers their present state on <paramref name="to"/>; the group and the ids it
    /// touched, or null when there is nothing to take.
    /// </summary>
    public static async Task<(FloorUndoGroup Group, IReadOnlySet<Guid> Selected)?> TakeAsync(IFloorPlanStore plan,
        ITableConfigStore tables, List<FloorUndoGroup> from, List<FloorUndoGroup> to)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(tables);
        ArgumentNullException.ThrowIfNull(from);
        ArgumentNullException.ThrowIfNull(to);
        if (from.Count == 0) return null;
        var group = from[^1];
        from.RemoveAt(from.Count - 1);

        var now = new List<FloorUndoStep>();
        var selected = new HashSet<Guid>();
        foreach (var sectionId in group.Steps.Select(s => s.SectionId).Distinct())
        {
            var presentTables = (await plan.GetTablesAsync(sectionId).ConfigureAwait(false)).ToDictionary(t => t.Id);
            var presentObjects = (await plan.GetObjectsAsync(sectionId).ConfigureAwait(false)).ToDictionary(o => o.Id);
            foreach (var step in group.Steps.Where(s => s.SectionId == sectionId))
            {
                if (step.IsObject)
                {
                    presentObjects.TryGetValue(step.Id, out var present);
                    now.Add(step with { Object = present });
                    if (step.Object is { } before)
                    {
                        await plan.SaveObjectAsync(before).ConfigureAwait(false);
                        selected.Add(step.Id);
                    }
                    else if (present is not null)
                        await plan.DeleteObjectAsync(step.Id).ConfigureAwait(false);
                    continue;
                }
                presentTables.TryGetValue(step.Id, out var table);
                now.Add(step with { Table = table });
                if (step.Table is { } was)
                {
                    if (table is null)
                        await tables.RestoreAsync(was.Id, was.SectionId, was.Name, was.IsFixed).ConfigureAwait(false);
                    else if (table.Name != was.Name)
                        await tables.RenameAsync(was.Id, was.Name).ConfigureAwait(false);
                    await plan.SavePlacementAsync(was).ConfigureAwait(false);
                    selected.Add(step.Id);
                }
                else if (table is not null)
                    await tables.DeleteAsync(step.Id).ConfigureAwait(false);
            }
        }
        to.Add(group with { Steps = now, AlsoNudge = false });
        return (group, selected);
    }
}
