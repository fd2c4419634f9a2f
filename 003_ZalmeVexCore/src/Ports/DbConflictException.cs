namespace ZalmeVex.Core.Ports;

/// <summary>
/// Version-conflict (OCC) pri zacuvuvanje.
/// </summary>
public sealed class DbConflictException : InvalidOperationException
{
    /// <summary>
    /// Derives from InvalidOperationException, so catching that type also catches conflicts.
    /// </summary>
    public DbConflictException(string message)
        : base(message)
    {
    }
}
