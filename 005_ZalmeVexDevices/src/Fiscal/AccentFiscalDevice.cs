using System.Globalization;
using Microsoft.Extensions.Logging;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Domain.Documents;
using ZalmeVex.Core.Ports;
using ZalmeVex.Devices.Accent;

namespace ZalmeVex.Devices.Fiscal;

/// <summary>
/// A fiscal registrator that speaks the Accent command set over a
/// <see cref="AccentChannel"/> — either a serial port or the network
/// bridge, the same way in both cases.
/// </summary>
public sealed class AccentFiscalDevice : IFiscalDevice, IFiscalReports, IFiscalOperations
    , IFiscalDeviceInfo, IAsyncDisposable
{
    public const int TotalTextWidth = 25;

    private readonly AccentChannel _channel;
    private readonly ILogger<AccentFiscalDevice>? _log;

    public AccentFiscalDevice(AccentChannel channel, AccentDeviceOptions? options = null,
        ILogger<AccentFiscalDevice>? log = null)
    {
        _channel = channel;
        Options = options ?? new AccentDeviceOptions();
        _log = log;
    }

    public AccentDeviceOptions Options { get; }

    public string Name => $"{Options.Model} ({_channel.Description})";

    public AccentStatus? LastStatus { get; private set; }

    /// <summary>
    /// Reads the device's own condition (command 74).
    /// </summary>
    public async Task<FiscalDeviceStatus> GetStatusAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var packet = await SendAsync(AccentCommands.Ping, string.Empty, cancellationToken).ConfigureAwait(false);
            var status = packet.DeviceStatus;
            // Without a status block the device is assumed to be ready, with no receipt open.
            return status is null
                ? new FiscalDeviceStatus(IsOnline: true, HasPaper: true, ReceiptIsOpen: false, Name)
                : new FiscalDeviceStatus(
                    IsOnline: true,
                    HasPaper: !status.NoPaper && !status.NoControlPaper,
                    status.ReceiptOpen,
                    status.Describe());
        }
        catch (AccentException exception)
        {
            return new FiscalDeviceStatus(IsOnline: false, HasPaper: false, ReceiptIsOpen: false, exception.Message);
        }
    }

    public async Task<FiscalPrintResult> PrintReceiptAsync(FiscalReceipt receipt, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(receipt);
        // An empty receipt is rejected before anything is sent, so no document is opened on the
        // device.
        if (receipt.Lines.Count == 0)
        {
            return FiscalPrintResult.Failed("EMPTY", "Сметката нема ставки.");
        }

        try
        {
            // Command 85 opens a void receipt and 48 a sale receipt. The closing command at 102
            // must match it, 86 or 56.
            var open = await SendAsync(receipt.IsVoid ? AccentCommands.OpenVoidReceipt : AccentCommands.OpenReceipt,
                $"{Options.OperatorCode},{Options.OperatorPassword},{Options.TillNumber}",
                cancellationToken).ConfigureAwait(false);
            if (Refused(open, out var why))
            {
                return FiscalPrintResult.Failed("OPEN", why);
            }

            foreach (var line in receipt.Lines)
            {
                var sale = await SendAsync(AccentCommands.SellItem, FormatLine(line), cancellationToken).ConfigureAwait(false);
                if (Refused(sale, out why))
                {
                    return FiscalPrintResult.Failed("LINE", $"{why} (ставка „{line.Name}“)");
                }
            }

            // Payments are built on the total the device itself added up, so rounding on the
            // device cannot leave an amount owing.
            var deviceTotal = await DeviceTotalAsync(receipt.Total, cancellationToken).ConfigureAwait(false);

            foreach (var command in PaymentCommands(receipt, deviceTotal))
            {
                var pay = await SendAsync(AccentCommands.Total, command, cancellationToken).ConfigureAwait(false);
                if (Refused(pay, out why))
                {
                    return FiscalPrintResult.Failed("TOTAL", why);
                }
            }

            var close = await SendAsync(receipt.IsVoid ? AccentCommands.CloseVoidReceipt : AccentCommands.CloseReceipt,
                string.Empty, cancellationToken).ConfigureAwait(false);
            if (Refused(close, out why))
            {
                return FiscalPrintResult.Failed("CLOSE", why);
            }

            // Reading the number never turns a closed receipt into a failure. It comes back as 0
            // when it cannot be read.
            var slip = await SlipNumberOrZeroAsync(cancellationToken).ConfigureAwait(false);

            if (Options.CutPaper)
            {
                // Paper cutting is best effort, and its result is ignored.
                await TryAsync(AccentCommands.CutPaper, string.Empty, cancellationToken).ConfigureAwait(false);
            }

            return new FiscalPrintResult(
                Success: true,
                SlipNumber: slip,
                PrintedTotal: FiscalRounding.ToWholeDenars(deviceTotal),
                ErrorMessage: null);
        }
        catch (AccentException exception)
        {
            // An exception here can leave a receipt open on the device. RecoverOpenReceiptAsync is
            // the path that settles and closes such a receipt.
            _log?.LogError(exception, "Fiscal device stopped answering while printing {Document}", receipt.DocumentId);
            return FiscalPrintResult.Offline(exception.Message);
        }
    }

    /// <summary>
    /// Puts the device back on its feet after a document was cut short:
    /// an open receipt is paid off on its own total and closed.
    /// </summary>
    public async Task<FiscalPrintResult> RecoverOpenReceiptAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var asked = await SendAsync(AccentCommands.TransactionStatus, AccentCommands.CurrentReceipt, cancellationToken).ConfigureAwait(false);
            var was = asked.Text.Split(',');
            // A first field other than "1" means no receipt is open. The result is then an
            // accepted document carrying the last closed receipt's number, with nothing sent as
            // money.
            if (was.Length == 0 || was[0].Trim() != "1")
            {
                var done = await LastDocumentNumberAsync(cancellationToken).ConfigureAwait(false);
                return new FiscalPrintResult(Success: true, SlipNumber: done, PrintedTotal: Money.Zero, ErrorMessage: null);
            }

            // Missing fields count as zero. With both missing nothing is owed, so the receipt is
            // closed without a payment command.
            var total = was.Length > 2 ? DeviceAmount(was[2]) : Money.Zero;
            var paid = was.Length > 3 ? DeviceAmount(was[3]) : Money.Zero;
            _log?.LogWarning("Fiscal device was holding an open receipt of {Total}, {Owing} unpaid",
                total, total - paid);

            // Only a receipt with an unpaid balance gets a payment, and the bare tab pays it off
            // on the device's total.
            if (total - paid > Money.Zero)
            {
                var settle = await SendAsync(AccentCommands.Total, "\t", cancellationToken).ConfigureAwait(false);
                if (Refused(settle, out var why))
                {
                    return FiscalPrintResult.Failed("RECOVER_TOTAL", why);
                }
            }

            // This check uses whatever status the last reply carried. A void receipt must be
            // closed with 86, because 56 closes only a sale receipt.
            var voiding = LastStatus?.VoidReceiptOpen == true;
            var close = await SendAsync(voiding ? AccentCommands.CloseVoidReceipt : AccentCommands.CloseReceipt,
                string.Empty, cancellationToken).ConfigureAwait(false);
            if (Refused(close, out var stopped))
            {
                return FiscalPrintResult.Failed("RECOVER_CLOSE", stopped);
            }

            var slip = await SlipNumberOrZeroAsync(cancellationToken).ConfigureAwait(false);
            return new FiscalPrintResult(Success: true, SlipNumber: slip, PrintedTotal: FiscalRounding.ToWholeDenars(total), ErrorMessage: null);
        }
        catch (AccentException exception)
        {
            return FiscalPrintResult.Offline(exception.Message);
        }
    }

    public Task<FiscalReportResult> RunZReportAsync(CancellationToken cancellationToken = default)
        => RunReportAsync(AccentCommands.ZReport, cancellationToken);

    public Task<FiscalReportResult> RunXReportAsync(CancellationToken cancellationToken = default)
        => RunReportAsync(AccentCommands.XReport, cancellationToken);

    private async Task<FiscalReportResult> RunReportAsync(string option, CancellationToken cancellationToken)
    {
        try
        {
            // The day's total as the device holds it…
            var cutoff = await SendAsync(AccentCommands.DailySums, string.Empty, cancellationToken).ConfigureAwait(false);
            // This is read with reading set to true, so a fatal device state does not prevent
            // reading the total before the report.
            var sold = Refused(cutoff, out _, reading: true) ? null : cutoff.Text.Split(',');
            var dayTotal = sold is { Length: > 0 } ? DeviceAmount(sold[0]) : Money.Zero;

            // …and the report itself.
            var executed = await SendAsync(AccentCommands.DailyReport, option, cancellationToken).ConfigureAwait(false);
            if (Refused(executed, out var why))
            {
                return FiscalReportResult.Failed(why);
            }

            var fields = executed.Text.Split(',');
            var number = fields.Length > 0 && int.TryParse(fields[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
                ? n
                : 0;

            var perGroup = new Dictionary<VatGroup, Money>();
            // Fields 2 to 5 hold tax groups 0 to 3. A shorter answer leaves the later groups out
            // of the dictionary rather than setting them to zero.
            for (var group = 0; group < 4 && group + 2 < fields.Length; group++)
            {
                perGroup[(VatGroup)group] = DeviceAmount(fields[group + 2]);
            }

            // When the day total could not be read or came back as zero, the per-group amounts are
            // added up instead.
            var total = dayTotal.IsZero ? perGroup.Values.Aggregate(Money.Zero, (sum, value) => sum + value) : dayTotal;
            return new FiscalReportResult(true, number, total, perGroup, null);
        }
        catch (AccentException exception)
        {
            return FiscalReportResult.Failed(exception.Message);
        }
    }

    public async Task<bool> CashInOutAsync(Money amount, CancellationToken cancellationToken = default)
    {
        try
        {
            // A zero amount is never checked against the register, and skipping the read saves one
            // exchange.
            var before = amount.IsZero ? null : await ReadCashAsync(cancellationToken).ConfigureAwait(false);

            var answer = await SendAsync(AccentCommands.CashInOut, Signed(amount), cancellationToken).ConfigureAwait(false);
            _log?.LogInformation("Fiscal device: cash {Direction} {Amount}, answer „{Answer}“",
                amount.IsNegative ? "out" : "in", amount, answer.Text);

            // A refusal or any answer not starting with P counts as not done, even when a status
            // looked fine.
            if (Refused(answer, out _) || !answer.Text.StartsWith('P'))
            {
                return false;
            }

            // A „yes“ counts only once the device's own register has
            // moved by the amount. Without a reading from before there
            // is nothing to compare, and the answer is taken as it is.
            var fields = answer.Text.Split(',');
            if (before is null || fields.Length < 4)
            {
                return true;
            }

            // Cash out is measured on field 3 and cash in on field 2. Each is taken as the
            // difference from the reading made before the command.
            var after = amount.IsNegative
                ? DeviceAmount(fields[3]) - before.Value.ServiceOut
                : DeviceAmount(fields[2]) - before.Value.ServiceIn;

            // The register moves by the size of the amount, so a cash out of -50.00 must raise the
            // service-out figure by exactly 50.00.
            var moved = Money.FromDecimal(Math.Abs(amount.Amount));
            if (after != moved)
            {
                _log?.LogWarning("Fiscal device said yes to cash {Direction} {Amount} but its register moved by {Moved}",
                    amount.IsNegative ? "out" : "in", amount, after);
                return false;
            }

            return true;
        }
        catch (AccentException)
        {
            return false;
        }
    }

    public async Task<bool> OpenDrawerAsync(CancellationToken cancellationToken = default)
        => await TryAsync(AccentCommands.OpenDrawer, string.Empty, cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Writes the header lines printed above every receipt (command 43,
    /// rows 1–6).
    /// </summary>
    public async Task<bool> SetHeaderAsync(IReadOnlyList<string> lines, CancellationToken cancellationToken = default)
    {
        // At most six rows are written. The loop stops at the first refusal, and rows written
        // before it stay on the device.
        for (var row = 0; row < lines.Count && row < 6; row++)
        {
            if (!await TryAsync(AccentCommands.SetHeader, $"{row + 1},{lines[row]}", cancellationToken).ConfigureAwait(false))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Prints the device's periodic report between two dates.
    /// </summary>
    public async Task<ZalmeVex.Core.Ports.FiscalOperationResult> PrintPeriodicReportAsync(
        DateOnly from, DateOnly to, bool detailed = false, CancellationToken cancellationToken = default)
    {
        // Both dates are sent as day, month and two-digit year.
        var range = $"{from.ToString("ddMMyy", CultureInfo.InvariantCulture)},{to.ToString("ddMMyy", CultureInfo.InvariantCulture)}";
        try
        {
            var answer = await SendAsync(detailed ? AccentCommands.PeriodicDetailedByDate : AccentCommands.PeriodicShortByDate,
                range, cancellationToken).ConfigureAwait(false);
            return Refused(answer, out var why)
                ? ZalmeVex.Core.Ports.FiscalOperationResult.Failed(why)
                : ZalmeVex.Core.Ports.FiscalOperationResult.Ok;
        }
        catch (AccentException exception)
        {
            return ZalmeVex.Core.Ports.FiscalOperationResult.Failed(exception.Message);
        }
    }

    /// <summary>
    /// Prints the periodic report over a span of Z-report numbers.
    /// </summary>
    public async Task<ZalmeVex.Core.Ports.FiscalOperationResult> PrintPeriodicReportByNumberAsync(
        int first, int last, bool detailed = false, CancellationToken cancellationToken = default)
    {
        var range = string.Create(CultureInfo.InvariantCulture, $"{first},{last}");
        try
        {
            var answer = await SendAsync(detailed ? AccentCommands.PeriodicDetailedByNumber : AccentCommands.PeriodicShortByNumber,
                range, cancellationToken).ConfigureAwait(false);
            return Refused(answer, out var why)
                ? ZalmeVex.Core.Ports.FiscalOperationResult.Failed(why)
                : ZalmeVex.Core.Ports.FiscalOperationResult.Ok;
        }
        catch (AccentException exception)
        {
            return ZalmeVex.Core.Ports.FiscalOperationResult.Failed(exception.Message);
        }
    }

    /// <summary>
    /// Command 70 with no amount reads the device's cash register
    /// without moving any money.
    /// </summary>
    public async Task<FiscalCashInDevice?> ReadCashAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var answer = await SendAsync(AccentCommands.CashInOut, string.Empty, cancellationToken).ConfigureAwait(false);
            var fields = answer.Text.Split(',');
            if (Refused(answer, out _, reading: true) || fields.Length < 4 || fields[0] != "P")
            {
                return null;
            }

            return new FiscalCashInDevice(DeviceAmount(fields[1]), DeviceAmount(fields[2]), DeviceAmount(fields[3]));
        }
        catch (AccentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Sets the registrator's clock.
    /// </summary>
    public Task<bool> SetClockAsync(DateTime when, CancellationToken cancellationToken = default)
        => TryAsync(AccentCommands.SetClock, when.ToString("dd-MM-yy HH:mm:ss", CultureInfo.InvariantCulture), cancellationToken);

    public async Task<IReadOnlyList<Percent>?> ReadTaxRatesAsync(CancellationToken cancellationToken = default)
    {
        var fields = await ReadFieldsAsync(AccentCommands.TaxRates, string.Empty, cancellationToken).ConfigureAwait(false);
        if (fields is null || fields.Length < 4)
        {
            return null;
        }

        var rates = new List<Percent>();
        foreach (var field in fields.Take(4))
        {
            // Signs and percent marks around a rate are removed before parsing. One unreadable
            // rate makes the whole answer null.
            var text = field.Trim().TrimStart('+').TrimEnd('%');
            if (!decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var value))
            {
                return null;
            }

            // A rate is a percent with or without a decimal point: "18" and "18.00" are both 18 %.
            rates.Add(Percent.FromDecimal(value));
        }

        return rates;
    }

    public async Task<FiscalTaxNumbers?> ReadTaxNumbersAsync(CancellationToken cancellationToken = default)
    {
        var fields = await ReadFieldsAsync(AccentCommands.TaxNumbers, string.Empty, cancellationToken).ConfigureAwait(false);
        // The second tax number is optional and becomes an empty string when it is absent.
        return fields is null || fields.Length < 1
            ? null
            : new FiscalTaxNumbers(fields[0].Trim(), fields.Length > 1 ? fields[1].Trim() : string.Empty);
    }

    public async Task<FiscalDayPayments?> ReadDayPaymentsAsync(CancellationToken cancellationToken = default)
    {
        var fields = await ReadFieldsAsync(AccentCommands.DayPayments, string.Empty, cancellationToken).ConfigureAwait(false);
        // Fewer than six fields means the answer cannot be read, and the result is null.
        if (fields is null || fields.Length < 6)
        {
            return null;
        }

        return new FiscalDayPayments(
            Cash: DeviceAmount(fields[0]),
            Credit: DeviceAmount(fields[1]),
            Card: DeviceAmount(fields[2]),
            Cheque: DeviceAmount(fields[3]),
            LastClosure: ParseIntOrZero(fields[4]),
            NextReceipt: ParseIntOrZero(fields[5]));
    }

    /// <summary>
    /// Reads a range of the device's fiscal memory back, one entry per
    /// row; blank rows are kept except at the end.
    /// </summary>
    public async Task<IReadOnlyList<string>?> ReadJournalAsync(int first, int last,
        CancellationToken cancellationToken = default)
    {
        var collected = new List<string>();
        try
        {
            var part = await SendAsync(AccentCommands.Journal,
                string.Create(CultureInfo.InvariantCulture, $"R{first},{last}"), cancellationToken).ConfigureAwait(false);

            const int limit = 1000;
            // The limit stops a device that never sends the final F answer from keeping this loop
            // running forever.
            for (var exchange = 0; exchange < limit; exchange++)
            {
                if (Refused(part, out _, reading: true))
                {
                    // A failure on the first exchange means nothing was read, so the result is
                    // null. A failure later hands back the rows collected so far.
                    return exchange == 0 ? null : collected;
                }

                var text = part.Text;
                if (text.StartsWith('F'))
                {
                    break;
                }

                // An answer starting with an asterisk stands for a blank row, and its position in
                // the list is kept.
                if (text.StartsWith('*'))
                {
                    collected.Add(string.Empty);
                }
                else if (text.StartsWith("P,", StringComparison.Ordinal))
                {
                    collected.Add(text[2..]);
                }
                else
                {
                    return exchange == 0 ? null : collected;
                }

                part = await SendAsync(AccentCommands.Journal, "N", cancellationToken).ConfigureAwait(false);
            }

            // Only trailing blank rows are dropped, so blank rows between entries stay in place.
            while (collected.Count > 0 && collected[^1].Length == 0)
            {
                collected.RemoveAt(collected.Count - 1);
            }

            return collected;
        }
        catch (AccentException)
        {
            return null;
        }
    }

    private async Task<string[]?> ReadFieldsAsync(byte command, string data, CancellationToken cancellationToken)
    {
        try
        {
            var packet = await SendAsync(command, data, cancellationToken).ConfigureAwait(false);
            // An empty answer is treated the same as a refusal.
            return Refused(packet, out _, reading: true) || packet.Text.Length == 0 ? null : packet.Text.Split(',');
        }
        catch (AccentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Reads the registrator's clock (command 62).
    /// </summary>
    public async Task<DateTime?> GetClockAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var packet = await SendAsync(AccentCommands.GetClock, string.Empty, cancellationToken).ConfigureAwait(false);
            return Refused(packet, out _, reading: true)
                ? null
                : ZalmeVex.Core.Application.FiscalClockFormat.Parse(packet.Text);
        }
        catch (AccentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Command 113 — the number of the receipt the device last closed.
    /// </summary>
    private async Task<int> LastDocumentNumberAsync(CancellationToken cancellationToken)
    {
        var number = await SendAsync(AccentCommands.LastDocumentNumber, string.Empty, cancellationToken).ConfigureAwait(false);
        return int.TryParse(number.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? value
            : 0;
    }

    /// <summary>
    /// The receipt number, read right after the document was closed.
    /// Sending the sale is what matters — losing the number is not a
    /// reason to call a closed receipt a failure.
    /// </summary>
    private async Task<int> SlipNumberOrZeroAsync(CancellationToken cancellationToken)
    {
        try
        {
            return await LastDocumentNumberAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (AccentException exception)
        {
            _log?.LogWarning(exception, "The receipt was closed but its number could not be read");
            return 0;
        }
    }

    private async Task<AccentPacket> SendAsync(byte command, string data, CancellationToken cancellationToken)
    {
        var packet = await _channel.SendAsync(command, AccentFrame.Encoding.GetBytes(data), cancellationToken).ConfigureAwait(false);
        // A reply without a status block keeps the previous LastStatus instead of clearing it.
        // RecoverOpenReceiptAsync relies on this when it reads VoidReceiptOpen after commands that
        // may carry no status.
        LastStatus = packet.DeviceStatus ?? LastStatus;
        return packet;
    }

    private async Task<bool> TryAsync(byte command, string data, CancellationToken cancellationToken)
    {
        try
        {
            var packet = await SendAsync(command, data, cancellationToken).ConfigureAwait(false);
            return !Refused(packet, out _);
        }
        catch (AccentException)
        {
            return false;
        }
    }

    /// <summary>
    /// True when the device answered but refused the command — a
    /// document the register will not print.
    /// </summary>
    /// <remarks>
    /// Reading a status is the exception: a hardware fault must not
    /// stop the device from being able to say what is wrong, or no one
    /// could ever find out.
    /// </remarks>
    private static bool Refused(AccentPacket packet, out string reason, bool reading = false)
    {
        var status = packet.DeviceStatus;
        // An answer with no status block counts as accepted.
        if (status is null)
        {
            reason = string.Empty;
            return false;
        }

        if (status.SyntaxError)
        {
            reason = "Апаратот не ја разбра командата.";
            return true;
        }

        if (status.InvalidCommandCode)
        {
            reason = "Апаратот не ја поддржува командата.";
            return true;
        }

        if (status.CommandNotAllowedNow)
        {
            // When the command is not allowed because of a fatal state or an open receipt, the
            // device's own description is reported as the reason.
            reason = status.IsFatal || status.ReceiptOpen ? status.Describe() : "Командата не е дозволена во моментов.";
            return true;
        }

        if (status.Overflow)
        {
            reason = "Пречекорен е опсегот на апаратот.";
            return true;
        }

        // Only reads pass reading set to true, so a fatal state still lets the status and amounts
        // come back.
        if (status.IsFatal && !reading)
        {
            reason = status.Describe();
            return true;
        }

        reason = string.Empty;
        return false;
    }

    /// <summary>
    /// One receipt line as the device reads it (command 49).
    /// </summary>
    public static string FormatLine(FiscalReceiptLine line)
    {
        // A name too long for one row is printed on two.
        var rows = FiscalNames.Lines(line.Name, true);
        var name = rows.Item1;
        var subtitle = rows.Item2;
        var text = subtitle.Length == 0 ? name : $"{name}\n{subtitle}";

        // The „@“ flag precedes the tax-group letter.
        var operand = $"{(line.MadeInMk ? "@" : string.Empty)}{"АБВГ"[(int)line.VatGroup]}{line.UnitPrice.ToWire()}";
        var text2 = $"{text}\t{operand}";

        // A quantity of one is left off the line entirely.
        if (line.Quantity != Quantity.One)
        {
            text2 += $"*{line.Quantity.ToWire()}";
        }

        if (!line.Discount.IsZero)
        {
            // Positive means the customer pays this amount *more*.
            var signed = -line.Discount.Value; // +5 customer pays extra, -5 discount for customer
            // Positive values get an explicit plus sign, while negative ones already carry a minus
            // from formatting.
            text2 += $",{(signed >= 0 ? "+" : string.Empty)}{signed.ToString("0.00", CultureInfo.InvariantCulture)}";
        }

        return text2;
    }

    /// <summary>
    /// Payment commands for a receipt (command 53) — kept apart from
    /// the device I/O so the rules can be tested without a port.
    /// </summary>
    /// <remarks>
    /// <para>
    /// A void or a receipt with no payments closes on the device's own
    /// total, and so does a receipt with exactly one cash payment of no
    /// more than the total. Anything else is handed over tender by
    /// tender; the last tender is raised to what is still owed.
    /// </para>
    /// <para>
    /// The first command carries the footer in front of the payment.
    /// </para>
    /// </remarks>
    public static IReadOnlyList<string> PaymentCommands(FiscalReceipt receipt, Money deviceTotal)
    {
        var footer = TotalText(receipt.Footer);
        if (receipt.IsVoid || receipt.Payments.Count == 0)
        {
            // Sending a tab with no tender letter pays the receipt off on the device's own total.
            return new[] { footer + "\t" };
        }

        // A single cash payment above the total does not take this shortcut. It goes through the
        // tender loop, so the amount actually handed over reaches the device.
        if (receipt.Payments is [var only] && only.Type == PaymentType.Cash && only.Amount <= deviceTotal)
        {
            return new[] { footer + "\t" };
        }

        var commands = new List<string>(receipt.Payments.Count);
        var covered = Money.Zero;
        for (var index = 0; index < receipt.Payments.Count; index++)
        {
            var payment = receipt.Payments[index];
            var remainder = deviceTotal - covered;
            // Only the last tender is raised to what is still owed, and only when it does not
            // already exceed that amount. A larger last tender is sent as given, so the device can
            // work out change. For example, with a device total of 100.00, a card payment of 30.00
            // and a cash payment of 50.00, the commands are D+30.00 and P+70.00.
            var amount = index == receipt.Payments.Count - 1 && payment.Amount <= remainder ? remainder : payment.Amount;
            // Only the first command carries the footer, so it is printed once, in front of the
            // first payment.
            commands.Add((index == 0 ? footer : string.Empty) + FormatPayment(payment.Type, amount));
            covered += amount;
        }

        return commands;
    }

    /// <summary>
    /// The receipt footer as the device prints it under the total. An
    /// empty footer is no text at all.
    /// </summary>
    /// <remarks>
    /// Commas, tabs and line breaks are turned into spaces — the device
    /// splits every command on them — and each line is held to
    /// TotalTextWidth.
    /// </remarks>
    public static string TotalText(IReadOnlyList<string> footer)
    {
        // Lines that are blank after cleaning are dropped before the two-line limit applies.
        var cleaned = footer
            .Select(l => l.Replace(',', ' ').Replace('\t', ' ').Replace('\n', ' ').Trim())
            .Where(l => l.Length > 0)
            // Only the first two lines are kept.
            .Take(2)
            .Select(l => l.Length <= TotalTextWidth ? l : l[..TotalTextWidth]);
        return string.Join('\n', cleaned);
    }

    /// <summary>
    /// One payment: a tab, the payment letter and the signed amount.
    /// </summary>
    public static string FormatPayment(PaymentType type, Money amount)
    {
        var letter = type switch
        {
            PaymentType.Card => 'D',
            PaymentType.Invoice => 'N',
            _ => 'P',
        };
        // The amount always goes out with a plus sign.
        return $"\t{letter}+{amount.ToWire()}";
    }

    /// <summary>
    /// The receipt total as the device added it up (command 76); ours
    /// when the device does not report one.
    /// </summary>
    private async Task<Money> DeviceTotalAsync(Money ours, CancellationToken cancellationToken)
    {
        // What is sent is what the device registered.
        var asked = await SendAsync(AccentCommands.TransactionStatus, AccentCommands.CurrentReceipt, cancellationToken).ConfigureAwait(false);
        var was = asked.Text.Split(',');
        // A refusal, a short answer or no open receipt falls back to the till's own total.
        if (Refused(asked, out _) || was.Length < 3 || was[0].Trim() != "1")
        {
            return ours;
        }

        var total = DeviceAmount(was[2]);
        // A device total of zero is treated as "not reported" and not as a real total.
        if (total.IsZero)
        {
            return ours;
        }

        if (total != ours)
        {
            _log?.LogWarning("Fiscal device added the receipt up to {Device}, the till to {Ours}",
                total, ours);
        }

        return total;
    }

    /// <summary>
    /// Positive amounts get an explicit plus sign. A negative amount is sent as ToWire writes it.
    /// </summary>
    private static string Signed(Money amount)
        => (amount.IsNegative ? "" : "+") + amount.ToWire();

    /// <summary>
    /// An amount as the device writes it: with a decimal point, or in
    /// the wire form without one.
    /// </summary>
    public static Money DeviceAmount(string text)
    {
        text = text.Trim();
        // A decimal point marks a plain amount. Otherwise the text is the raw wire value passed
        // straight to Money.
        if (text.Contains('.'))
        {
            // Unparseable text becomes zero, never an exception, so one malformed field does not
            // fail a whole reading.
            return Money.TryParse(text.TrimStart('+'), out var money) ? money : Money.Zero;
        }

        return long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var raw)
            ? new Money(raw)
            : Money.Zero;
    }

    public ValueTask DisposeAsync() => _channel.DisposeAsync();

    internal static int ParseIntOrZero(string text) => int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : 0;
}
