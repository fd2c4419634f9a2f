namespace ZalmeVex.Core.Application;

/// <summary>
/// Reads the product code out of what a scanner sent: a plain EAN/UPC or code is kept, a GS1
/// element string (AI 01, the GTIN) gives its GTIN without the leading zero padding.
/// </summary>
public static class Gs1
{
    /// <summary>The group separator (FNC1) that GS1 scanners send between elements.</summary>
    private const char GroupSeparator = '\u001D';

    public static string ProductCode(string scanned)
    {
        var code = (scanned ?? string.Empty).Trim().Trim(GroupSeparator);
        // A symbology identifier such as "]C1", "]d2" or "]Q3" names the barcode type, not the code.
        if (code.Length >= 3 && code[0] == ']')
            code = code[3..].TrimStart(GroupSeparator);
        // "01" + 14 digits is a GTIN; what follows (batch, expiry…) is not part of the product.
        if (code.Length >= 16 && code.StartsWith("01", StringComparison.Ordinal) && IsDigits(code.AsSpan(2, 14)))
        {
            var gtin = code.Substring(2, 14);
            // A GTIN-14 of an EAN-13 carries one leading zero, of a UPC-A two.
            return gtin.StartsWith('0') ? gtin[1..] : gtin;
        }
        return code;
    }

    private static bool IsDigits(ReadOnlySpan<char> text)
    {
        foreach (var c in text)
            if (c is < '0' or > '9') return false;
        return true;
    }
}
