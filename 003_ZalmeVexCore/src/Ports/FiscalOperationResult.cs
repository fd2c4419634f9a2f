/*
 * Carries an operation's outcome, where NotSupported sets Supported to false so callers can tell
 * an unsupported operation from a failed one.
 */
namespace ZalmeVex.Core.Ports;

public readonly record struct FiscalOperationResult(
    bool Success, bool Supported = true, string? Message = null)
{
    public static FiscalOperationResult Failed(string message) => new(false, true, message);
    public static FiscalOperationResult NotSupported(string message) => new(false, false, message);
    public static readonly FiscalOperationResult Ok = new(true);
}
