using System;

namespace ZalmeVex.Avalonia.Screens;

/// <summary>
/// What the Select lookup hands back: the table the staff member settled on and where it lives on the plan, so the give side can put the whole tab straight there.
/// </summary>
public sealed record PickedTable(Guid TableId, string Name, Guid SectionId);
