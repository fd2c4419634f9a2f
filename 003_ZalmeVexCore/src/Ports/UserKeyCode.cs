namespace ZalmeVex.Core.Ports;

using System.Security.Cryptography;
using System.Text;

/// <summary>The rules for user key codes, shared by the screen and the store.</summary>
/// <remarks>
/// A key code is kept only as a hash.
/// </remarks>
public static class UserKeyCode
{
    /// <summary>The shortest accepted key code.</summary>
    public const int MinLength = 6;

    /// <summary>Case and whitespace do not matter, so the waiter does not have to.</summary>
    public static string Normalise(string? code) => (code ?? string.Empty).Trim().ToUpperInvariant();

    /// <summary>One-way, as upper-case hex.</summary>
    public static string Hash(string? code)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("zalmevex-key:" + Normalise(code))));
}
