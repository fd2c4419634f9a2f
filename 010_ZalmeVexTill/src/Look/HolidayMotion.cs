using System.Drawing;

namespace ZalmeVex.Till;

/// <summary>One thing in flight: a snowflake, a petal, a spark. Sparks also age and die.</summary>
public sealed class HolidayBit
{
    public double X { get; set; }
    public double Y { get; set; }
    public double Size { get; set; }
    public Color Colour { get; set; }
    /// <summary>The bit's own clock, in radians, for pulsing and flipping.</summary>
    public double Phase { get; set; }
    /// <summary>Its turn, in degrees.</summary>
    public double Angle { get; set; }
    /// <summary>Seconds a spark has lived.</summary>
    public double Age { get; set; }
    /// <summary>Seconds a spark lives.</summary>
    public double Life { get; set; } = 1;
    internal double Speed { get; set; }
    internal double Drift { get; set; }
}

/// <summary>
/// The holiday scene around the log-in box as it moves: the theme, where the box stands, the
/// falling bits of each effect, the sparks of a firework and the odd shooting star. The
/// drawing side reads it; <see cref="Advance"/> moves it on.
/// </summary>
public sealed class HolidayMotion
{
    private static readonly Color[] Party =
        [Color.FromArgb(255, 90, 0), Color.FromArgb(255, 213, 79), Color.FromArgb(66, 165, 245),
         Color.FromArgb(102, 187, 106), Color.FromArgb(236, 64, 122)];

    private readonly Random _random;
    private readonly RectangleF _area;
    private readonly Dictionary<HolidayEffect, List<HolidayBit>> _fields = [];
    private readonly List<HolidayBit> _sparks = [];
    private double _sinceStar;
    private double _sinceFirework;

    /// <param name="theme">The theme being worn.</param>
    /// <param name="area">The whole surface the bits fall over.</param>
    /// <param name="box">The log-in box.</param>
    /// <param name="scale">The size of everything against the design frame.</param>
    /// <param name="age">The candles on the birthday cake.</param>
    /// <param name="seed">Fixes the randomness, for pictures that must come out the same.</param>
    public HolidayMotion(HolidayTheme theme, RectangleF area, RectangleF box, double scale, int age = 0, int? seed = null)
    {
        ArgumentNullException.ThrowIfNull(theme);
        Theme = theme;
        _area = area;
        Box = box;
        Centre = new PointF(box.X + box.Width / 2, box.Y + box.Height / 2);
        Scale = scale;
        Age = age;
        _random = seed is { } s ? new Random(s) : new Random();
        foreach (var effect in theme.Effects)
            _fields[effect] = [.. Enumerable.Range(0, Count(effect)).Select(_ => NewBit(effect, anywhere: true))];
    }

    public HolidayTheme Theme { get; }
    public RectangleF Box { get; }
    public PointF Centre { get; }
    public double Scale { get; }
    public int Age { get; }

    /// <summary>Each effect with its bits.</summary>
    public IReadOnlyDictionary<HolidayEffect, List<HolidayBit>> Fields => _fields;

    /// <summary>A firework's sparks, New Year only.</summary>
    public IReadOnlyList<HolidayBit> Sparks => _sparks;

    /// <summary>The shooting star's head and how far through its run it is (0–1), or null.</summary>
    public (double X, double Y, double Progress)? Shooting { get; private set; }

    /// <summary>Moves everything on by <paramref name="seconds"/>.</summary>
    public void Advance(double seconds)
    {
        foreach (var (effect, bits) in _fields)
        {
            for (var i = 0; i < bits.Count; i++)
            {
                var bit = bits[i];
                bit.Y += bit.Speed * Scale * seconds;
                bit.X += Math.Sin(bit.Phase) * bit.Drift * Scale * seconds;
                bit.Phase += seconds * 2;
                bit.Angle = (bit.Angle + seconds * 40) % 360;
                // A bit that leaves the surface comes in again on the side it came from.
                if (bit.Y > _area.Bottom + 20 * Scale || bit.Y < _area.Y - 40 * Scale) bits[i] = NewBit(effect, anywhere: false);
            }
        }

        _sinceStar += seconds;
        if (Shooting is var (x, y, progress))
            Shooting = progress + seconds / 1.2 >= 1 ? null : (x, y, progress + seconds / 1.2);
        else if (_sinceStar > 9 && Theme.Decor.Contains(HolidayDecor.Star))
        {
            _sinceStar = 0;
            Shooting = (_area.X + _area.Width * (0.6 + 0.3 * _random.NextDouble()), _area.Y + _area.Height * 0.15, 0);
        }

        foreach (var spark in _sparks)
        {
            spark.Age += seconds;
            spark.X += Math.Cos(spark.Angle) * spark.Speed * seconds;
            spark.Y += Math.Sin(spark.Angle) * spark.Speed * seconds + 30 * Scale * spark.Age * seconds;
        }
        _sparks.RemoveAll(s => s.Age >= s.Life);
        _sinceFirework += seconds;
        if (Theme.Occasion == Occasion.NewYear && _sinceFirework > 3)
        {
            _sinceFirework = 0;
            Firework();
        }
    }

    private void Firework()
    {
        var x = _area.X + _area.Width * (0.1 + 0.8 * _random.NextDouble());
        var y = _area.Y + _area.Height * (0.1 + 0.25 * _random.NextDouble());
        var colour = Party[_random.Next(Party.Length)];
        for (var i = 0; i < 28; i++)
            _sparks.Add(new HolidayBit
            {
                X = x, Y = y, Size = 2 * Scale, Colour = colour, Angle = i * Math.PI * 2 / 28,
                Speed = (60 + 40 * _random.NextDouble()) * Scale, Life = 1.4,
            });
    }

    private static int Count(HolidayEffect effect) => effect switch
    {
        HolidayEffect.Snow => 70,
        HolidayEffect.Sparkle => 40,
        HolidayEffect.Bauble or HolidayEffect.Heart => 10,
        _ => 24,
    };

    private HolidayBit NewBit(HolidayEffect effect, bool anywhere)
    {
        var white = Color.FromArgb(230, 255, 255, 255);
        var (size, speed, colour) = effect switch
        {
            HolidayEffect.Snow => (1.5 + 2.5 * _random.NextDouble(), 30 + 40 * _random.NextDouble(), white),
            HolidayEffect.Sparkle => (1 + 2 * _random.NextDouble(), 0.0, Color.FromArgb(255, 213, 79)),
            HolidayEffect.Leaf => (4.0, 35 + 25 * _random.NextDouble(), Color.FromArgb(_random.Next(180, 230), _random.Next(90, 140), 30)),
            HolidayEffect.Petal => (4.0, 25 + 20 * _random.NextDouble(), Color.FromArgb(240, 98 + _random.Next(60), 146)),
            HolidayEffect.Bauble => (10 + 6 * _random.NextDouble(), -(20 + 15 * _random.NextDouble()), Party[_random.Next(Party.Length)]),
            HolidayEffect.Heart => (8 + 6 * _random.NextDouble(), 20 + 15 * _random.NextDouble(), Color.FromArgb(229, 57, 53)),
            _ => (4.0, 45 + 30 * _random.NextDouble(), Party[_random.Next(Party.Length)]),
        };
        // Balloons rise, so a new one starts under the bottom edge; everything else above the top.
        var y = anywhere ? _area.Y + _area.Height * _random.NextDouble()
            : speed < 0 ? _area.Bottom + 20 * Scale : _area.Y - 20 * Scale;
        return new HolidayBit
        {
            X = _area.X + _area.Width * _random.NextDouble(), Y = y,
            Size = size * Scale, Speed = speed, Drift = 10 + 20 * _random.NextDouble(),
            Colour = colour, Phase = _random.NextDouble() * Math.PI * 2, Angle = _random.Next(360),
        };
    }
}
