namespace ZalmeVex.Stratus;

/// <summary>The decisions one proposal row accepts.</summary>
public enum MigrationAction
{
    /// <summary>Not ticked: nothing is done with this pairing.</summary>
    Skip,

    /// <summary>Uploaded as brand new, even though an entity would match by name.</summary>
    SendAsNew,

    /// <summary>Pointed at an entity that already exists in the Erp.</summary>
    MatchTo,

    /// <summary>Removed on the Erp side.</summary>
    Retire,

    /// <summary>Not sure it is the same one: the operator has to choose; until then nothing is done.</summary>
    Ask,
}
