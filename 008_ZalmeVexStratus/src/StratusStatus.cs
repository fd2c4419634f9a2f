namespace ZalmeVex.Stratus;

/// <summary>
/// What the cash desk knows about Stratus right now. It raises
/// <see cref="Changed"/> when anything shown about it changes.
/// </summary>
public sealed class StratusStatus
{
    /// <summary>True when the last round with Stratus answered.</summary>
    public bool IsOnline { get; private set; }

    /// <summary>How many items are waiting to be sent.</summary>
    public int PendingUploads { get; private set; }

    /// <summary>When the last round with Stratus ended.</summary>
    public DateTime? LastSync { get; set; }

    /// <summary>True while a round with Stratus runs.</summary>
    public bool Syncing { get; private set; }

    /// <summary>True when the last round could not finish.</summary>
    public bool LastSyncFailed { get; private set; }

    /// <summary>True when Stratus is switched on for this shop.</summary>
    public bool IsConfigured { get; set; } = true;

    /// <summary>Raised when anything the status shows has changed.</summary>
    public event EventHandler? Changed;

    /// <summary>Marks that a round with Stratus has begun.</summary>
    public void SyncStarted()
    {
        // Clearing the failure flag here means a retry no longer shows the previous failure while
        // it is still running.
        Syncing = true;
        LastSyncFailed = false;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Marks that the round is over and how it ended.</summary>
    public void SyncFinished(bool ok)
    {
        // This always raises the event, even when the flags end up as they were, because the round
        // ending is itself something to show.
        Syncing = false;
        LastSyncFailed = !ok;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Takes in what Stratus looks like right now.</summary>
    public void Update(bool online, int pending, string error)
    {
        // Comparing before assigning lets a repeated report of the same state skip the event, so
        // listeners redraw only on a real change.
        bool changed = online != IsOnline || pending != PendingUploads || error != LastError;
        IsOnline = online;
        PendingUploads = pending;
        LastError = error;
        if (changed)
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Why the round failed, or empty.</summary>
    public string LastError { get; private set; } = string.Empty;
}
