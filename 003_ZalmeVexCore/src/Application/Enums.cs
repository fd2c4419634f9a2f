namespace ZalmeVex.Core.Application;

/// <summary>
/// None is 0, so a default LookupMatch means no match.
/// </summary>
public enum LookupMatch
{
    None,
    Barcode,
    Code,
    Name
}

public enum ModifierKind
{
    Variant,
    Extra
}

public enum PinRefusal
{
    None,
    Wrong,
    Shared,
    Locked
}

/// <summary>
/// Each day is one bit. Every is all seven: 1+2+4+8+16+32+64 = 127. Saturday and Sunday together
/// are 96.
/// </summary>
[Flags]
public enum RuleDays
{
    None = 0,
    Monday = 1,
    Tuesday = 2,
    Wednesday = 4,
    Thursday = 8,
    Friday = 16,
    Saturday = 32,
    Sunday = 64,
    Every = 127
}

public enum StationSource
{
    None,
    Stratus,
    Local
}

public enum TimerLevel
{
    None,
    Amber,
    Red
}

public enum UpdateInstallProgress
{
    Unknown,
    Installing,
    Done,
    Failed
}

public enum UpdatePackageKind
{
    Installer,
    Deb
}
