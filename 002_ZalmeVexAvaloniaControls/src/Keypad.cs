using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;

namespace ZalmeVex.Avalonia.Controls;

/// <summary>
/// The numeric keypad — keys laid out in columns (three by default), one key per cell.
/// </summary>
/// <remarks>
/// The keypad has no focus of its own: it reports the keys it was given and the owner routes them
/// into the box that is showing the entry.
/// </remarks>
public sealed class Keypad : UniformGrid
{
    public const string Enter = "Влез";
    public const string Back = "⌫";

    /// <summary>Fires with the key that was pressed.</summary>
    public event Action<string>? Pressed;

    public Keypad(IReadOnlyList<string> keys, int columns = 3, double rowHeight = 70)
    {
        ArgumentNullException.ThrowIfNull(keys);
        Columns = columns;
        // Rounds up so a short last row still gets a row: 12 keys in 3 columns is 4 rows, 13 keys
        // would be 5.
        Rows = (keys.Count + columns - 1) / columns;

        foreach (string key in keys)
        {
            // The Enter key is drawn as a tool key with a smaller font than the digits.
            var tap = new Tap(key, null, key == Enter ? TapKind.Tool : TapKind.Standard,
                              null, key == Enter ? 15 : 22)
            {
                Height = rowHeight,
                Margin = new global::Avalonia.Thickness(4),
            };
            // Each handler captures its own key, so the event reports the label of the key that
            // was tapped.
            tap.Click += (_, _) => Pressed?.Invoke(key);
            Children.Add(tap);
        }
    }

    /// <summary>
    /// Translates a physical key into a keypad one, so the keyboard and the pad always mean the
    /// same thing. Returns <c>null</c> for anything the pad does not have.
    /// </summary>
    public static string? FromKey(Key key) => key switch
    {
        >= Key.NumPad0 and <= Key.NumPad9 => ((int)key - (int)Key.NumPad0).ToString(),
        >= Key.D0 and <= Key.D9 => ((int)key - (int)Key.D0).ToString(),
        Key.OemComma or Key.OemPeriod or Key.Decimal => ",",
        Key.Back => Back,
        Key.Enter => Enter,
        _ => null,
    };

    /// <summary>The PIN keypad, which has no decimal point.</summary>
    public static IReadOnlyList<string> Pin => ["1", "2", "3", "4", "5", "6", "7", "8", "9", Back, "0", Enter];

    /// <summary>The amount keypad, with a decimal comma, clear and double zero.</summary>
    public static IReadOnlyList<string> Amount => [.. "1234567890"[..9].Select(c => c.ToString()), ",", "0", Back, "C", "00", Enter];
}
