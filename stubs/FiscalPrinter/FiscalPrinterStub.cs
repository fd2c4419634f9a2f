// STAND-IN for a fiscal printer reached over TCP (see Program.cs): the printer's side of the
// Accent packet framing, the Accent (FP-550) and SY55 command replies the till's drivers read,
// and a journal file of what the printer would print.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ZalmeVex.Stubs.FiscalPrinter;

/// <summary>
/// A fiscal printer on 127.0.0.1. Requests are <c>01 LEN SEQ CMD DATA 05 BCC 03</c>, replies
/// <c>01 LEN SEQ CMD DATA 04 ST0..ST5 05 BCC 03</c>; a request with a bad check sum gets a NAK,
/// a request repeating the last sequence number gets the last reply again without running twice.
/// </summary>
public sealed class FiscalPrinterStub : IAsyncDisposable
{
    private static readonly Encoding Text;
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private const string Groups = "АБВГ";

    private readonly string _journal;
    private readonly bool _sy;
    private readonly object _lock = new();
    private readonly CancellationTokenSource _stop = new();
    private TcpListener? _listener;
    private Task _accepting = Task.CompletedTask;

    // The open receipt.
    private bool _open, _void;
    private readonly List<(string Name, int Group, decimal Amount)> _lines = [];
    private decimal _paid, _cashPaid;
    private readonly List<string> _tenders = [];

    // The day and the device.
    private int _slip, _closure;
    private readonly decimal[] _sales = new decimal[4], _returns = new decimal[4];
    private decimal _cash, _in, _out;
    private TimeSpan _clockOffset;

    static FiscalPrinterStub()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        Text = Encoding.GetEncoding(1251);
    }

    /// <param name="journalPath">The file the printed receipts and reports are appended to.</param>
    /// <param name="model">PF550 (or any FP model) speaks Accent; a model starting SY speaks SY55.</param>
    public FiscalPrinterStub(string journalPath, string model = "PF550")
    {
        _journal = journalPath;
        _sy = model.Trim().StartsWith("SY", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The port listened on (a free one when started with 0).</summary>
    public int Port { get; private set; }

    public void Start(int port = 0)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _accepting = AcceptAsync(_listener, _stop.Token);
    }

    private async Task AcceptAsync(TcpListener listener, CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(stop); }
            catch (Exception) { return; }
            _ = ServeAsync(client, stop);
        }
    }

    private async Task ServeAsync(TcpClient client, CancellationToken stop)
    {
        using var _ = client;
        var stream = client.GetStream();
        var buffer = new List<byte>();
        var chunk = new byte[512];
        var lastSequence = -1;
        byte[] lastReply = [];
        try
        {
            while (!stop.IsCancellationRequested)
            {
                var read = await stream.ReadAsync(chunk, stop);
                if (read == 0)
                    return;
                buffer.AddRange(chunk.AsSpan(0, read).ToArray());
                while (true)
                {
                    var start = buffer.IndexOf(0x01);
                    if (start < 0) { buffer.Clear(); break; }
                    if (start > 0) buffer.RemoveRange(0, start);
                    if (buffer.Count < 2) break;
                    var total = 1 + (buffer[1] - 0x20) + 5;
                    if (buffer.Count < total) break;
                    var frame = buffer.GetRange(0, total).ToArray();
                    buffer.RemoveRange(0, total);

                    var body = frame.AsSpan(1, total - 6);
                    if (body.Length < 4 || body[^1] != 0x05 || frame[^1] != 0x03 || !Check(body).AsSpan().SequenceEqual(frame.AsSpan(total - 5, 4)))
                    {
                        await stream.WriteAsync(new byte[] { 0x15 }, stop);
                        continue;
                    }

                    var sequence = body[1];
                    if (sequence != lastSequence)
                    {
                        var command = body[2];
                        var data = Text.GetString(body[3..^1]);
                        string answer;
                        byte[] status;
                        lock (_lock)
                            (answer, status) = _sy ? Sy55(command, data) : Accent(command, data);
                        lastReply = Reply(sequence, command, Text.GetBytes(answer), status);
                        lastSequence = sequence;
                    }
                    await stream.WriteAsync(lastReply, stop);
                }
            }
        }
        catch (Exception) when (stop.IsCancellationRequested) { }
        catch (IOException) { }
    }

    private static byte[] Reply(byte sequence, byte command, byte[] data, byte[] status)
    {
        var body = new List<byte> { (byte)(0x20 + 4 + data.Length + 7), sequence, command };
        body.AddRange(data);
        body.Add(0x04);
        body.AddRange(status);
        body.Add(0x05);
        return [0x01, .. body, .. Check(body.ToArray()), 0x03];
    }

    private static byte[] Check(ReadOnlySpan<byte> counted)
    {
        var sum = 0;
        foreach (var b in counted) sum += b;
        sum &= 0xFFFF;
        return [.. Enumerable.Range(0, 4).Select(i => (byte)(((sum >> (12 - 4 * i)) & 0xF) + 0x30))];
    }

    // ---------------------------------------------------------------- Accent (FP-550)

    private (string, byte[]) Accent(byte command, string data)
    {
        switch (command)
        {
            case 48 or 85:
                if (_open) return Refuse();
                Open(command == 85);
                return Ok("");
            case 49:
            {
                if (!_open) return Refuse();
                var tab = data.LastIndexOf('\t');
                var operand = data[(tab + 1)..].TrimStart('@');
                var name = data[..Math.Max(0, tab)];
                var (rest, discount) = Split(operand[1..], ',');
                var (price, quantity) = Split(rest, '*');
                Sell(name.Replace('\n', ' '), Groups.IndexOf(operand[0]), Dec(price), quantity.Length > 0 ? Dec(quantity) : 1m, discount.Length > 0 ? Dec(discount) : 0m);
                return Ok("");
            }
            case 76:
                return Ok($"{(_open ? 1 : 0)},{_lines.Count},{Money(Total)},{Money(_paid)}");
            case 53:
            {
                if (!_open) return Refuse();
                var tender = data[(data.LastIndexOf('\t') + 1)..];
                var owing = Pay(tender.Length == 0 ? 'P' : tender[0], tender.Length == 0 ? null : Dec(tender[1..]), data[..Math.Max(0, data.LastIndexOf('\t'))]);
                return Ok(owing > 0 ? $"D{Money(owing)}" : $"R{Money(-owing)}");
            }
            case 56 or 86:
                if (!_open || _paid < Total) return Refuse();
                Close();
                return Ok($"{_slip},{_slip}");
            case 113:
                return Ok($"{_slip}");
            case 67:
                return Ok($"{Money(DayTotal)},{GroupTotals()}");
            case 69:
            {
                if (_open) return Refuse();
                var z = data == "0";
                var answer = Ok($"{Report(z)},{Money(DayTotal)},{GroupTotals()}");
                if (z) ClearDay();
                return answer;
            }
            case 70:
                if (data.Length > 0) CashInOut(Dec(data));
                return Ok($"P,{Money(_cash)},{Money(_in)},{Money(_out)}");
            case 62:
                return Ok(Clock());
            case 61:
                SetClock(data);
                return Ok("");
            case 79 or 94 or 95 or 73:
                Print($"ПЕРИОДИЧЕН ИЗВЕШТАЈ {(command is 94 or 73 ? "ДЕТАЛЕН" : "КРАТОК")} {data}");
                return Ok("");
            // Any command code not handled above is answered as a success, with empty data and no
            // error bit set, whereas a real printer flags an unknown command in its status bytes.
            default:
                return Ok("");
        }
    }

    private (string, byte[]) Ok(string answer) => (answer, AccentStatus(false));

    private (string, byte[]) Refuse() => ("", AccentStatus(true));

    /// <summary>FP-550 status: 0.5 general error and 1.1 not allowed now on a refusal, 2.3 a
    /// receipt open, 2.6 the open receipt is a void.</summary>
    private byte[] AccentStatus(bool refused)
    {
        byte[] status = [0x80, 0x80, 0x80, 0x80, 0x80, 0x80];
        if (refused) { status[0] |= 1 << 5; status[1] |= 1 << 1; }
        if (_open) status[2] |= 1 << 3;
        if (_open && _void) status[2] |= 1 << 6;
        return status;
    }

    // ---------------------------------------------------------------- SY55

    private (string, byte[]) Sy55(byte command, string data)
    {
        var f = data.Split('\t');
        string F(int i) => i < f.Length ? f[i] : string.Empty;
        switch (command)
        {
            case 48:
                if (_open) return Fail("Отворена сметка");
                Open(F(3) == "1");
                return Pass("");
            case 49:
            {
                if (!_open) return Fail("Нема отворена сметка");
                var group = int.Parse(F(1), Inv) - 1;
                Sell(F(0), group, Dec(F(2)), Dec(F(3)), F(5) is "1" or "2" ? Dec(F(6)) : 0m);
                return Pass("");
            }
            case 53:
            {
                if (!_open) return Fail("Нема отворена сметка");
                var letter = F(0) switch { "1" => 'D', "2" => 'N', _ => 'P' };
                var owing = Pay(letter, F(1).Length == 0 ? null : Dec(F(1)), "");
                return owing > 0 ? ($"D\t{Money(owing)}\t", SyStatus()) : ($"R\t{Money(-owing)}\t", SyStatus());
            }
            case 56:
                if (!_open) return Fail("Нема отворена сметка");
                if (_paid < Total) return Fail("Сметката не е платена");
                Close();
                return Pass($"{_slip}\t");
            case 76:
                return Pass($"{(_open ? 1 : 0)}\t{_lines.Count}\t{Money(Total)}\t{Money(_paid)}\t");
            case 69:
            {
                if (_open) return Fail("Отворена сметка");
                var z = F(0) == "Z";
                var number = Report(z);
                var answer = Pass($"{number}\t{string.Concat(_sales.Select(v => Money(v) + "\t"))}{string.Concat(_returns.Select(v => Money(v) + "\t"))}");
                if (z) ClearDay();
                return answer;
            }
            case 70:
            {
                var amount = Dec(F(1));
                if (amount != 0) CashInOut(F(0) == "1" ? -amount : amount);
                return Pass($"{Money(_cash)}\t{Money(_in)}\t{Money(_out)}\t");
            }
            case 62:
                return Pass(Clock() + "\t");
            case 61:
                SetClock(F(0).Replace(" DST", ""));
                return Pass("");
            case 94:
                Print($"ПЕРИОДИЧЕН ИЗВЕШТАЈ {(F(0) == "1" ? "ДЕТАЛЕН" : "КРАТОК")} {F(1)} - {F(2)}");
                return Pass("");
            // As on the Accent side, an unhandled SY55 command gets a plain pass instead of the
            // error reply a real device gives.
            default:
                return Pass("");
        }
    }

    private (string, byte[]) Pass(string fields) => ("P\t" + fields, SyStatus());

    private (string, byte[]) Fail(string message) => ($"F\t1\t{message}\t", SyStatus());

    /// <summary>SY55 status: 2.3 a receipt open; 4.1, 4.2, 5.1, 5.3 and 5.4 a fiscalised unit
    /// with its numbers and rates set.</summary>
    private byte[] SyStatus()
    {
        byte[] status = [0x80, 0x80, 0x80, 0x80, 0x80 | 0x06, 0x80 | 0x1A];
        if (_open) status[2] |= 1 << 3;
        return status;
    }

    // ---------------------------------------------------------------- the printer's books

    private decimal Total => _lines.Sum(l => l.Amount);

    private decimal DayTotal => _sales.Sum() - _returns.Sum();

    private string GroupTotals() => string.Join(',', Enumerable.Range(0, 4).Select(g => Money(_sales[g] - _returns[g])));

    private void Open(bool isVoid)
    {
        _open = true;
        _void = isVoid;
        _lines.Clear();
        _tenders.Clear();
        _paid = _cashPaid = 0;
    }

    /// <summary>A sale line; <paramref name="percent"/> is signed as sent: −10 takes 10 % off.</summary>
    private void Sell(string name, int group, decimal price, decimal quantity, decimal percent)
    {
        var amount = Math.Round(price * quantity * (1 + percent / 100m), 2, MidpointRounding.AwayFromZero);
        _lines.Add((name.Trim(), Math.Clamp(group, 0, 3), amount));
    }

    /// <summary>A tender; no amount pays what is owed. Returns what is still owed (negative: change).</summary>
    private decimal Pay(char letter, decimal? amount, string footer)
    {
        var paying = amount ?? Math.Max(0, Total - _paid);
        _paid += paying;
        if (letter == 'P') _cashPaid += paying;
        _tenders.Add($"{(letter switch { 'D' => "КАРТИЧКА", 'N' => "ДРУГО", _ => "ГОТОВИНА" })} {Money(paying)}");
        if (footer.Trim().Length > 0) _tenders.Add(footer.Replace('\n', ' '));
        return Total - _paid;
    }

    private void Close()
    {
        _slip++;
        var sign = _void ? -1 : 1;
        foreach (var line in _lines)
            (_void ? _returns : _sales)[line.Group] += line.Amount;
        var change = _paid - Total;
        _cash += sign * (_cashPaid - change);
        var text = new StringBuilder();
        text.AppendLine($"{(_void ? "СТОРНО СМЕТКА" : "ФИСКАЛНА СМЕТКА")} #{_slip}  {Now():dd.MM.yyyy HH:mm:ss}");
        foreach (var line in _lines)
            text.AppendLine($"  {line.Name,-25} {Money(line.Amount),12} {Groups[line.Group]}");
        text.AppendLine($"  {"ВКУПНО",-25} {Money(Total),12}");
        foreach (var tender in _tenders)
            text.AppendLine("  " + tender);
        if (change > 0)
            text.AppendLine($"  КУСУР {Money(change)}");
        Print(text.ToString().TrimEnd());
        _open = false;
        _void = false;
        _lines.Clear();
    }

    private int Report(bool z)
    {
        if (z) _closure++;
        var text = new StringBuilder();
        text.AppendLine($"{(z ? "Z" : "X")} ИЗВЕШТАЈ #{_closure}  {Now():dd.MM.yyyy HH:mm:ss}");
        for (var g = 0; g < 4; g++)
            text.AppendLine($"  {Groups[g]}  {Money(_sales[g]),12}  сторно {Money(_returns[g]),12}");
        text.AppendLine($"  ВКУПНО {Money(DayTotal)}  ГОТОВИНА {Money(_cash)}  ВЛЕЗ {Money(_in)}  ИЗЛЕЗ {Money(_out)}");
        Print(text.ToString().TrimEnd());
        return _closure;
    }

    private void ClearDay()
    {
        Array.Clear(_sales);
        Array.Clear(_returns);
        _in = _out = 0;
    }

    private void CashInOut(decimal amount)
    {
        if (amount >= 0) _in += amount; else _out -= amount;
        _cash += amount;
        Print($"{(amount >= 0 ? "СЛУЖБЕН ВЛЕЗ" : "СЛУЖБЕН ИЗЛЕЗ")} {Money(Math.Abs(amount))}  {Now():dd.MM.yyyy HH:mm:ss}");
    }

    private DateTime Now() => DateTime.Now + _clockOffset;

    private string Clock() => Now().ToString("dd-MM-yy HH:mm:ss", Inv);

    private void SetClock(string text)
    {
        if (DateTime.TryParseExact(text.Trim(), "dd-MM-yy HH:mm:ss", Inv, DateTimeStyles.None, out var when))
            _clockOffset = when - DateTime.Now;
    }

    /// <summary>
    /// Receipts and reports are appended as text to the journal file rather than printed, so there
    /// is no paper or printing-mechanism state, and neither status method ever reports paper out or
    /// a printer fault as a real device can.
    /// </summary>
    private void Print(string text) => File.AppendAllText(_journal, text + Environment.NewLine + Environment.NewLine);

    private static (string, string) Split(string text, char at)
    {
        var i = text.IndexOf(at);
        return i < 0 ? (text, "") : (text[..i], text[(i + 1)..]);
    }

    private static decimal Dec(string text) => decimal.TryParse(text.Trim(), NumberStyles.Number | NumberStyles.AllowLeadingSign, Inv, out var v) ? v : 0m;

    private static string Money(decimal value) => value.ToString("0.00", Inv);

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        _listener?.Stop();
        await _accepting;
        _stop.Dispose();
    }
}
