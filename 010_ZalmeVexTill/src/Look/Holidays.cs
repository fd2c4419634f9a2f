namespace ZalmeVex.Till;

/// <summary>
/// One way of dressing an occasion: what stands behind the log-in box, what falls past it and
/// the greeting. Each occasion has five, taken in turn year by year.
/// </summary>
public sealed record HolidayTheme(
    Occasion Occasion,
    int Index,
    IReadOnlyList<HolidayDecor> Decor,
    IReadOnlyList<HolidayEffect> Effects,
    string Greeting);

/// <summary>The look the till wears today: the occasion and which of its themes.</summary>
public sealed record HolidayLook(Occasion Occasion, int Theme)
{
    /// <summary>No holiday: the plain look.</summary>
    public static HolidayLook None { get; } = new(Occasion.None, 0);

    /// <summary>Whether any occasion is on.</summary>
    public bool IsOn => Occasion != Occasion.None;

    /// <summary>The winter days, when snow lies on the walls of the floor plan.</summary>
    public bool Snow => Occasion is Occasion.NewYear or Occasion.Christmas;
}

/// <summary>The calendar of occasions and their themes.</summary>
public static class Holidays
{
    /// <summary>The year whose occasions wear each occasion's first theme.</summary>
    private const int FirstYear = 2027;

    private static DateTime? _pretended;

    /// <summary>Every theme of every occasion, by occasion and index.</summary>
    public static IReadOnlyList<HolidayTheme> Themes { get; } =
    [
        new(Occasion.NewYear, 0, [HolidayDecor.Village, HolidayDecor.Star], [HolidayEffect.Snow], "Среќна Нова година!"),
        new(Occasion.NewYear, 1, [HolidayDecor.Tree], [HolidayEffect.Snow, HolidayEffect.Sparkle], "Среќна Нова година!"),
        new(Occasion.NewYear, 2, [HolidayDecor.Star], [HolidayEffect.Sparkle], "Среќна Нова година!"),
        new(Occasion.NewYear, 3, [HolidayDecor.Tree, HolidayDecor.Tree2], [HolidayEffect.Bauble, HolidayEffect.Snow], "Среќна Нова година!"),
        new(Occasion.NewYear, 4, [HolidayDecor.Candle], [HolidayEffect.Sparkle], "Среќна Нова година!"),
        new(Occasion.Christmas, 0, [HolidayDecor.Tree], [HolidayEffect.Snow], "Христос се роди! Среќен Божиќ!"),
        new(Occasion.Christmas, 1, [HolidayDecor.Candle, HolidayDecor.Star], [HolidayEffect.Sparkle], "Христос се роди! Среќен Божиќ!"),
        new(Occasion.Christmas, 2, [HolidayDecor.Village, HolidayDecor.Star], [HolidayEffect.Snow], "Христос се роди! Среќен Божиќ!"),
        new(Occasion.Christmas, 3, [HolidayDecor.Village], [HolidayEffect.Snow], "Христос се роди! Среќен Божиќ!"),
        new(Occasion.Christmas, 4, [HolidayDecor.Tree, HolidayDecor.Tree2], [HolidayEffect.Snow, HolidayEffect.Sparkle], "Христос се роди! Среќен Божиќ!"),
        new(Occasion.Birthday, 0, [HolidayDecor.Cake], [HolidayEffect.Confetti], "Денес касата има роденден!"),
        new(Occasion.Birthday, 1, [HolidayDecor.Cake], [HolidayEffect.Bauble], "Денес касата има роденден!"),
        new(Occasion.Birthday, 2, [HolidayDecor.Candle], [HolidayEffect.Leaf], "Денес касата има роденден!"),
        new(Occasion.Birthday, 3, [HolidayDecor.Cake], [HolidayEffect.Confetti, HolidayEffect.Bauble], "Денес касата има роденден!"),
        new(Occasion.Birthday, 4, [HolidayDecor.Bouquet], [HolidayEffect.Confetti], "Денес касата има роденден!"),
        new(Occasion.WomensDay, 0, [HolidayDecor.Bouquet], [HolidayEffect.Petal], "Среќен 8 Март!"),
        new(Occasion.WomensDay, 1, [HolidayDecor.Bouquet], [HolidayEffect.Heart], "Среќен 8 Март!"),
        new(Occasion.WomensDay, 2, [HolidayDecor.Bouquet], [HolidayEffect.Petal], "Среќен 8 Март!"),
        new(Occasion.WomensDay, 3, [HolidayDecor.Bouquet], [HolidayEffect.Heart], "Среќен 8 Март!"),
        new(Occasion.WomensDay, 4, [HolidayDecor.Bouquet], [HolidayEffect.Petal, HolidayEffect.Sparkle], "Среќен 8 Март!"),
    ];

    /// <summary>Makes the calendar read <paramref name="at"/> instead of the real day (the
    /// pictures run); null goes back to the real day.</summary>
    public static void Pretend(DateTime? at) => _pretended = at;

    /// <summary>The day the looks are worked out from: the pretended one, else
    /// <paramref name="trusted"/>.</summary>
    public static DateTime Now(DateTime trusted) => _pretended ?? trusted;

    /// <summary>The look for the moment <paramref name="at"/>: 30 December to 1 January is the
    /// New Year, 6 and 7 January Christmas, 8 March Women's Day and 9 October the birthday. The
    /// theme turns with the year the occasion falls in (New Year's Eve counts to the year it
    /// opens).</summary>
    public static HolidayLook At(DateTime at)
    {
        var (occasion, year) = (at.Month, at.Day) switch
        {
            (12, >= 30) => (Occasion.NewYear, at.Year + 1),
            (1, 1) => (Occasion.NewYear, at.Year),
            (1, 6 or 7) => (Occasion.Christmas, at.Year),
            (3, 8) => (Occasion.WomensDay, at.Year),
            (10, 9) => (Occasion.Birthday, at.Year),
            _ => (Occasion.None, at.Year),
        };
        if (occasion == Occasion.None) return HolidayLook.None;
        var count = Themes.Count(t => t.Occasion == occasion);
        return new HolidayLook(occasion, ((year - FirstYear) % count + count) % count);
    }

    /// <summary>The theme a look wears, or null for the plain look.</summary>
    public static HolidayTheme? ThemeOf(HolidayLook look) =>
        Themes.FirstOrDefault(t => t.Occasion == look.Occasion && t.Index == look.Theme);
}

/// <summary>
/// Follows the trusted clock: the look it gives now, and the greeting once on each occasion.
/// </summary>
public sealed class HolidayWatch
{
    private readonly Func<DateTime> _trusted;
    private HolidayLook? _greeted;

    /// <summary>How often the look is worked out again.</summary>
    public static TimeSpan Every { get; } = TimeSpan.FromMinutes(1);

    public HolidayWatch(Func<DateTime> trusted)
    {
        ArgumentNullException.ThrowIfNull(trusted);
        _trusted = trusted;
        Look = Holidays.At(Holidays.Now(trusted()));
    }

    /// <summary>The look at the last reading.</summary>
    public HolidayLook Look { get; private set; }

    /// <summary>Reads the clock again: the look, and the occasion's greeting the first time the
    /// occasion is seen on.</summary>
    public (HolidayLook Look, string? Greeting) Check()
    {
        Look = Holidays.At(Holidays.Now(_trusted()));
        if (!Look.IsOn || Look == _greeted) return (Look, null);
        _greeted = Look;
        return (Look, Holidays.ThemeOf(Look)?.Greeting);
    }
}
