namespace ZalmeVex.Erp;

/// <summary>How one call to the ERP ended; the outbox decides by it whether a row is sent, kept or refused.</summary>
public enum ErpOutcome
{
    /// <summary>The ERP answered and its answer was read.</summary>
    Ok,

    /// <summary>The ERP is there but asked to come back later (HTTP 503 or 429); not counted as an attempt.</summary>
    Busy,

    /// <summary>The ERP refused what was sent (HTTP 400 or 422) or answered with something that cannot be read.</summary>
    Malformed,

    /// <summary>No usable answer: no connection, a timeout, a refused key or a server fault.</summary>
    Unreachable,
}

/// <summary>The result of one ERP call: the outcome, the value read on success and a message otherwise.</summary>
public sealed class ErpCall<T>
{
    public ErpOutcome Outcome { get; init; }

    /// <summary>Set only when <see cref="Ok"/> is true.</summary>
    public T? Value { get; init; }

    /// <summary>Why the call failed; empty on success.</summary>
    public string Message { get; init; } = string.Empty;

    public bool Ok => Outcome == ErpOutcome.Ok;

    public static ErpCall<T> Success(T value) => new() { Outcome = ErpOutcome.Ok, Value = value };

    public static ErpCall<T> Fail(ErpOutcome outcome, string message) => new() { Outcome = outcome, Message = message };
}

/// <summary>One page of a list the ERP keeps, and the cursor that reads the page after it.</summary>
public sealed class ErpPage<T>
{
    public IReadOnlyList<T> Items { get; set; } = [];

    /// <summary>The cursor to ask with next; it stays put when nothing changed.</summary>
    public string Next { get; set; } = string.Empty;

    /// <summary>True while the ERP holds more rows after this page.</summary>
    public bool More { get; set; }
}
