/*
 * Builds an InvoiceSheet from a one-line document and a customer, then has AvaloniaInvoicePrinter
 * file it as a PDF with no printer chosen. It checks the file path, that the returned message
 * names that path, and the PDF's header, page count and page size.
 */
using System.Text;
using ZalmeVex.Avalonia.Printing;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Domain.Documents;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Tests.Printing;

public class InvoicePdfTests
{
    [Fact]
    public async Task A_document_is_filed_as_a_one_page_a4_invoice_pdf_even_with_no_printer_chosen()
    {
        var document = new Document { Id = Guid.NewGuid(), TableName = "5", OpenedAt = new DateTime(2026, 12, 13, 12, 0, 0) };
        document.AddLine(new DocumentLine { Id = Guid.NewGuid(), Code = "101", Name = "Пастрмалија", Uom = "пор", UnitPrice = Money.FromDecimal(320m), Quantity = Quantity.FromDecimal(2m), VatGroup = VatGroup.B, VatRate = Percent.FromDecimal(10m) });
        var customer = new CustomerInfo(Guid.NewGuid(), null, "K1", "Фирма ДООЕЛ", "4030000000000", "Партизанска 1", "Скопје", true, "", "");
        var sheet = InvoiceSheet.From(document, customer, new InvoiceHeader { CompanyName = "Ресторан" }, "1/2026", new DateOnly(2026, 12, 13), "Марко");

        var folder = Path.Combine(Path.GetTempPath(), $"zv-invoices-{Guid.NewGuid():N}");
        var printer = new AvaloniaInvoicePrinter(folder);

        // A null printer means the sheet is only filed as a PDF and the message reports where.
        var message = await printer.PrintAsync(sheet, null, TestContext.Current.CancellationToken);

        var path = printer.PdfPath(sheet);
        Assert.Contains(path, message);
        // The number "1/2026" becomes "1_2026" in the file name, and the file sits in a "2026"
        // subfolder.
        Assert.Equal(Path.Combine(folder, "2026", "faktura-1_2026.pdf"), path);
        var pdf = await File.ReadAllBytesAsync(path, TestContext.Current.CancellationToken);
        // The folder is deleted once the bytes are in memory, so the assertions below work on the
        // array.
        Directory.Delete(folder, true);

        Assert.Equal("%PDF", Encoding.ASCII.GetString(pdf, 0, 4));
        // Latin1 maps every byte to one character, so the PDF's dictionary text can be searched
        // without decoding errors.
        var text = Encoding.Latin1.GetString(pdf);
        Assert.Contains("/Count 1", text);
        // 595 × 842 points is the PDF size of an A4 page.
        Assert.Contains("/MediaBox [0 0 595 842]", text);
    }
}
