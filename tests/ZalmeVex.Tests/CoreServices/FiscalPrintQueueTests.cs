/*
 * Drives FiscalPrintQueue with a scripted device and SQLite-backed bill and print-job stores. The
 * queue asks the device to recover an open receipt before printing anything new, and reports
 * itself blocked while that stays unknown. It gives the recovered result to the bill whose print
 * failed.
 */
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Domain.Documents;
using ZalmeVex.Core.Ports;
using ZalmeVex.Data.Stores;

namespace ZalmeVex.Tests.CoreServices;

public class FiscalPrintQueueTests
{
    [Fact]
    public async Task A_receipt_cut_off_half_way_is_recovered_before_the_next_and_never_printed_twice()
    {
        await using var db = await ServiceDb.CreateAsync();
        var clock = new TestClock();
        var ids = new UuidV7Generator();
        var documents = new SqliteDocumentStore(db.Bridge, ids, clock: clock);
        var sales = new SalesService(documents, clock, ids, new BusinessDay(BusinessDay.DefaultStart), Guid.NewGuid());
        var device = new Device();
        var queue = new FiscalPrintQueue(device, new SqlitePrintJobStore(db.Bridge, ids, clock, Guid.NewGuid()), clock);
        var product = new ProductInfo(1, "1", "Сок", "Сок", null, "ком", new Money(12000), new Percent(1800), VatGroup.A, false, "", Quantity.Zero);
        // Each bill is a quick bill holding one juice at 120.00.
        async Task<Document> BillAsync()
        {
            var bill = await sales.OpenQuickBillAsync(1);
            await sales.AddProductAsync(bill, product, Quantity.One, 1);
            return bill;
        }
        var first = await BillAsync();
        var second = await BillAsync();

        // The line to the device drops after the receipt was opened: nobody knows whether it printed.
        device.Next = FiscalPrintResult.Failed(FiscalPrintResult.LineCode, "линијата падна");
        Assert.False((await queue.PrintAsync(first)).Success);

        // Nothing new prints while the device cannot say; once it finishes the open receipt, all goes on.
        device.Open = FiscalPrintResult.Failed(FiscalPrintResult.OfflineCode, "исклучен");
        Assert.True((await queue.PrintAsync(second)).IsBlockedByEarlierAttempt);
        device.Open = new FiscalPrintResult(true, 41, new Money(12000));
        Assert.True((await queue.PrintAsync(second)).Success);
        // Slip 41 is the recovered receipt's number, not a new print. The device counted only the
        // failed first attempt and the second bill's print, which got slip 43.
        Assert.Equal(41, (await queue.PrintAsync(first)).SlipNumber);
        Assert.Equal(2, device.Printed);
    }

    /// <summary>
    /// Each print bumps Printed and returns Next once, or else a success with slip 41 plus Printed.
    /// Recovery always returns Open.
    /// </summary>
    private sealed class Device : IFiscalDevice
    {
        public FiscalPrintResult? Next;
        public FiscalPrintResult Open = new(true, 0, Money.Zero);
        public int Printed;
        public string Name => "тест";
        public Task<FiscalDeviceStatus> GetStatusAsync(CancellationToken cancellationToken = default) => Task.FromResult(new FiscalDeviceStatus(true, true, false));
        public Task<FiscalPrintResult> PrintReceiptAsync(FiscalReceipt receipt, CancellationToken cancellationToken = default)
        {
            Printed++;
            var result = Next ?? new FiscalPrintResult(true, 41 + Printed, receipt.Total);
            Next = null;
            return Task.FromResult(result);
        }
        public Task<FiscalPrintResult> RecoverOpenReceiptAsync(CancellationToken cancellationToken = default) => Task.FromResult(Open);
    }
}
