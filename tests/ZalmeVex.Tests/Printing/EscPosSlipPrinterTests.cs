/*
 * Checks the bytes EscPosSlipPrinter produces by giving it a Capture transport that records each
 * write instead of sending it. It also checks that an exception from the transport turns into a
 * failed result carrying the exception's message.
 */
using System.Text;
using ZalmeVex.Printing;

namespace ZalmeVex.Tests.Printing;

public class EscPosSlipPrinterTests
{
    /// <summary>
    /// Each WriteAsync adds one entry to Jobs, so a single entry means the slip went out in one
    /// write; setting Fails makes every write throw.
    /// </summary>
    private sealed class Capture : ISlipTransport
    {
        public List<byte[]> Jobs { get; } = [];
        public Exception? Fails { get; init; }
        public string Description => "capture";

        public Task WriteAsync(byte[] bytes, CancellationToken cancellationToken = default)
        {
            if (Fails is not null) throw Fails;
            Jobs.Add(bytes);
            return Task.CompletedTask;
        }

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    /// <summary>
    /// IndexOf returns -1 when the needle is missing, so the tests' "&gt; 0" checks also require
    /// the match to come after the opening reset.
    /// </summary>
    private static int Find(byte[] haystack, byte[] needle) => haystack.AsSpan().IndexOf(needle);

    [Fact]
    public async Task A_slip_goes_out_as_escpos_in_cp1251_with_qr_cut_and_drawer()
    {
        var wire = new Capture();
        await using var printer = new EscPosSlipPrinter(wire, SlipPrinterProfile.For("58mm"));
        var slip = new SlipDocument { OpenDrawer = true }
            .Heading("Нарачка #001")
            .Spread("Пица", "1,00")
            .Qr("WIFI:T:nopass;S:Бар;;", "Wi-Fi");

        var result = await printer.PrintAsync(slip);

        Assert.True(result.Success);
        var bytes = Assert.Single(wire.Jobs);
        // On .NET the 1251 code page can be used only after the code-pages provider is registered.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var cp1251 = Encoding.GetEncoding(1251);
        // The job opens with ESC @, which resets the printer, followed by ESC t with a code-table
        // number.
        Assert.Equal(new byte[] { 0x1B, (byte)'@', 0x1B, (byte)'t', 46 }, bytes[..5]);
        Assert.True(Find(bytes, cp1251.GetBytes("Нарачка #001")) > 0);
        // The two columns are spread across the 32 characters of a 58 mm roll.
        Assert.True(Find(bytes, cp1251.GetBytes("Пица" + new string(' ', 24) + "1,00\n")) > 0);
        // QR stored (cn 49, fn 80) with its UTF-8 payload, then printed (fn 81).
        var payload = Encoding.UTF8.GetBytes("WIFI:T:nopass;S:Бар;;");
        // The length byte counts cn, fn and m as well as the data. This payload is 24 UTF-8 bytes
        // (16 ASCII, 3 Cyrillic at 2 each, plus 2 more), so the byte is 27 and the high byte is 0.
        var store = Find(bytes, [0x1D, (byte)'(', (byte)'k', (byte)(payload.Length + 3), 0, 49, 80, 48, .. payload]);
        Assert.True(store > 0);
        // Requiring a position after the store command checks the order: store first, then print.
        Assert.True(Find(bytes, [0x1D, (byte)'(', (byte)'k', 3, 0, 49, 81, 48]) > store);
        // The job ends with the cut (GS V) followed by the drawer command (ESC p), since
        // OpenDrawer was set.
        Assert.Equal(new byte[] { 0x1D, (byte)'V', 66, 0, 0x1B, (byte)'p', 0, 25, 250 }, bytes[^9..]);
    }

    [Fact]
    public async Task A_printer_that_cannot_be_reached_gives_a_failed_result()
    {
        await using var printer = new EscPosSlipPrinter(new Capture { Fails = new IOException("port gone") }, SlipPrinterProfile.For("80mm"));
        var result = await printer.PrintAsync(new SlipDocument().Heading("Тест"));
        Assert.False(result.Success);
        Assert.Equal("port gone", result.Message);
    }
}
