/*
 * Lays out an invoice sheet on A4 pages with SkiaSharp and returns it either as PDF bytes or as
 * one bitmap per page. Pages first records each page body (heading, item table, VAT summary,
 * totals, signatures) into an SKPicture, and starts a new recording whenever the next row or the
 * summary block would reach the footer. The page count is only known after recording, so Pdf and
 * Bitmaps then replay every picture through DrawPage, which adds the footer and the "page X of N"
 * label. All positions are in PDF points (1/72 inch), and table columns come from the Columns
 * array.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Platform;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Ports;
using SkiaSharp;

namespace ZalmeVex.Avalonia.Printing;

/// <summary>
/// Ја црта фактурата на А4 страници, како PDF документ или како слики.
/// </summary>
public static class InvoicePdf
{
	/// <summary>Ширина на А4 во PDF поени.</summary>
	public const float Width = 595.28f;

	/// <summary>Висина на А4 во PDF поени.</summary>
	public const float Height = 841.89f;

	/// <summary>
	/// Left and top margin; Right below is Width minus this margin, so both sides are equal.
	/// </summary>
	private const float Margin = 40f;

	private const float Right = 555.28f;

	/// <summary>
	/// Height minus 70 points; page bodies stop above this line and DrawPage puts the footer below
	/// it.
	/// </summary>
	private const float FooterTop = 771.89f;

	/// <summary>
	/// Ја враќа фактурата како PDF документ.
	/// </summary>
	public static byte[] Pdf(InvoiceSheet sheet)
	{
		// Recording comes before the document is created because every footer needs the total page
		// count.
		List<SKPicture> pages = Pages(sheet);

		// The stream outlives the document, and ToArray runs only after the document block has
		// closed, so the returned bytes hold the finished PDF.
		using var stream = new MemoryStream();
		var metadata = new SKDocumentPdfMetadata
		{
			Title = "Фактура " + sheet.Number,
			Author = sheet.Header.CompanyName,
			Creator = "galreRo",
			Producer = "galreRo",
		};

		using (SKDocument document = SKDocument.CreatePdf(stream, metadata))
		{
			for (var index = 0; index < pages.Count; index++)
			{
				// Page numbers passed to the footer are 1-based.
				DrawPage(document.BeginPage(Width, Height), sheet, pages[index], index + 1, pages.Count);
				document.EndPage();
			}

			document.Close();
		}

		foreach (SKPicture page in pages)
		{
			// The recorded pictures belong to this method and are released once every page has
			// been written.
			page.Dispose();
		}

		return stream.ToArray();
	}

	/// <summary>
	/// Ги црта страниците на фактурата како слики со дадената резолуција.
	/// </summary>
	public static IReadOnlyList<SKBitmap> Bitmaps(InvoiceSheet sheet, int dpi = 300)
	{
		List<SKPicture> pages = Pages(sheet);
		// Points are 1/72 inch, so 300 dpi gives a scale of about 4.167 and a 2480 × 3507 pixel
		// bitmap, because the cast truncates 2480.33 and 3507.875.
		float scale = dpi / 72f;
		var bitmaps = new List<SKBitmap>();
		for (var index = 0; index < pages.Count; index++)
		{
			// The bitmaps are not disposed here; the caller owns them.
			var bitmap = new SKBitmap((int)(Width * scale), (int)(Height * scale), false);
			using (var canvas = new SKCanvas(bitmap))
			{
				// The recorded pages have no background, so the canvas is cleared before the scale
				// is applied.
				canvas.Clear(SKColors.White);
				canvas.Scale(scale);
				DrawPage(canvas, sheet, pages[index], index + 1, pages.Count);
			}

			bitmaps.Add(bitmap);
			pages[index].Dispose();
		}

		return bitmaps;
	}

	private static void DrawPage(SKCanvas canvas, InvoiceSheet sheet, SKPicture body, int page, int pages)
	{
		// The page body goes first and the footer is drawn over it.
		canvas.DrawPicture(body);
		using SKPaint line = Stroke(Rule, 0.6f);
		canvas.DrawLine(Margin, FooterTop, Right, FooterTop, line);
		const float FooterSize = 7.5f;
		float y = FooterTop + 12f;
		// The footer text wraps to the content width minus 90 points, which leaves room on the
		// right for the page label and the invoice number.
		foreach (string footer in Wrap(sheet.Header.FooterText, Font(FooterSize), Right - Margin - 90f))
		{
			Text(canvas, footer, Margin, y, FooterSize, Muted);
			y += FooterSize + 2.5f;
		}

		Text(canvas, $"Страна {page} од {pages}", Right, FooterTop + 12f, FooterSize, Muted, false, SKTextAlign.Right);
		Text(canvas, sheet.Number, Right, FooterTop + 22f, FooterSize, Muted, false, SKTextAlign.Right);
	}

	/// <summary>
	/// Ги снима страниците на фактурата. Кога табелата ќе стигне до подножјето, продолжува на нова
	/// страница со повторено заглавие на табелата.
	/// </summary>
	private static List<SKPicture> Pages(InvoiceSheet sheet)
	{
		var pages = new List<SKPicture>();
		var recorder = new SKPictureRecorder();
		// Every page is recorded with the full A4 bounds, so DrawPage can replay it at the origin.
		SKCanvas canvas = recorder.BeginRecording(new SKRect(0, 0, Width, Height));
		float y = Heading(canvas, sheet);

		// Captures canvas, y and pages from the enclosing method: it closes the current recording,
		// starts a new one, writes a continuation title at baseline 50 and repeats the table
		// header at 60, so rows resume at y = 78.
		void NewPage()
		{
			pages.Add(recorder.EndRecording());
			canvas = recorder.BeginRecording(new SKRect(0, 0, Width, Height));
			y = Margin;
			Text(canvas, "Фактура бр. " + sheet.Number + " — продолжение", Margin, y + 10f, 9f, Muted);
			y = TableHeader(canvas, y + 20f);
		}

		y = TableHeader(canvas, y);
		var striped = false;
		foreach (InvoiceSheetLine line in sheet.Lines)
		{
			List<string> name = Wrap(line.Name, Font(8.5f), Columns[2].Width - 6f).ToList();
			// Each wrapped description line adds 11 points; a name that wraps into three lines
			// gives a row 6 + 33 = 39 points tall.
			float height = System.Math.Max(16f, 6f + name.Count * 11f);
			// A row moves to a new page when its bottom would pass 751.89, which is 20 points
			// above the footer rule.
			if (y + height > FooterTop - 20f)
			{
				NewPage();
			}

			if (striped)
			{
				using SKPaint fill = Fill(Shade);
				canvas.DrawRect(Margin, y, Right - Margin, height, fill);
			}

			// The stripe flag is not reset on a new page, so shading keeps alternating across page
			// breaks.
			striped = !striped;
			// Extra description lines sit 11 points below this first baseline; the other cells use
			// only the first line.
			float baseline = y + 11f;
			Cell(canvas, 0, line.No.ToString(Mk), baseline);
			Cell(canvas, 1, line.Code, baseline);
			for (var index = 0; index < name.Count; index++)
			{
				Cell(canvas, 2, name[index], baseline + index * 11);
			}

			Cell(canvas, 3, line.Uom, baseline);
			Cell(canvas, 4, Quantity(line.Quantity), baseline);
			Cell(canvas, 5, MoneyText.Format(line.UnitPrice), baseline);
			// A zero discount leaves the cell blank.
			Cell(canvas, 6, line.Discount.Value == 0m ? string.Empty : line.Discount.Value.ToString("0.##", Mk) + "%", baseline);
			Cell(canvas, 7, VatGroups.Letter(line.VatGroup) + " " + line.VatRate.Value.ToString("0.##", Mk) + "%", baseline);
			Cell(canvas, 8, MoneyText.Format(line.Total), baseline, true);
			y += height;
		}

		using (SKPaint rule = Stroke(Ink, 0.8f))
		{
			canvas.DrawLine(Margin, y, Right, y, rule);
		}

		// Space kept for the summary and the signatures: with two VAT groups this is 60 + 28 + 120
		// = 208 points, so if y + 208 passes 761.89 the summary opens a new page, which also gets
		// a repeated table header.
		int needed = 60 + sheet.Vat.Count * 14 + 120;
		if (y + needed > FooterTop - 10f)
		{
			NewPage();
		}

		y = Summary(canvas, sheet, y + 14f);
		// Signatures stay at least 30 points below the summary, and sit no higher than 711.89, 60
		// points above the footer.
		Signatures(canvas, sheet, System.Math.Max(y + 30f, FooterTop - 60f));
		pages.Add(recorder.EndRecording());
		recorder.Dispose();
		return pages;
	}

	private static float Heading(SKCanvas canvas, InvoiceSheet sheet)
	{
		InvoiceHeader header = sheet.Header;
		const float Left = Margin;
		// Without a logo the heading's left column ends at the top margin.
		float bottom = Left;
		var logo = header.Logo;
		if (logo is { Length: > 0 })
		{
			using SKImage image = SKImage.FromEncodedData(logo);
			// Logo bytes that cannot be decoded give no image and are skipped.
			if (image is not null)
			{
				const float MaxWidth = 283f;
				const float MaxHeight = 85f;
				var max = new SKSize(MaxWidth, MaxHeight);
				// Keeps the aspect ratio inside 283 × 85 and may scale small logos up; a 600 × 200
				// logo gets min(0.472, 0.425) = 0.425 and is drawn at 255 × 85.
				float scale = System.Math.Min(max.Width / image.Width, max.Height / image.Height);
				SKSize size = new(image.Width * scale, image.Height * scale);
				canvas.DrawImage(
					image,
					new SKRect(Left, Margin, Left + size.Width, Margin + size.Height),
					new SKSamplingOptions(SKCubicResampler.Mitchell));
				bottom = Margin + size.Height;
			}
		}

		// The header text column starts 10 points right of the page centre, 297.64; the buyer box
		// below ends at that centre.
		float x = 307.64f;
		float hy = Margin + 10f;
		string[] lines = header.HeaderText.Replace("\r", string.Empty).Split('\n');
		for (var index = 0; index < lines.Length; index++)
		{
			// The first header line is bold 10 pt with 14-point spacing; later lines are muted 8.5
			// pt with 11-point spacing.
			foreach (string piece in Wrap(lines[index], Font(index == 0 ? 10f : 8.5f, index == 0), Right - x))
			{
				Text(canvas, piece, x, hy, index == 0 ? 10f : 8.5f, index == 0 ? Ink : Muted, index == 0);
				hy += index == 0 ? 14 : 11;
			}
		}

		// The rule goes 18 points below whichever is lower, the logo or the header text, and never
		// above y = 100.
		hy = System.Math.Max(System.Math.Max(bottom, hy), Margin + 60f) + 18f;
		using (SKPaint doubleRule = Stroke(Ink, 1.2f))
		{
			canvas.DrawLine(Margin, hy, Right, hy, doubleRule);
		}

		hy += 30f;
		Text(canvas, "ФАКТУРА", Margin, hy, 20f, Ink, true);
		Text(canvas, "бр. " + sheet.Number, 152f, hy, 14f, Ink, true);
		float y = hy;
		float rx = Right;
		// Both dates are right-aligned; the invoice date sits above the title baseline and the due
		// date just below it.
		Text(canvas, "Датум: " + sheet.Date.ToString("dd.MM.yyyy", Mk), rx, y - 12f, 9f, Ink, false, SKTextAlign.Right);
		Text(canvas, "Валута: " + sheet.DueDate.ToString("dd.MM.yyyy", Mk), rx, y + 2f, 9f, Ink, false, SKTextAlign.Right);

		hy += 18f;
		CustomerInfo customer = sheet.Customer;
		var buyer = new List<string> { customer.Address, customer.City };
		if (customer.Edb.Length > 0)
		{
			buyer.Add("ЕДБ: " + customer.Edb);
		}

		// Phone and email share one line, three spaces apart, and blank values are skipped.
		string contact = string.Join("   ", new[] { customer.Phone, customer.Email }.Where(c => !string.IsNullOrWhiteSpace(c)));
		if (contact.Length > 0)
		{
			buyer.Add(contact);
		}

		// Blank address parts are dropped before the box is sized, at 30 points plus 12 per
		// remaining line.
		buyer = buyer.Where(d => !string.IsNullOrWhiteSpace(d)).ToList();
		float boxHeight = 30f + buyer.Count * 12;
		using (SKPaint box = Stroke(Rule, 0.8f))
		{
			canvas.DrawRoundRect(new SKRoundRect(new SKRect(Left, hy, 297.64f, hy + boxHeight), 3f), box);
		}

		Text(canvas, "КУПУВАЧ", Left + 8f, hy + 12f, 7f, Muted, true);
		Text(canvas, customer.Name, Left + 8f, hy + 25f, 10f, Ink, true);
		for (var index = 0; index < buyer.Count; index++)
		{
			Text(canvas, buyer[index], Left + 8f, hy + 38f + index * 12, 8.5f, Ink);
		}

		if (sheet.Reference.Length > 0)
		{
			Text(canvas, sheet.Reference, Right, hy + 25f, 8.5f, Muted, false, SKTextAlign.Right);
		}

		// The item table starts 16 points below the buyer box.
		return hy + boxHeight + 16f;
	}

	private static float TableHeader(SKCanvas canvas, float y)
	{
		using (SKPaint fill = Fill(Ink))
		{
			canvas.DrawRect(Margin, y, Right - Margin, 18f, fill);
		}

		for (var index = 0; index < Columns.Length; index++)
		{
			Column column = Columns[index];
			// Right-aligned titles anchor 3 points inside the column's right edge and left-aligned
			// ones 3 points inside its left edge; Cell uses the same rule.
			float x = column.Align == SKTextAlign.Right ? column.X + column.Width - 3f : column.X + 3f;
			Text(canvas, column.Title, x, y + 12f, 7.5f, SKColors.White, true, column.Align);
		}

		return y + 18f;
	}

	private static void Cell(SKCanvas canvas, int index, string text, float baseline, bool bold = false)
	{
		Column column = Columns[index];
		float x = column.Align == SKTextAlign.Right ? column.X + column.Width - 3f : column.X + 3f;
		Text(canvas, text, x, baseline, 8.5f, Ink, bold, column.Align);
	}

	private static float Summary(SKCanvas canvas, InvoiceSheet sheet, float y)
	{
		// Positions of the VAT table columns; the first two are left edges and the last three are
		// right edges for right-aligned amounts.
		float[] rateX = { Margin, Margin + 40f, Margin + 120f, Margin + 190f, Margin + 260f };
		string[] header = { "Група", "Стапка", "Основица", "ДДВ", "Вкупно" };
		for (var index = 0; index < header.Length; index++)
		{
			Text(canvas, header[index], index < 2 ? rateX[index] : rateX[index], y, 7.5f, Muted, true, index < 2 ? SKTextAlign.Left : SKTextAlign.Right);
		}

		float row = y + 14f;
		foreach (InvoiceVatRow group in sheet.Vat)
		{
			Text(canvas, VatGroups.Letter(group.Group), rateX[0], row, 8.5f, Ink);
			Text(canvas, group.Rate.Value.ToString("0.##", Mk) + "%", rateX[1], row, 8.5f, Ink);
			Text(canvas, MoneyText.Format(group.Base), rateX[2], row, 8.5f, Ink, false, SKTextAlign.Right);
			Text(canvas, MoneyText.Format(group.VatAmount), rateX[3], row, 8.5f, Ink, false, SKTextAlign.Right);
			Text(canvas, MoneyText.Format(group.Total), rateX[4], row, 8.5f, Ink, false, SKTextAlign.Right);
			row += 14f;
		}

		// Вкупно.
		float labelX = Right - 150f;
		// The totals block starts on the same line as the VAT table header, so the two stacks sit
		// side by side.
		float totalY = y;
		void Total(string label, Money amount, bool strong = false)
		{
			Text(canvas, label, labelX, totalY, strong ? 10f : 8.5f, strong ? Ink : Muted, strong);
			Text(canvas, MoneyText.Format(amount), Right, totalY, strong ? 12f : 8.5f, Ink, strong, SKTextAlign.Right);
			// The bold grand total takes 20 points of spacing, other rows 14.
			totalY += strong ? 20 : 14;
		}

		if (!sheet.Discount.IsZero)
		{
			Total("Попуст", sheet.Discount);
		}

		Total("Вкупно без ДДВ", sheet.Base);
		Total("ДДВ", sheet.VatTotal);
		using (SKPaint rule = Stroke(Ink, 0.8f))
		{
			// The rule is placed 9 points above the next baseline, between the VAT row and the
			// amount to pay.
			canvas.DrawLine(labelX, totalY - 9f, Right, totalY - 9f, rule);
		}

		totalY += 4f;
		Total("ЗА ПЛАЌАЊЕ (ден.)", sheet.Total, true);

		// Any text that follows starts below the taller of the two stacks.
		float after = System.Math.Max(row, totalY) + 6f;
		if (sheet.Header.ShowTotalWithWords)
		{
			Text(canvas, "Со зборови: " + sheet.TotalInWords, Margin, after, 8.5f, Ink);
			after += 14f;
		}

		if (sheet.Header.DaysValue > 0)
		{
			Text(canvas, $"Рок на плаќање: {sheet.Header.DaysValue} дена, до {sheet.DueDate.ToString("dd.MM.yyyy", Mk)}", Margin, after, 8.5f, Ink);
			after += 14f;
		}

		return after;
	}

	private static void Signatures(SKCanvas canvas, InvoiceSheet sheet, float y)
	{
		using SKPaint line = Stroke(Ink, 0.6f);
		if (sheet.Header.ShowIssuedBy)
		{
			canvas.DrawLine(Margin, y, Margin + 160f, y, line);
			Text(canvas, "Издал", Margin, y + 12f, 8f, Muted);
			if (sheet.IssuedBy.Length > 0)
			{
				// The issuer's name is written just above the signature line.
				Text(canvas, sheet.IssuedBy, Margin, y - 4f, 8.5f, Ink);
			}
		}

		if (sheet.Header.ShowReceivedBy)
		{
			canvas.DrawLine(Right - 160f, y, Right, y, line);
			Text(canvas, "Примил", Right - 160f, y + 12f, 8f, Muted);
		}
	}

	private static SKTypeface Load(string file)
	{
		try
		{
			using Stream stream = AssetLoader.Open(new System.Uri("avares://ZalmeVex.Avalonia.Controls/Assets/Fonts/" + file));
			// Loads the font from the application assets; when decoding gives null the default
			// typeface is used.
			return SKTypeface.FromStream(stream) ?? SKTypeface.Default;
		}
		catch (System.Exception)
		{
			// If opening the asset throws, a system font is tried, then the default.
			return SKTypeface.FromFamilyName("Noto Sans") ?? SKTypeface.Default;
		}
	}

	/// <summary>
	/// Each call makes a new SKFont that the caller must dispose; the typefaces are loaded once and
	/// shared.
	/// </summary>
	private static SKFont Font(float size, bool bold = false) =>
		new(bold ? Bold.Value : Regular.Value, size, 1, 0) { Subpixel = true };

	private static void Text(SKCanvas canvas, string text, float x, float y, float size, SKColor colour, bool bold = false, SKTextAlign align = SKTextAlign.Left)
	{
		// Null or empty text draws nothing.
		if (string.IsNullOrEmpty(text))
		{
			return;
		}

		using SKFont font = Font(size, bold);
		using var paint = new SKPaint { Color = colour, IsAntialias = true };
		canvas.DrawText(text, x, y, align, font, paint);
	}

	private static SKPaint Stroke(SKColor colour, float width) =>
		new() { Color = colour, StrokeWidth = width, IsStroke = true, IsAntialias = true };

	private static SKPaint Fill(SKColor colour) => new() { Color = colour, IsAntialias = true };

	private static IEnumerable<string> Wrap(string text, SKFont font, float width)
	{
		// Wrap owns the font passed in and disposes it when enumeration ends, so callers pass a
		// fresh Font.
		using (font)
		{
			foreach (string raw in (text ?? string.Empty).Replace("\r", string.Empty).Split('\n'))
			{
				var line = string.Empty;
				foreach (string word in raw.Split(' '))
				{
					string candidate = line.Length == 0 ? word : line + " " + word;
					// Greedy wrap: words join the line while it fits, and a first word is always
					// taken, so a word wider than the limit stays on its own line without being
					// split.
					if (font.MeasureText(candidate) <= width || line.Length == 0)
					{
						line = candidate;
					}
					else
					{
						yield return line;
						line = word;
					}
				}

				// Each hard line break yields at least one line, even an empty one, so an empty
				// text still gives one line.
				yield return line;
			}
		}
	}

	/// <summary>
	/// At most three decimals, using the Macedonian culture's number format.
	/// </summary>
	private static string Quantity(Quantity quantity) => quantity.Value.ToString("0.###", Mk);

	/// <summary>
	/// Shared culture for the numbers and dates drawn on the invoice.
	/// </summary>
	private static readonly CultureInfo Mk = CultureInfo.GetCultureInfo("mk-MK");

	private static readonly System.Lazy<SKTypeface> Regular = new(() => Load("NotoSans-Regular.ttf"));

	private static readonly System.Lazy<SKTypeface> Bold = new(() => Load("NotoSans-Bold.ttf"));

	private static readonly SKColor Ink = new(34, 38, 43);

	private static readonly SKColor Muted = new(107, 116, 125);

	private static readonly SKColor Rule = new(201, 208, 214);

	private static readonly SKColor Shade = new(241, 244, 246);

	/// <summary>
	/// Each column starts where the previous one ends, from the left margin at 40 to Right; the
	/// last width is taken from Right so the table ends at the margin.
	/// </summary>
	private static readonly Column[] Columns =
	{
		new("Р.бр.", 40f, 26f, SKTextAlign.Left),
		new("Шифра", 66f, 48f, SKTextAlign.Left),
		new("Опис", 114f, 172f, SKTextAlign.Left),
		new("ЕМ", 286f, 28f, SKTextAlign.Left),
		new("Кол.", 314f, 44f, SKTextAlign.Right),
		new("Цена со ДДВ", 358f, 64f, SKTextAlign.Right),
		new("Попуст", 422f, 38f, SKTextAlign.Right),
		new("ДДВ", 460f, 40f, SKTextAlign.Right),
		new("Износ", 500f, Right - 500f, SKTextAlign.Right),
	};

	private sealed record Column(string Title, float X, float Width, SKTextAlign Align);
}
