namespace ZalmeVex.Core.Application;

/// <summary>
/// The fourteen allergens a menu must name. Each one's place in <see cref="All"/> is its bit in a
/// product's stored mask, so the order never changes.
/// </summary>
public static class Allergens
{
    public static IReadOnlyList<(string Code, string Note)> All { get; } =
    [
        ("gluten", "Глутен"),
        ("crustaceans", "Ракови"),
        ("eggs", "Јајца"),
        ("fish", "Риба"),
        ("peanuts", "Кикирики"),
        ("soy", "Соја"),
        ("milk", "Млеко"),
        ("nuts", "Јаткасти плодови"),
        ("celery", "Целер"),
        ("mustard", "Сенф"),
        ("sesame", "Сусам"),
        ("sulphites", "Сулфити"),
        ("lupin", "Лупина"),
        ("molluscs", "Мекотели"),
    ];

    /// <summary>The codes of the bits set in the mask, in list order.</summary>
    public static IReadOnlyList<string> CodesOf(int mask) =>
        All.Where((_, bit) => (mask & (1 << bit)) != 0).Select(a => a.Code).ToList();
}
