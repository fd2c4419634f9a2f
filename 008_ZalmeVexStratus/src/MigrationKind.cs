namespace ZalmeVex.Stratus;

/// <summary>The kinds of pairing a migration decides.</summary>
public enum MigrationKind
{
    /// <summary>Product groups against the Erp groups.</summary>
    Group,

    /// <summary>Articles against the Erp articles.</summary>
    Product,

    /// <summary>Users against the Erp users.</summary>
    User,
}
