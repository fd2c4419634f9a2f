namespace ZalmeVex.Core.Ports;

/// <summary>
/// The quick buttons of the sale screen (dbQuickbuttons, QUICKBUTTONS):
/// per terminal, three tabs by nine buttons. Terminal-scoped by design—
/// a shelf of one cash desk must not come up as another's when one person
/// works at both—and local, like the hide list: nothing in device_messages
/// writes this table, so there is no remote to reconcile with. Port.
/// </summary>
public interface IQuickLayoutStore
{
    /// <summary>
    /// Every stored cell of the terminal's screen. A cell the set does not
    /// name is the terminal's own—naming only the altered cells is what
    /// keeps the master layout of all terminals from being forced onto
    /// every one that was ever given an own look.
    /// </summary>
    Task<IReadOnlyList<QuickButton>> GetAsync(
        Guid terminalId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Replaces the terminal's whole own screen with exactly
    /// the given cells (dbQuickbuttons, saveButtons, QUICKBUTTONSLAYOUT).
    /// </summary>
    Task SaveAsync(
        Guid terminalId, IReadOnlyList<QuickButton> buttons,
        CancellationToken cancellationToken = default);
}
