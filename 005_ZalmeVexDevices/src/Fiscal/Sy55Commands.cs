/*
 * Lists Sy55 command codes in decimal; many equal the Accent hex codes, for example 48 is 0x30,
 * Accent's OpenReceipt, and 74 is 0x4A, Accent's Ping.
 */
namespace ZalmeVex.Devices.Fiscal;

public static class Sy55Commands
{
    public const byte DisplayText = 47;
    public const byte OpenReceipt = 48;
    public const byte SellItem = 49;
    public const byte SubTotal = 51;
    public const byte Total = 53;
    public const byte FiscalText = 54;
    public const byte CloseReceipt = 56;
    public const byte SetClock = 61;
    public const byte ReadClock = 62;
    public const byte LastFiscalRecord = 64;
    public const byte Report = 69;
    public const byte CashInOut = 70;
    public const byte ReadStatus = 74;
    public const byte TransactionStatus = 76;
    public const byte Items = 107;
    /// <summary>
    /// These two are out of numeric order; 94 and 95 equal Accent's 0x5E and 0x5F.
    /// </summary>
    public const byte FiscalMemoryByDate = 94;
    public const byte FiscalMemoryByNumber = 95;
    public const byte OpenDrawer = 106;
}
