using ZalmeVex.Core.Domain;

namespace ZalmeVex.Core.Ports;

/// <summary>
/// The fiscal device as an instrument for reading—the tax numbers of the
/// amounts on the till, the receipt journal—rather than as a printer. The
/// reference's TH235IFaceLib exposes them only at the form (দোকানঘোষণাপত্ৰ,
/// zreportvkparams), so a report built on the till has had to ask a person to
/// read them off and enter them before anyone could verify a closing figure.
/// Port.
/// </summary>
public interface IFiscalDeviceInfo
{
    /// <summary>
    /// The VAT rates the device is programmed with, in the order it keeps
    /// them—taxes 1..5—as the shop declaration page prints them. The reference
    /// obtains these the same way for the organisation's fiscal registers
    /// (vendingactions.pas, GetTaxRates); the rates belong to the device's
    /// fiscal memory, not to the software.
    /// </summary>
    Task<IReadOnlyList<Percent>> ReadTaxRatesAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// The taxpayer's identification numbers—the eleven-digit number that beat
    /// as மின்-சல்லான் and the nine-digit that is the organisation's IIN and
    /// BIN. Every official report on the till carries them; the reference has
    /// the same formula for its fiscal registers (vendingactions.pas).
    /// </summary>
    Task<FiscalTaxNumbers> ReadTaxNumbersAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// The day's payments—one total per cash-in/out (funct 11) and externally
    /// paid receipt (funct 9) of the open fiscal day, in the order taken, so a
    /// z-report run on the till can carry the reference's printed report's
    /// payment section (NonFiscalReportFormatter.FormatDayPaymentsTail)
    /// instead of standing alone.
    /// </summary>
    Task<FiscalDayPayments> ReadDayPaymentsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// The device's receipt journal, line by line, for the slip numbers
    /// first..last. A budget that answers no more than the slips' window is asked
    /// for it once; from a larger one the window is asked for in successive parts,
    /// the answers joined into one journal — the shape a budget that runs several
    /// receipts into each answer is likeliest to cause; a part the budget answers
    /// not at all is then read on its own, so a report over a stretch of journal
    /// too long to read whole is read piece by piece, and the whole journal is
    /// the degenerate case. Only one fiscal day's journal is read at a time.
    /// The lines are in the device's own code language, ready for
    /// ConsignmentJournal. The budget's keys come from the settings, ملحق-6.
    /// </summary>
    Task<IReadOnlyList<string>> ReadJournalAsync(
        int first, int last, CancellationToken cancellationToken = default);
}
