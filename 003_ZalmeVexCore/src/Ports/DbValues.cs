using System.Globalization;

namespace ZalmeVex.Core.Ports;

/// <summary>
/// How a parameter value is written to the database, so every store writes it the same way and SQL
/// can compare the stored text.
/// </summary>
public static class DbValues
{
    /// <summary>
    /// Guid as text, an enum by its name, bool as 1/0, DateTime as "yyyy-MM-dd HH:mm:ss.fff"
    /// (no offset), DateOnly as "yyyy-MM-dd", TimeOnly as "HH:mm"; anything else unchanged.
    /// </summary>
    public static object? Normalise(object? value) => value switch
    {
        null => null,
        Guid guid => guid.ToString(),
        Enum member => member.ToString(),
        bool flag => flag ? 1 : 0,
        DateTime at => at.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
        DateOnly day => day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        TimeOnly time => time.ToString("HH:mm", CultureInfo.InvariantCulture),
        _ => value
    };
}
