namespace ZalmeVex.Stratus;

/// <summary>
/// What a catalogue migration proposes: the till's own groups, products and users, each with what
/// Stratus already holds that looks like it and the decision taken for it.
/// </summary>
public sealed class MigrationPlan
{
    public List<MigrationItem> Groups { get; } = [];
    public List<MigrationItem> Products { get; } = [];
    public List<MigrationItem> Users { get; } = [];

    /// <summary>Every item, groups first, then products, then users.</summary>
    public IEnumerable<MigrationItem> All => Groups.Concat(Products).Concat(Users);

    public int Count => Groups.Count + Products.Count + Users.Count;
}

/// <summary>One of the till's own objects, the Stratus object it may be, and what is done with it.</summary>
public sealed class MigrationItem
{
    public MigrationKind Kind { get; set; }

    /// <summary>The till's id of the object.</summary>
    public long LocalId { get; set; }

    public string Title { get; set; } = string.Empty;
    public string Detail { get; set; } = string.Empty;

    /// <summary>The till's id of the row that came from Stratus and looks the same; 0 for none.</summary>
    public long CandidateId { get; set; }

    public string CandidateTitle { get; set; } = string.Empty;

    /// <summary>Why the candidate was taken to be the same, empty when there is none.</summary>
    public string CandidateReason { get; set; } = string.Empty;

    /// <summary>The decision; the wizard changes it.</summary>
    public MigrationAction Action { get; set; }

    /// <summary>Set by the run when the item could not be done.</summary>
    public bool Failed { get; set; }

    /// <summary>What the run did with the item, in words.</summary>
    public string Outcome { get; set; } = string.Empty;
}

/// <summary>What a catalogue migration did: items sent, matched to an existing one, retired, and failed, with why each failed.</summary>
public sealed record MigrationReport(int Sent, int Exists, int Skipped, int Failed, List<string> Failures);
