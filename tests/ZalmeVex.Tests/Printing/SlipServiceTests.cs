/*
 * Prints a kitchen order and a pre-bill through SlipService, once to a file target and once to a
 * TCP target. SlipPrinterFactory.ForTarget chooses the kind of printer from the shape of the
 * target string.
 */
using System.Net;
using System.Net.Sockets;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Domain.Documents;
using ZalmeVex.Printing;

namespace ZalmeVex.Tests.Printing;

public class SlipServiceTests
{
    /// <summary>
    /// Three lines are built for the tests: an active round-1 line with a comment, a cancelled
    /// round-1 line, and an active round-2 line.
    /// </summary>
    private static Document Table5()
    {
        var document = new Document { Id = Guid.NewGuid(), TableName = "5", OpenedAt = new DateTime(2026, 12, 13, 12, 0, 0), Guests = 2 };
        document.AddLine(new DocumentLine { Id = Guid.NewGuid(), Name = "Пастрмалија", UnitPrice = Money.FromDecimal(320m), Quantity = Quantity.FromDecimal(2m), Round = 1, Comment = "без лук" });
        document.AddLine(new DocumentLine { Id = Guid.NewGuid(), Name = "Шопска салата", UnitPrice = Money.FromDecimal(180m), Quantity = Quantity.One, Round = 1, Status = LineStatus.Cancelled });
        document.AddLine(new DocumentLine { Id = Guid.NewGuid(), Name = "Кафе", UnitPrice = Money.FromDecimal(80m), Quantity = Quantity.One, Round = 2 });
        return document;
    }

    [Fact]
    public async Task A_kitchen_round_lands_in_a_file_target_with_only_its_active_lines()
    {
        var file = Path.Combine(Path.GetTempPath(), $"zv-kitchen-{Guid.NewGuid():N}.txt");
        var service = new SlipService(SlipPrinterFactory.ForTarget(file));

        // Asking for round 1 should print only the first line: the cancelled line and the round-2
        // line must be left out.
        var result = await service.PrintOrderAsync(Table5(), 1, "Марко", new DateTime(2026, 12, 13, 12, 30, 0));

        Assert.True(result.Success, result.Message);
        var text = await File.ReadAllTextAsync(file);
        File.Delete(file);
        Assert.Contains("Нарачка #001", text);
        Assert.Contains("Маса:   5", text);
        Assert.Contains("Пастрмалија", text);
        Assert.Contains("  > без лук", text);
        // 320,00 × 2 gives 640,00, formatted with a comma as the decimal separator.
        Assert.Contains("640,00", text);
        Assert.DoesNotContain("Шопска", text);
        Assert.DoesNotContain("Кафе", text);
    }

    [Fact]
    public async Task A_pre_bill_goes_to_a_network_printer_as_one_escpos_job()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // The background task accepts one connection and reads until the printer side closes it,
        // so the bytes returned are the whole job.
        var received = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            using var bytes = new MemoryStream();
            await client.GetStream().CopyToAsync(bytes);
            return bytes.ToArray();
        });

        // The "host:port" form selects a network printer; await using closes it after the test.
        await using var printer = SlipPrinterFactory.ForTarget($"127.0.0.1:{port}");
        var service = new SlipService(printer);
        var result = await service.PrintPreBillAsync(Table5(), "Марко", 1, new DateTime(2026, 12, 13, 12, 45, 0), wifiName: "Бар");

        Assert.True(result.Success, result.Message);
        // The five-second bound keeps a job that never arrives from hanging the test.
        var job = await received.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(new byte[] { 0x1B, (byte)'@' }, job[..2]);
        // The text is decoded with AccentFrame.Encoding because the Cyrillic was written in that
        // single-byte code page.
        Assert.Contains("ОВА НЕ Е ФИСКАЛНА СМЕТКА", ZalmeVex.Devices.Accent.AccentFrame.Encoding.GetString(job));
        // The job ends on the cut bytes with no drawer command after them.
        Assert.Equal(new byte[] { 0x1D, (byte)'V', 66, 0 }, job[^4..]);
    }
}
