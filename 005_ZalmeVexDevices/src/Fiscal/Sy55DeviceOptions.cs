/*
 * Holds SY55 printer settings with defaults: the model name as a string, operator code and
 * password, till number and a one-second pause.
 */
namespace ZalmeVex.Devices.Fiscal;

public sealed class Sy55DeviceOptions
{
    public string Model { get; set; } = nameof(Sy55Model.SY55);
    public string OperatorCode { get; set; } = "1";
    public string OperatorPassword { get; set; } = "1";
    public string TillNumber { get; set; } = string.Empty;

    public TimeSpan PauseAfterTotal { get; set; } = TimeSpan.FromSeconds(1);
}
