/*
 * Describes one fiscal print attempt and derives from its error code whether the receipt printed,
 * did not print, or is uncertain.
 */
using ZalmeVex.Core.Domain;

namespace ZalmeVex.Core.Ports;

public sealed record FiscalPrintResult(
    bool Success, int SlipNumber, Money PrintedTotal,
    string? ErrorCode = null, string? ErrorMessage = null)
{
    public const string OfflineCode = "OFFLINE";
    public const string NotReachableCode = "NOT_REACHABLE";
    public const string UnresolvedCode = "UNRESOLVED";
    public const string LineCode = "LINE";
    public const string TotalCode = "TOTAL";
    public const string CloseCode = "CLOSE";

    /// <summary>
    /// These three codes are treated as leaving the receipt open, and that alone makes Outcome
    /// Unknown.
    /// </summary>
    public bool LeftReceiptOpen => ErrorCode is LineCode or TotalCode or CloseCode;

    /// <summary>
    /// For example, ErrorCode NOT_REACHABLE yields NotPrinted, while OFFLINE, UNRESOLVED or LINE
    /// yield Unknown.
    /// </summary>
    public PrintOutcome Outcome => Success ? PrintOutcome.Printed
        : ErrorCode is OfflineCode or UnresolvedCode || LeftReceiptOpen ? PrintOutcome.Unknown
        : PrintOutcome.NotPrinted;

    public bool IsBlockedByEarlierAttempt => ErrorCode is UnresolvedCode;

    /// <summary>
    /// Every failure carries slip number 0 and a zero printed total.
    /// </summary>
    public static FiscalPrintResult Failed(string code, string message) =>
        new(false, 0, Money.Zero, code, message);

    public static FiscalPrintResult Offline(string message) => Failed(OfflineCode, message);
}
