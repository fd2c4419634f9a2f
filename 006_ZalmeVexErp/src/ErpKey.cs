using System.Security.Cryptography;
using System.Text;

namespace ZalmeVex.Erp;

/// <summary>
/// The till's key of use with the ERP: twelve characters, grouped four by four, drawn at random from an alphabet without
/// look-alike characters
/// </summary>
public static class ErpKey
{
    /// <summary>No O, I, L, 0 or 1, which a till operator reads wrongly</summary>
    public const string Alphabet = "23456789ABCDEFGHJKMNPQRSTUVWXYZ";

    public const int Length = 12;

    public static string Generate()
    {
        // Twelve characters plus two dashes: 12 + 3 − 1 = 14, e.g. "ABCD-EFGH-JKMN".
        var builder = new StringBuilder(Length + (Length / 4) - 1);

        for (var i = 0; i < Length; i++)
        {
            // A dash goes before positions 4 and 8, never at the start or end.
            if (i > 0 && i % 4 == 0)
            {
                builder.Append('-');
            }

            // Drawn with the cryptographic generator, each character uniform over the 31 letters
            // of the alphabet.
            builder.Append(Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)]);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Spaces and dashes are dropped and letters upper-cased, so "abcd efgh-jkmn" becomes
    /// "ABCDEFGHJKMN"; null gives an empty string.
    /// </summary>
    public static string Normalize(string key) => new(
        (key ?? string.Empty).Where(c => c != ' ' && c != '-').Select(char.ToUpperInvariant).ToArray());

    /// <summary>Whether a key has a form worth sending at all — a stray space or lower-case letter in what someone typed is not a reason to refuse</summary>
    public static bool IsWellFormed(string key)
    {
        var normalized = Normalize(key);

        // A key containing any look-alike character such as O or 1 is refused even when its length
        // is right.
        return normalized.Length == Length && normalized.All(c => Alphabet.Contains(c, StringComparison.Ordinal));
    }
}
