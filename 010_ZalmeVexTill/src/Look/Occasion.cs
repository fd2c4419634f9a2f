namespace ZalmeVex.Till;

/// <summary>
/// The days the till dresses up for. The art names some of them by another word: January for
/// New Year, February for Christmas, July for the birthday and November for Women's Day, and the
/// stamp and tile drawings Winter, Easter and Valentines for the same three looks; each such
/// word is the same value as the day it stands for.
/// </summary>
public enum Occasion
{
    None,
    /// <summary>New Year's Eve and Day.</summary>
    NewYear,
    /// <summary>Christmas by the Julian calendar, 7 January.</summary>
    Christmas,
    /// <summary>The till's own birthday, 9 October.</summary>
    Birthday,
    /// <summary>8 March.</summary>
    WomensDay,
    January = NewYear,
    February = Christmas,
    July = Birthday,
    November = WomensDay,
    Winter = NewYear,
    Easter = Birthday,
    Valentines = WomensDay,
}

/// <summary>What a theme stands behind the log-in box, in the order it lists it.</summary>
public enum HolidayDecor
{
    Tree,
    Tree2,
    Candle,
    Star,
    Village,
    Bouquet,
    Cake,
}

/// <summary>What falls past the log-in box.</summary>
public enum HolidayEffect
{
    Snow,
    Sparkle,
    Leaf,
    Petal,
    Confetti,
    Bauble,
    Heart,
}
