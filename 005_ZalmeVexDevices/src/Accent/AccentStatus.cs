namespace ZalmeVex.Devices.Accent;

/// <summary>
/// The six status bytes an Accent printer sends with every reply, read as flags
/// (byte.bit: 0.0 syntax error, 0.1 invalid command, 1.0 overflow, 1.1 not allowed now,
/// 2.0 no paper, 2.2 no journal paper, 2.3 fiscal receipt open, 4.0 fiscal memory write error,
/// 4.4 fiscal memory full). Bit 7 of each byte is always high.
/// </summary>
public sealed class AccentStatus
{
    private readonly byte[] _bytes = [0x80, 0x80, 0x80, 0x80, 0x80, 0x80];

    public bool SyntaxError => Get(0, 0);
    public bool InvalidCommandCode => Get(0, 1);
    public bool Overflow => Get(1, 0);
    public bool CommandNotAllowedNow => Get(1, 1);
    public bool NoPaper => Get(2, 0);
    public bool NoControlPaper => Get(2, 2);
    public bool ReceiptOpen => Get(2, 3);

    /// <summary>
    /// A void (storno) receipt is open. The FP-550 layout names no bit for it; 2.6, unused
    /// there, is read for it (unconfirmed against the printer's manual).
    /// </summary>
    public bool VoidReceiptOpen => Get(2, 6);

    private bool FiscalMemoryWriteError => Get(4, 0);
    private bool FiscalMemoryFull => Get(4, 4);

    /// <summary>These conditions block printing until an operator deals with them.</summary>
    public bool IsFatal => NoPaper || NoControlPaper || FiscalMemoryFull || FiscalMemoryWriteError;

    public static AccentStatus FromBytes(ReadOnlySpan<byte> bytes)
    {
        var status = new AccentStatus();
        var count = Math.Min(bytes.Length, status._bytes.Length);
        for (var i = 0; i < count; i++)
            status._bytes[i] = (byte)(bytes[i] | 0x80);
        return status;
    }

    /// <summary>The most severe condition, in words the cashier reads.</summary>
    public string Describe()
    {
        if (NoPaper)
            return "Нема хартија";
        if (NoControlPaper)
            return "Нема контролна хартија";
        if (FiscalMemoryFull)
            return "Фискалната меморија е полна";
        if (FiscalMemoryWriteError)
            return "Грешка при запис во фискалната меморија";
        if (VoidReceiptOpen)
            return "Отворена сторно сметка";
        if (ReceiptOpen)
            return "Отворена сметка";
        return "Спремен";
    }

    private bool Get(int index, int bit) => (_bytes[index] & (1 << bit)) != 0;
}
