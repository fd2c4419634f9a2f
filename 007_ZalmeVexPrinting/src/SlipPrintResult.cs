namespace ZalmeVex.Printing;

/// <summary>What became of one slip: printed, or why not.</summary>
public readonly record struct SlipPrintResult(bool Success, string? Message)
{
    public static SlipPrintResult Ok => new(true, null);

    public static SlipPrintResult Failed(string message) => new(false, message);

    public static SlipPrintResult Failed(Exception exception) => new(false, exception.Message);
}
