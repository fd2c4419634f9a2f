namespace ZalmeVex.Data;

using ZalmeVex.Core.Ports;

/// <summary>
/// The accounts the database is born with.
/// </summary>
public static class FirstRunSeed
{
    /// <summary>
    /// The account name that a fresh database is created with.
    /// </summary>
    public const string AdministratorName = "Администратор";

    /// <summary>
    /// The starting PIN, held as a string of four digits.
    /// </summary>
    public const string AdministratorPin = "0000";
}
