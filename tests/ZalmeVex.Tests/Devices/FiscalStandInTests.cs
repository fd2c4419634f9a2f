/*
 * Runs the fiscal drivers against FiscalPrinterStub on a loopback TCP port, once for each of two
 * printer models. FiscalProbe finds the device and FiscalDeviceFactory builds the driver from
 * settings keys. The driver then prints a receipt, records cash in and runs X and Z reports whose
 * totals must match that receipt. A second test points the factory at a port nothing listens on to
 * see how an unreachable printer is reported.
 */
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Domain.Documents;
using ZalmeVex.Core.Ports;
using ZalmeVex.Devices.Fiscal;
using ZalmeVex.Stubs.FiscalPrinter;

namespace ZalmeVex.Tests.Devices;

/// <summary>The drivers, built from settings, against the fiscal printer stand-in on loopback.</summary>
public class FiscalStandInTests
{
    /// <summary>
    /// Settings over a dictionary the test fills; GetBoolAsync falls back when a key is missing or
    /// is not a boolean.
    /// </summary>
    private sealed class Settings(Dictionary<string, string> values) : ISettingsStore
    {
        public Task<string?> GetAsync(string key, CancellationToken cancellationToken = default)
            => Task.FromResult(values.GetValueOrDefault(key));

        public Task<bool> GetBoolAsync(string key, bool fallback = false, CancellationToken cancellationToken = default)
            => Task.FromResult(bool.TryParse(values.GetValueOrDefault(key), out var value) ? value : fallback);

        public Task SetAsync(string key, string value, CancellationToken cancellationToken = default)
        {
            values[key] = value;
            return Task.CompletedTask;
        }
    }

    [Theory]
    [InlineData("PF550")]
    [InlineData("SY55")]
    public async Task Receipt_cash_in_and_reports_come_back_with_the_printers_totals(string model)
    {
        // The stub writes what it prints to this journal file, which is read back at the end.
        var journal = Path.Combine(Path.GetTempPath(), $"zv-fiscal-{Guid.NewGuid():N}.txt");
        await using var printer = new FiscalPrinterStub(journal, model);
        printer.Start();
        var address = $"127.0.0.1:{printer.Port}";

        // Probing over TCP at the stub's address must find the printer and read its clock.
        var probe = await FiscalProbe.TryAsync("tcp", address, 9600, model);
        Assert.True(probe.Found, probe.Message);
        Assert.NotNull(probe.DeviceClock);

        var device = await FiscalDeviceFactory.CreateAsync(new Settings(new()
        {
            [FiscalDeviceFactory.KindKey] = "tcp",
            [FiscalDeviceFactory.PortKey] = address,
            [FiscalDeviceFactory.ModelKey] = model,
        }));
        // The device is disposed at the end through a cast to IAsyncDisposable.
        await using var _ = (IAsyncDisposable)device;

        // 2 × 350.00 in А, 80.00 in Б less 10 %: 772.00, paid 500.00 by card and 300.00 in cash.
        var receipt = new FiscalReceipt(Guid.NewGuid(), false,
            [
                new FiscalReceiptLine("Пица Капричиоза", VatGroup.A, Money.FromDecimal(350m), Quantity.FromDecimal(2m), Percent.Zero, false),
                new FiscalReceiptLine("Макијато", VatGroup.B, Money.FromDecimal(80m), Quantity.One, Percent.FromDecimal(10m), true),
            ],
            [new FiscalPayment(PaymentType.Card, Money.FromDecimal(500m)), new FiscalPayment(PaymentType.Cash, Money.FromDecimal(300m))]);
        // Slip number 1: the first receipt on a freshly started stub.
        var printed = await device.PrintReceiptAsync(receipt);
        Assert.True(printed.Success, printed.ErrorMessage);
        Assert.Equal(1, printed.SlipNumber);
        Assert.Equal(Money.FromDecimal(772m), printed.PrintedTotal);

        // Cash movements and the cash read go through IFiscalOperations, which the driver is cast
        // to.
        var operations = (IFiscalOperations)device;
        Assert.True(await operations.CashInOutAsync(Money.FromDecimal(100m)));
        Assert.Equal(Money.FromDecimal(100m), (await operations.ReadCashAsync())!.Value.ServiceIn);

        var reports = (IFiscalReports)device;
        var x = await reports.RunXReportAsync();
        Assert.True(x.Success, x.ErrorMessage);
        Assert.Equal(Money.FromDecimal(772m), x.Total);
        // By group: 2 × 350 = 700 in А and 80 less 10 % = 72 in Б, together the 772 on the
        // receipt.
        Assert.Equal(Money.FromDecimal(700m), x.ByVatGroup[VatGroup.A]);
        Assert.Equal(Money.FromDecimal(72m), x.ByVatGroup[VatGroup.B]);

        var z = await reports.RunZReportAsync();
        Assert.True(z.Success, z.ErrorMessage);
        Assert.Equal(1, z.Number);
        Assert.Equal(Money.FromDecimal(772m), z.Total);
        // After the Z report, an X report reads a total of zero.
        Assert.Equal(Money.Zero, (await reports.RunXReportAsync()).Total);

        var text = await File.ReadAllTextAsync(journal);
        Assert.Contains("ФИСКАЛНА СМЕТКА #1", text);
        Assert.Contains("Z ИЗВЕШТАЈ #1", text);
        File.Delete(journal);
    }

    [Fact]
    public async Task With_no_printer_listening_a_receipt_is_offline()
    {
        // Binding port 0 lets the OS pick a free port; stopping the listener leaves nothing
        // listening on it.
        using var free = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        free.Start();
        var port = ((System.Net.IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();

        var device = await FiscalDeviceFactory.CreateAsync(new Settings(new()
        {
            [FiscalDeviceFactory.KindKey] = "tcp",
            [FiscalDeviceFactory.PortKey] = $"127.0.0.1:{port}",
        }));
        var result = await device.PrintReceiptAsync(new FiscalReceipt(Guid.NewGuid(), false,
            [new FiscalReceiptLine("Вода", VatGroup.B, Money.FromDecimal(60m), Quantity.One, Percent.Zero, true)], []));

        // An unreachable printer gives the offline error code and the Unknown outcome.
        Assert.Equal(FiscalPrintResult.OfflineCode, result.ErrorCode);
        Assert.Equal(PrintOutcome.Unknown, result.Outcome);
    }
}
