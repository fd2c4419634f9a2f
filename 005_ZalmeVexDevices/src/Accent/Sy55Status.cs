/*
 * Holds a six-byte device status in which every byte keeps bit 7 set, maps named flags to single
 * bits, and converts the status to and from its byte form. FromBytes and the setters force bit 7
 * on. ToBytes first recomputes the two summary flags. Describe and IsFatal read the flags to
 * report the device's state.
 */
namespace ZalmeVex.Devices.Accent;

/// <summary>
/// Accent Sy55 status response: all status bytes have bit 7 forced high.
/// </summary>
public sealed class Sy55Status
{
    /// <summary>
    /// Starting every byte at 0x80 means a new status has all flags clear and only bit 7 set.
    /// </summary>
    private readonly byte[] _bytes = [0x80, 0x80, 0x80, 0x80, 0x80, 0x80];

    public bool SyntaxError { get => Get(0, 0); set => Set(0, 0, value); }
    public bool InvalidCommandCode { get => Get(0, 1); set => Set(0, 1, value); }
    /// <summary>
    /// GeneralError and FiscalMemoryError have private setters because Refresh works them out from
    /// other flags.
    /// </summary>
    public bool GeneralError { get => Get(0, 5); private set => Set(0, 5, value); }
    public bool Overflow { get => Get(1, 0); set => Set(1, 0, value); }
    public bool CommandNotPermitted { get => Get(1, 1); set => Set(1, 1, value); }
    public bool NoPaper { get => Get(2, 0); set => Set(2, 0, value); }
    public bool JournalFull { get => Get(2, 2); set => Set(2, 2, value); }
    public bool ReceiptOpen { get => Get(2, 3); set => Set(2, 3, value); }
    public bool JournalNearlyFull { get => Get(2, 4); set => Set(2, 4, value); }
    public bool NonFiscalReceiptOpen { get => Get(2, 5); set => Set(2, 5, value); }
    public bool FiscalMemoryWriteError { get => Get(4, 0); set => Set(4, 0, value); }
    public bool TaxNumberSet { get => Get(4, 1); set => Set(4, 1, value); }
    public bool SerialNumberSet { get => Get(4, 2); set => Set(4, 2, value); }
    public bool FiscalMemoryNearlyFull { get => Get(4, 3); set => Set(4, 3, value); }
    public bool FiscalMemoryFull { get => Get(4, 4); set => Set(4, 4, value); }
    public bool FiscalMemoryError { get => Get(4, 5); private set => Set(4, 5, value); }
    public bool FiscalMemoryFormatted { get => Get(5, 1); set => Set(5, 1, value); }
    public bool Fiscalised { get => Get(5, 3); set => Set(5, 3, value); }
    public bool TaxRatesSet { get => Get(5, 4); set => Set(5, 4, value); }
    /// <summary>
    /// Describe tests these four conditions first, so when IsFatal is true its message names one of
    /// them.
    /// </summary>
    public bool IsFatal => NoPaper || FiscalMemoryFull || FiscalMemoryWriteError || JournalFull;

    public void Refresh()
    {
        // Refresh also clears the summary flags when none of their inputs hold; with only NoPaper
        // set, byte 0 goes from 0x80 to 0xA0 because bit 5 is set.
        GeneralError = SyntaxError || InvalidCommandCode || CommandNotPermitted || Overflow || NoPaper;
        FiscalMemoryError = FiscalMemoryFull || FiscalMemoryWriteError;
    }

    public byte[] ToBytes()
    {
        Refresh();
        return (byte[])_bytes.Clone();
    }

    public static Sy55Status FromBytes(ReadOnlySpan<byte> bytes)
    {
        var status = new Sy55Status();
        // Shorter input leaves the remaining bytes at 0x80 and extra input bytes are ignored; an
        // input byte 0x01 at index 2 becomes 0x81, which reads as NoPaper.
        var count = Math.Min(bytes.Length, status._bytes.Length);
        for (var i = 0; i < count; i++)
            status._bytes[i] = (byte)(bytes[i] | 0x80);
        return status;
    }

    public string Describe()
    {
        // The order sets priority: the first condition that matches wins, so an unfiscalised
        // device reports that before any nearly-full warning or open receipt.
        if (NoPaper)
            return "Нема хартија";
        if (FiscalMemoryFull)
            return "Фискалната меморија е полна";
        if (FiscalMemoryWriteError)
            return "Грешка при запис во фискалната меморија";
        if (JournalFull)
            return "Електронскиот журнал е полн";
        if (!Fiscalised)
            return "Апаратот не е фискализиран";
        if (JournalNearlyFull)
            return "Електронскиот журнал е при крај";
        if (FiscalMemoryNearlyFull)
            return "Фискалната меморија е при крај";
        if (ReceiptOpen)
            return "Отворена сметка";
        return "Спремен";
    }

    private bool Get(int index, int bit) => (_bytes[index] & (1 << bit)) != 0;

    private void Set(int index, int bit, bool value)
    {
        if (value)
            _bytes[index] |= (byte)(1 << bit);
        else
            _bytes[index] &= (byte)~(1 << bit);
        _bytes[index] |= 0x80;
    }
}
