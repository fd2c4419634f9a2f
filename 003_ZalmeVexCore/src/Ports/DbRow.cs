namespace ZalmeVex.Core.Ports;

using System.Globalization;

/// <summary>A record-like — columns are read by name.</summary>
public sealed class DbRow
{
    /// <summary>
    /// Keyed by column name exactly as the query returned it; lookups use the dictionary's own
    /// comparer, so name matching follows whoever built it.
    /// </summary>
    private readonly IReadOnlyDictionary<string, object?> _values;

    /// <summary>
    /// The dictionary is held as given, not copied, so later changes by its owner show through.
    /// </summary>
    public DbRow(IReadOnlyDictionary<string, object?> values) => _values = values;

    /// <summary>
    /// Exposes the same instance held internally.
    /// </summary>
    public IReadOnlyDictionary<string, object?> Values => _values;

    /// <summary>True when the query returned the named column at all.</summary>
    public bool Has(string column) => _values.ContainsKey(column);

    /// <summary>The raw column value.</summary>
    public object? this[string column] =>
        _values.TryGetValue(column, out var value) ? value : null;

    /// <summary>Reads a text column.</summary>
    public string? GetString(string column) =>
        this[column] switch
        {
            string s => s,
            null => null,
            var other => Convert.ToString(other, CultureInfo.InvariantCulture),
        };

    /// <summary>Reads an integer column (SQLite returns 64-bit integers).</summary>
    public long? GetInt64(string column) =>
        this[column] switch
        {
            long l => l,
            int i => i,
            string s when long.TryParse(s, out var parsed) => parsed,
            string => null,
            null => null,
            var other => Convert.ToInt64(other, CultureInfo.InvariantCulture),
        };

    /// <summary>Reads a 32‑bit integer column.</summary>
    public int? GetInt32(string column) => (int?)GetInt64(column);

    /// <summary>Reads a boolean (SQLite stores it as an integer).</summary>
    public bool GetBoolean(string column) => GetInt64(column) is { } value && value != 0;

    /// <summary>Reads a uuid column.</summary>
    public Guid? GetGuid(string column) => Guid.TryParse(GetString(column), out var value) ? value : null;

    /// <summary>Reads a timestamp column.</summary>
    public DateTime? GetDateTime(string column) =>
        DateTime.TryParse(
            GetString(column),
            CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind,
            out var value)
            ? value
            : null;
}
