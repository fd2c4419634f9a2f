using System.Globalization;
using System.Text.Json.Nodes;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Web.Till;

/// <summary>
/// The SQL transport's wire encoding, shared by both peers. Each value
/// travels as a one-key object that keeps its kind:
///   <c>{ "i": 42 }</c>          integral value (int, long, bool, enum) as int64
///   <c>{ "f": 127.16 }</c>      float / double / decimal as double, invariant culture
///   <c>{ "s": "...text..." }</c> text
///   <c>{ "b": "base64" }</c>    byte[]
///   <c>null</c>                 null
/// </summary>
public static class DbWire
{
    public static readonly System.Text.Json.JsonSerializerOptions Json = new(
        System.Text.Json.JsonSerializerDefaults.Web);

    public static JsonNode? EncodeValue(object? value)
    {
        var normalised = DbValues.Normalise(value);
        return normalised switch
        {
            null => null,
            byte[] bytes => new JsonObject { ["b"] = Convert.ToBase64String(bytes) },
            string s => new JsonObject { ["s"] = s },
            float or double or decimal => new JsonObject { ["f"] = Convert.ToDouble(normalised, CultureInfo.InvariantCulture) },
            _ => new JsonObject { ["i"] = Convert.ToInt64(normalised, CultureInfo.InvariantCulture) }
        };
    }

    /// <summary>Integers come back as <c>long</c>.</summary>
    public static object? DecodeValue(JsonNode? node)
    {
        // JSON null and any non-object value, such as a bare number, decode to null.
        if (node is not JsonObject envelope) return null;
        // The keys are tried in the order i, f, s, b, so an object carrying several keys decodes
        // by the first one found.
        if (envelope.TryGetPropertyValue("i", out var i)) return i!.GetValue<long>();
        if (envelope.TryGetPropertyValue("f", out var f)) return f!.GetValue<double>();
        if (envelope.TryGetPropertyValue("s", out var s)) return s!.GetValue<string>();
        if (envelope.TryGetPropertyValue("b", out var b))
            return Convert.FromBase64String(b!.GetValue<string>());
        return null;
    }

    /// <summary>Named parameters → { name: encoded value }.</summary>
    public static JsonObject? EncodeParameters(IReadOnlyDictionary<string, object?>? parameters)
    {
        if (parameters is null) return null;
        var node = new JsonObject();
        foreach (var (key, value) in parameters) node[key] = EncodeValue(value);
        return node;
    }

    public static Dictionary<string, object?>? DecodeParameters(JsonNode? node)
    {
        // A null or non-object node gives null parameters, while an empty object gives an empty
        // dictionary.
        if (node is not JsonObject obj) return null;
        var dict = new Dictionary<string, object?>();
        foreach (var (key, value) in obj) dict[key] = DecodeValue(value);
        return dict;
    }

    /// <summary>An ExecuteReader result as rows of named, typed values.</summary>
    public static JsonArray EncodeRows(DbResult result)
    {
        var rows = new JsonArray();
        foreach (var row in result.Rows)
        {
            var node = new JsonObject();
            foreach (var (key, value) in row.Values) node[key] = EncodeValue(value);
            rows.Add(node);
        }
        return rows;
    }

    public static DbResult DecodeRows(JsonNode? node)
    {
        // A missing or non-array node gives an empty result instead of throwing.
        if (node is not JsonArray rows) return DbResult.Empty;
        var list = new List<DbRow>(rows.Count);
        foreach (var row in rows)
        {
            // Column lookup ignores case, so "Id" and "id" reach the same value; two columns
            // differing only by case collapse into one, and the later one wins.
            var values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            // Every element must be a JSON object; a null or other kind of element throws.
            foreach (var (key, value) in (JsonObject)row!) values[key] = DecodeValue(value);
            list.Add(new DbRow(values));
        }
        return new DbResult(list);
    }

    public static JsonObject EncodeCommand(DbCommand command) => new()
    {
        ["sql"]  = command.Sql,
        ["p"]    = EncodeParameters(command.Parameters),
        ["rows"] = command.ReturnsRows,
        ["must"] = command.MustAffect
    };

    public static DbCommand DecodeCommand(JsonNode? node)
    {
        // The node must be an object with a "sql" string or this throws; a missing "p" still
        // yields null parameters despite the !.
        var obj = (JsonObject)node!;
        return new DbCommand(
            obj["sql"]!.GetValue<string>(),
            DecodeParameters(obj["p"])!,
            obj["rows"]?.GetValue<bool>() ?? false,
            obj["must"]?.GetValue<int>());
    }
}
