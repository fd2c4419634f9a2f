namespace ZalmeVex.Printing;

/// <summary>One printer a cashier can choose: its kind (windows, serial, network, file), the
/// name or address the kind needs, and a description.</summary>
public sealed record SlipPrinterTarget(string Kind, string Target, string Description)
{
    public override string ToString() => $"{Target} — {Description}";
}
