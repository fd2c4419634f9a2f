namespace ZalmeVex.Core.Ports;

/// <summary>
/// The shape a table is drawn with on the floor plan.
/// </summary>
public enum TableShape
{
    /// <summary>
    /// Members appear in this order; a stored or transmitted ordinal would change if they were
    /// reordered.
    /// </summary>
    Square,
    Round,
    Oval,
}
