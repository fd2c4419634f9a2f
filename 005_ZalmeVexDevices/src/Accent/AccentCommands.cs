/*
 * Holds the byte command codes sent to an Accent device, written in hex, plus three one-character
 * string values; the class has no logic, and other code reads these constants when it builds
 * requests.
 */
namespace ZalmeVex.Devices.Accent;

public static class AccentCommands
{
    /// <summary>
    /// The values are hex, so 0x4A (Ping) is 74 in decimal, the same number that
    /// Sy55Commands.ReadStatus uses.
    /// </summary>
    public const byte SetHeader = 0x2B, FeedPaper = 0x2C, CutPaper = 0x2D, OpenReceipt = 0x30,
        SellItem = 0x31, SubTotal = 0x33, Total = 0x35, FiscalText = 0x36, CloseReceipt = 0x38,
        SetClock = 0x3D, GetClock = 0x3E, LastFiscalRecord = 0x40, DailyNetSums = 0x41,
        DailySums = 0x43, FreeFiscalRecords = 0x44, DailyReport = 0x45, CashInOut = 0x46,
        PeriodicDetailedByNumber = 0x49, Ping = 0x4A, TransactionStatus = 0x4C,
        PeriodicShortByDate = 0x4F, OpenVoidReceipt = 0x55, CloseVoidReceipt = 0x56,
        PeriodicDetailedByDate = 0x5E, PeriodicShortByNumber = 0x5F, TaxRates = 0x61,
        TaxNumbers = 0x63, DayPayments = 0x6E, Journal = 0x77, CurrentReceiptInfo = 0x67,
        OpenDrawer = 0x6A, LastDocumentNumber = 0x71;
    public const string ZReport = "0", XReport = "2", CurrentReceipt = "T";
}
