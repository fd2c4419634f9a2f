namespace ZalmeVex.Till;

/// <summary>
/// How a table stands on the floor. The floor plan draws five states in colour; the screens
/// name the same states by other words, each the same value as the state it stands for:
/// a table of mine is Seated (Mine, Running), a bill given is BillRequested
/// (WaitingForPayment), another waiter's is Ordered (OccupiedByOther, Busy) and a table held
/// by another device is Held (OnPhone, Taken).
/// </summary>
public enum TableState
{
    Free,
    Seated,
    BillRequested,
    Ordered,
    Paying,
    Held,
    Mine = Seated,
    Running = Seated,
    WaitingForPayment = BillRequested,
    OccupiedByOther = Ordered,
    Busy = Ordered,
    OnPhone = Held,
    Taken = Held,
}

/// <summary>How urgently a table's timer calls for a look.</summary>
public enum FloorAlert
{
    None,
    /// <summary>Open long, or long without a new order.</summary>
    Amber,
    /// <summary>Open very long.</summary>
    Red,
    /// <summary>The bill was given and is still not paid after the wait the venue allows.</summary>
    Bill,
}

/// <summary>How the editor lines up the pieces picked.</summary>
public enum FloorAlign
{
    Left,
    CenterHorizontal,
    Right,
    Top,
    CenterVertical,
    Bottom,
    DistributeHorizontally,
    DistributeVertically,
}
