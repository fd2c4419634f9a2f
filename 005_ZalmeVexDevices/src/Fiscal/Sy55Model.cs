namespace ZalmeVex.Devices.Fiscal;

/// <summary>The printers of the SY line that <see cref="Sy55FiscalDevice"/> drives.</summary>
public enum Sy55Model
{
    SY55,
    SY46,
    SY250,
}
