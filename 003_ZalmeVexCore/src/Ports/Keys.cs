namespace ZalmeVex.Core.Ports;

public enum ButtonKind
{
    Product,
    Group
}

public enum FloorObjectKind
{
    Picture,
    Shape,
    DeadSpace,
    Label
}

/// <summary>
/// Floor sizes are in units of Whole = 10000. The default table of 900 is 9% of that. The table
/// size must stay between 200 (2%) and 4000 (40%).
/// </summary>
public static class FloorUnits
{
    public const int Whole = 10000;
    public const int DefaultTableSize = 900;
    public const int MinTableSize = 200;
    public const int MaxTableSize = 4000;
}

public static class GuestScreenKeys
{
    public const string Enabled = "guest.enabled";
    public const string Display = "guest.display";
    public const string Title = "guest.title";
    public const string SlideSeconds = "guest.slide_seconds";
    public const string HappyHour = "guest.happy_hour";
    public const string ThanksSeconds = "guest.thanks_seconds";
}
