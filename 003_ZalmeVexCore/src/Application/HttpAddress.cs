namespace ZalmeVex.Core.Application;

/// <summary>
/// The server's address, and whether it is one that may be used.
///
/// <para>
/// <b>What is refused.</b> Plain <c>http://</c> to anything that is not the machine
/// itself: the till would send — and would be answered with — its data in the clear.
/// To <c>localhost</c> (or a loopback address, or a <c>.localhost</c> name) it stays
/// allowed — that is a server on this same machine. With <c>allowHttp</c> set, nothing
/// is refused.
///
/// Anything that is not an absolute <c>http://</c> address is not judged here.
/// </para>
/// </summary>
public static class HttpAddress
{
    /// <summary>What the cashier is told — say what was done and what may be done, not that it failed.</summary>
    public const string Refused = "Адресата почнува со http:// — без заштита. Тоа е дозволено само за тестирање: вклучете „Дозволи http://“ во поставките, или внесете адреса со https://.";

    /// <summary>
    /// <see langword="null"/> when <paramref name="baseUrl"/> may be used; otherwise the
    /// reason it may not — which is <see cref="Refused"/>, everywhere the same.
    /// </summary>
    public static string? WhyRefused(string? baseUrl, bool allowHttp)
    {
        // A null, empty or blank address, or allowHttp being set, gives null before any parsing.
        if (string.IsNullOrWhiteSpace(baseUrl) || allowHttp) return null;
        var trimmed = baseUrl.Trim();
        // Input with no scheme separator, such as a bare host name, is left for other checks to
        // reject.
        if (!trimmed.Contains("://", StringComparison.Ordinal)) return null; // say nothing of an address that is no address
        // Only an http scheme is judged; https and other schemes are not refused here.
        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttp) return null;

        // A name like shop.localhost is treated as this machine, as plain localhost is.
        return uri.IsLoopback || uri.Host.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase)
            ? null
            : Refused;
    }
}
