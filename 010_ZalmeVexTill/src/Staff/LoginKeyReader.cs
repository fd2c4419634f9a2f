using ZalmeVex.Core.Ports;

namespace ZalmeVex.Till;

/// <summary>
/// Tells a key card from typing: a card reader types its code as a fast burst of characters,
/// ended by Enter or Tab (fed as '\r') or by falling quiet. A person types far slower, so slow
/// keys never make a code.
/// </summary>
public sealed class LoginKeyReader
{
    /// <summary>The longest gap between two characters of one burst, in milliseconds.</summary>
    public const long Gap = 60;

    private readonly System.Text.StringBuilder _burst = new();
    private long _last = long.MinValue / 2;

    /// <summary>Takes one character typed at <paramref name="now"/> (ms); the card's code once a burst ends with '\r'.</summary>
    public string? Feed(char character, long now)
    {
        if (now - _last > Gap) _burst.Clear();
        _last = now;
        if (character is '\r' or '\n' or '\t') return Take();
        _burst.Append(character);
        return null;
    }

    /// <summary>The code of a burst that fell quiet without Enter; null while it goes on or when there is none.</summary>
    public string? Flush(long now) => _burst.Length > 0 && now - _last > Gap ? Take() : null;

    /// <summary>Whether a burst is under way (its keys belong to the card, not to the screen).</summary>
    public bool InBurst(long now) => _burst.Length > 0 && now - _last <= Gap;

    private string? Take()
    {
        var code = UserKeyCode.Normalise(_burst.ToString());
        _burst.Clear();
        return code.Length >= UserKeyCode.MinLength ? code : null;
    }
}
