namespace ZalmeVex.Devices.Fiscal;

/// <summary>The knobs of one fiscal printer connection.</summary>
public sealed class AccentDeviceOptions
{
    /// <summary>
    /// Only the factory fills these from settings; a probe sets just the model, so the other
    /// defaults stand there.
    /// </summary>
    public string Model { get; set; } = "PF550";

    /// <summary>"1" unless the settings say otherwise.</summary>
    public string OperatorCode { get; set; } = "1";

    public string OperatorPassword { get; set; } = "0000";

    public string TillNumber { get; set; } = "1";

    /// <summary>
    /// Whether a finished receipt should cut the roll.
    /// </summary>
    public bool CutPaper { get; set; }
}
