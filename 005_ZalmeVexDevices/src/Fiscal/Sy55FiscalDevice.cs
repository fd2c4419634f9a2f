using System.Globalization;
using Microsoft.Extensions.Logging;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Domain.Documents;
using ZalmeVex.Core.Ports;
using ZalmeVex.Devices.Accent;

namespace ZalmeVex.Devices.Fiscal;

/// <summary>
/// An SY-55 fiscal printer, driven over its Accent serial link.
/// </summary>
/// <param name="channel">The link, already open.</param>
public sealed class Sy55FiscalDevice(AccentChannel channel, Sy55DeviceOptions? options = null,
    ILogger<Sy55FiscalDevice>? log = null) : IFiscalDevice, IFiscalReports, IFiscalOperations, IAsyncDisposable
{
    /// <summary>The last status the unit sent.</summary>
    public Sy55Status? LastStatus { get; private set; }

    public Sy55DeviceOptions Options { get; } = options ?? new Sy55DeviceOptions();
    public string Name => $"{Options.Model} ({channel.Description})";

    public async Task<FiscalDeviceStatus> GetStatusAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // The reply text is used only when it failed; the readings come from the status bytes
            // the send stores in LastStatus.
            var reply = await SendAsync(Sy55Commands.ReadStatus, [], cancellationToken).ConfigureAwait(false);
            if (LastStatus is not { } status)
            {
                // With no status bytes received yet, the unit is taken to be ready with paper and
                // no open receipt.
                return new FiscalDeviceStatus(true, true, false, Name);
            }
            return new FiscalDeviceStatus(true, !status.NoPaper, status.ReceiptOpen,
                reply.Failed ? reply.Message : status.Describe());
        }
        catch (AccentException ex) { return new FiscalDeviceStatus(false, false, false, ex.Message); }
    }

    public async Task<FiscalPrintResult> PrintReceiptAsync(FiscalReceipt receipt, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(receipt);
        // Refused before anything is sent, so no receipt is opened on the unit.
        if (receipt.Lines.Count == 0)
        {
            return FiscalPrintResult.Failed("EMPTY", "Сметката нема ставки.");
        }

        // Tell the unit who is on the till and whether this slip is really a return.
        try
        {
            var open = await SendAsync(Sy55Commands.OpenReceipt,
                [Options.OperatorCode, Options.OperatorPassword, Options.TillNumber, receipt.IsVoid ? "1" : "0"],
                cancellationToken).ConfigureAwait(false);
            // On any failure after the open, the receipt stays open on the unit;
            // RecoverOpenReceiptAsync is what settles and closes it.
            if (open.Failed)
            {
                return FiscalPrintResult.Failed("OPEN", Reason(open));
            }

            foreach (var line in receipt.Lines)
            {
                var row = await SendAsync(Sy55Commands.SellItem, LineFields(line), cancellationToken).ConfigureAwait(false);
                if (row.Failed)
                {
                    return FiscalPrintResult.Failed("LINE", Reason(row) + " (ставка „" + line.Name + "“)");
                }
            }

            // Paying takes a moment: the unit is given one between paying and closing.
            foreach (var payment in PaymentCommands(receipt))
            {
                var paid = await SendAsync(Sy55Commands.Total, payment, cancellationToken).ConfigureAwait(false);
                if (paid.Failed)
                {
                    return FiscalPrintResult.Failed("TOTAL", Reason(paid));
                }
                await PauseAfterTotalAsync(cancellationToken).ConfigureAwait(false);
            }

            var close = await SendAsync(Sy55Commands.CloseReceipt, [], cancellationToken).ConfigureAwait(false);
            if (close.Failed)
            {
                return FiscalPrintResult.Failed("CLOSE", Reason(close));
            }

            // The slip number is the first field of the close reply; the total is the receipt's
            // own, rounded to whole denars.
            return new FiscalPrintResult(true, close.Int(0), FiscalRounding.ToWholeDenars(receipt.Total));
        }
        catch (AccentException ex)
        {
            log?.LogError(ex, "SY55 stopped answering while printing {Document}", receipt.DocumentId);
            return FiscalPrintResult.Offline(ex.Message);
        }
    }

    public async Task<FiscalPrintResult> RecoverOpenReceiptAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var status = await SendAsync(Sy55Commands.TransactionStatus, [], cancellationToken).ConfigureAwait(false);
            if (status.Failed)
            {
                return FiscalPrintResult.Failed("RECOVER_STATUS", Reason(status));
            }
            // Field 0 of "1" means a receipt is open; otherwise there is nothing to recover and
            // zero is returned as success.
            if (status.Field(0) != "1")
            {
                return new FiscalPrintResult(true, 0, Money.Zero);
            }

            var total = status.Money(2);
            var tendered = status.Money(3);
            log?.LogWarning("SY55 was holding an open receipt of {Total}, {Owing} unpaid", total, total - tendered);

            // Settle it cash, so its money is accounted for, then close it.
            var settled = await SendAsync(Sy55Commands.Total, ["0", string.Empty], cancellationToken).ConfigureAwait(false);
            await PauseAfterTotalAsync(cancellationToken).ConfigureAwait(false);
            // Paying a slip the unit already considers settled is not a failure
            // here – it is what recovery deals with, so the slip still gets closed and counted.
            if (settled.Failed && (total - tendered) > Money.Zero)
            {
                return FiscalPrintResult.Failed("RECOVER_TOTAL", Reason(settled));
            }

            var closed = await SendAsync(Sy55Commands.CloseReceipt, [], cancellationToken).ConfigureAwait(false);
            if (closed.Failed)
            {
                return FiscalPrintResult.Failed("RECOVER_CLOSE", Reason(closed));
            }
            return new FiscalPrintResult(true, closed.Int(0), FiscalRounding.ToWholeDenars(total));
        }
        catch (AccentException ex)
        {
            return FiscalPrintResult.Offline(ex.Message);
        }
    }

    public Task<FiscalReportResult> RunZReportAsync(CancellationToken cancellationToken = default)
        => RunReportAsync("Z", cancellationToken);

    public Task<FiscalReportResult> RunXReportAsync(CancellationToken cancellationToken = default)
        => RunReportAsync("X", cancellationToken);

    private async Task<FiscalReportResult> RunReportAsync(string type, CancellationToken cancellationToken)
    {
        try
        {
            var reply = await SendAsync(Sy55Commands.Report, [type], cancellationToken).ConfigureAwait(false);
            if (reply.Failed)
            {
                return FiscalReportResult.Failed(Reason(reply));
            }

            var closure = reply.Int(0);
            var byGroup = new Dictionary<VatGroup, Money>();
            // The reply holds four groups: fields 1 to 4 are sales and fields 5 to 8 their
            // returns, in the order of the VatGroup values 0 to 3.
            for (var g = 0; g < 4; g++)
            {
                var positive = reply.Money(1 + g);
                var negative = reply.Money(5 + g);
                byGroup[(VatGroup)g] = positive - negative;
            }
            var total = byGroup.Values.Aggregate(Money.Zero, (sum, value) => sum + value);
            return new FiscalReportResult(true, closure, total, byGroup);
        }
        catch (AccentException ex) { return FiscalReportResult.Failed(ex.Message); }
    }

    public async Task<bool> CashInOutAsync(Money amount, CancellationToken cancellationToken = default)
    {
        try
        {
            // The sign goes in its own field and the sum is sent positive: -50.00 goes out as "1"
            // and 50.00.
            var reply = await SendAsync(Sy55Commands.CashInOut,
                [amount.IsNegative ? "1" : "0", (amount.IsNegative ? -amount : amount).ToWire()], cancellationToken).ConfigureAwait(false);
            return !reply.Failed;
        }
        catch (AccentException) { return false; }
    }

    /// <summary>
    /// Opens the till drawer.
    /// </summary>
    public async Task<bool> OpenDrawerAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var reply = await SendAsync(Sy55Commands.OpenDrawer, ["100"], cancellationToken).ConfigureAwait(false);
            return !reply.Failed;
        }
        catch (AccentException) { return false; }
    }

    /// <summary>
    /// Prints the periodic report by date.
    /// </summary>
    public async Task<FiscalOperationResult> PrintPeriodicReportAsync(DateOnly from, DateOnly to,
        bool detailed = false, CancellationToken cancellationToken = default)
    {
        try
        {
            var reply = await SendAsync(Sy55Commands.FiscalMemoryByDate,
                [detailed ? "1" : "0", Day(from), Day(to)], cancellationToken).ConfigureAwait(false);
            return reply.Failed ? FiscalOperationResult.Failed(Reason(reply)) : FiscalOperationResult.Ok;
        }
        catch (AccentException ex) { return FiscalOperationResult.Failed(ex.Message); }
    }

    public Task<FiscalOperationResult> PrintPeriodicReportByNumberAsync(int first, int last,
        bool detailed = false, CancellationToken cancellationToken = default)
        => Task.FromResult(FiscalOperationResult.NotSupported(
            "Овој апарат не печати извештај по број на Z. Печатете го по датум."));

    /// <summary>
    /// The cash-in-out command with a zero sum: it moves nothing, and what the unit answers is
    /// its drawer.
    /// </summary>
    public async Task<FiscalCashInDevice?> ReadCashAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // A zero cash-in moves no money; the reply needs at least three fields to be read as
            // the drawer.
            var reply = await SendAsync(Sy55Commands.CashInOut, ["0", "0.00"], cancellationToken).ConfigureAwait(false);
            return reply is { Failed: false, Fields.Count: >= 3 }
                ? new FiscalCashInDevice(reply.Money(0), reply.Money(1), reply.Money(2))
                : null;
        }
        catch (AccentException) { return null; }
    }

    private static string Day(DateOnly date) => date.ToString("dd-MM-yy", CultureInfo.InvariantCulture);

    /// <summary>
    /// Its own clock, as the unit reports it.
    /// </summary>
    public async Task<DateTime?> GetClockAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var reply = await SendAsync(Sy55Commands.ReadClock, [], cancellationToken).ConfigureAwait(false);
            if (reply.Failed)
            {
                return null;
            }
            var stamp = FiscalClockFormat.Parse(reply.Field(0));
            // Some replies split the date and time into two fields, so the two are joined and
            // parsed again.
            return stamp ?? FiscalClockFormat.Parse(reply.Field(0) + " " + reply.Field(1));
        }
        catch (AccentException) { return null; }
    }

    public async Task<bool> SetClockAsync(DateTime when, CancellationToken cancellationToken = default)
    {
        try
        {
            // The suffix marks local summer time, so the stamp is read in the right offset.
            var stamp = when.ToString("dd-MM-yy HH:mm:ss", CultureInfo.InvariantCulture) + (TimeZoneInfo.Local.IsDaylightSavingTime(when) ? " DST" : string.Empty);
            var reply = await SendAsync(Sy55Commands.SetClock, [stamp], cancellationToken).ConfigureAwait(false);
            return !reply.Failed;
        }
        catch (AccentException) { return false; }
    }

    /// <summary>
    /// Shows a line on the customer display. The text is cut to the display's 20 characters
    /// before it is sent.
    /// </summary>
    public async Task<bool> ShowOnDisplayAsync(string text, CancellationToken cancellationToken = default)
    {
        try
        {
            // Text longer than 20 characters is cut, not wrapped.
            var line = text.Length <= 20 ? text : text[..20];
            var reply = await SendAsync(Sy55Commands.DisplayText, [line], cancellationToken).ConfigureAwait(false);
            return !reply.Failed;
        }
        catch (AccentException) { return false; }
    }

    private Task PauseAfterTotalAsync(CancellationToken cancellationToken)
        => Options.PauseAfterTotal > TimeSpan.Zero
            ? Task.Delay(Options.PauseAfterTotal, cancellationToken)
            : Task.CompletedTask;

    private async Task<Sy55Reply> SendAsync(byte command, string[] fields, CancellationToken cancellationToken)
    {
        // Status bytes are saved on every reply, failed ones too, so Reason can describe why a
        // command was refused.
        var packet = await channel.SendAsync(command, Sy55Reply.Encode(fields), cancellationToken).ConfigureAwait(false);
        if (packet.Status is { } status)
        {
            LastStatus = Sy55Status.FromBytes(status);
        }
        return Sy55Reply.Parse(packet.Text);
    }

    private string Reason(Sy55Reply reply)
        => !string.IsNullOrWhiteSpace(reply.Message)
            ? reply.Message
            : LastStatus?.Describe() ?? "Апаратот ја одби командата.";

    /// <summary>One line of a receipt, in the unit's own order of fields.</summary>
    public static string[] LineFields(FiscalReceiptLine line)
    {
        // The unit counts VAT groups from 1, the enum from 0.
        var group = (int)line.VatGroup + 1;

        // Kind 1 is a surcharge and 2 a discount, and the value is sent negated, so the discount
        // 10 goes out as "-10.00".
        var (kind, value) = line.Discount.IsZero
            ? ("0", string.Empty)
            : (line.Discount.IsSurcharge ? "1" : "2", (-line.Discount.Value).ToString("0.00", CultureInfo.InvariantCulture));
        return
        [
            ItemName(line.Name),
            group.ToString(CultureInfo.InvariantCulture),
            line.UnitPrice.ToWire(),
            line.Quantity.ToWire(),
            line.MadeInMk ? "1" : "0",
            kind,
            value,
        ];
    }

    /// <summary>
    /// What to tender, in the order the receipt lists its payments.
    ///
    /// A return, a receipt without payments, or a single cash payment of no more than the total
    /// is paid in cash, in full. Otherwise every payment is tendered as it is, and the last one is
    /// raised to what is left of the total if it falls short.
    /// </summary>
    public static IReadOnlyList<string[]> PaymentCommands(FiscalReceipt receipt)
    {
        // One cash payment over the total, or a mix of payments, skips this so the tendered
        // amounts reach the unit as given.
        if (receipt.IsVoid || receipt.Payments.Count == 0
            || receipt.Payments is [{ Type: PaymentType.Cash, Amount: var only }] && only <= receipt.Total)
        {
            // An empty sum tells the unit to take the rest of the total in that payment type, here
            // cash.
            return [["0", string.Empty]];
        }

        var commands = new List<string[]>();
        var tendered = Money.Zero;

        // All but the last payment are worth as much as they are paid and nothing more, so the
        // rest of the total can still be called exactly.
        for (var index = 0; index < receipt.Payments.Count; index++)
        {
            var payment = receipt.Payments[index];
            var rest = receipt.Total - tendered;

            // Only the last payment is raised to what is owed: with a total of 100 and payments of
            // 30 card and 50 cash, the cash is sent as 70. A last payment above the rest is sent
            // as it is.
            var leaving = index == receipt.Payments.Count - 1 && payment.Amount <= rest
                ? rest : payment.Amount;
            var code = payment.Type switch
            {
                PaymentType.Card => "1",
                PaymentType.Invoice => "2",
                _ => "0",
            };
            commands.Add([code, leaving.ToWire()]);
            tendered += leaving;
        }

        return commands;
    }

    /// <summary>
    /// The item's name, as the unit records it against sales.
    /// </summary>
    public static string ItemName(string name) => FiscalNames.Lines(name, false).Item1.ToUpperInvariant();

    public ValueTask DisposeAsync() => channel.DisposeAsync();
}
