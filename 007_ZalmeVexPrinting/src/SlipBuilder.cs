using System.Globalization;

namespace ZalmeVex.Printing;

/// <summary>
/// Builds the slips the system prints. There is a kitchen ticket, a pre-bill, a bill and
/// a test slip. Each is a plain document of lines that every printer can render.
/// </summary>
public static class SlipBuilder
{
    /// <summary>The narrowest a slip gets, in characters a line: must cover the ticket.</summary>
    public const int NarrowestColumns = 28;

    /// <summary>
    /// A kitchen slip. It carries the round number, the station, the table note, the table
    /// and the waiter. Each item gets its own line, with its comment below it.
    /// </summary>
    public static SlipDocument Order(
        int roundNumber,
        string tableName,
        string waiterName,
        IReadOnlyList<SlipItem> items,
        DateTime at,
        Guid? documentId = null,
        string? tableNote = null,
        string? station = null)
    {
        var slip = new SlipDocument
        {
            Title = string.IsNullOrWhiteSpace(station)
                ? $"Нарачка {roundNumber:000}"
                : $"Нарачка {roundNumber:000} · {station.Trim()}",
            OpenDrawer = false,
        };

        if (!string.IsNullOrWhiteSpace(station))
        {
            slip.Heading(station.Trim().ToUpperInvariant());
        }

        slip.Heading($"Нарачка #{roundNumber:000}");
        slip.Blank();

        if (!string.IsNullOrWhiteSpace(tableNote))
        {
            slip.Rule('-');
            foreach (var part in Wrap("! " + tableNote.Trim(), NarrowestColumns))
            {
                slip.Add(part);
            }

            slip.Rule('-');
        }

        return Body(slip, tableName, waiterName, items, at, documentId, end: true, comments: true);
    }


    /// <summary>
    /// The pre-bill a waiter can print from the table tile. It shows what the table has
    /// eaten so far and how long the table has been open. It is marked as not a fiscal
    /// bill.
    /// </summary>
    public static SlipDocument PreBill(
        string tableName,
        string waiterName,
        int guests,
        DateTime openedAt,
        IReadOnlyList<SlipItem> items,
        DateTime at,
        int copy,
        Guid? documentId = default,
        string? wifiPayload = null,
        string? wifiCaption = null,
        string? reviewUrl = null,
        string? ratingUrl = null)
    {
        var slip = new SlipDocument
        {
            Title = copy > 1 ? $"Сметка за маса {tableName} (копија {copy})" : $"Сметка за маса {tableName}",
            OpenDrawer = false,
        };

        slip.Heading("Сметка за маса");
        if (copy > 1)
        {
            slip.Centre($"Копија {copy}");
        }

        slip.Blank();

        if (guests > 0)
        {
            slip.Add($"Гости:  {guests}");
        }

        slip.Add($"Отворена: {openedAt.ToString("HH:mm", CultureInfo.InvariantCulture)} · {ZalmeVex.Core.Application.FloorTimer.Minutes(openedAt, at)}");
        Body(slip, tableName, waiterName, items, at, documentId, end: false);

        // The one line that separates this from the bill that counts.
        slip.Centre("ОВА НЕ Е ФИСКАЛНА СМЕТКА");
        if (!string.IsNullOrWhiteSpace(wifiPayload))
        {
            slip.Blank();
            slip.Qr(wifiPayload, wifiCaption ?? "Wi-Fi");
        }

        if (!string.IsNullOrWhiteSpace(ratingUrl))
        {
            slip.Blank();
            slip.Qr(ratingUrl, string.Empty);
        }

        if (!string.IsNullOrWhiteSpace(reviewUrl))
        {
            slip.Blank();
            slip.Qr(reviewUrl, string.Empty);
        }

        End(slip);

        return slip;
    }

    /// <summary>
    /// A payload a guest can scan with a phone to join the network. It uses the WIFI:
    /// scheme that every phone reads. Characters that would end a field early are escaped,
    /// as the scheme requires.
    /// </summary>
    public static string WifiPayload(string network, string password)
    {
        static string Escape(string value)
        {
            var sb = new System.Text.StringBuilder();
            foreach (var ch in value)
            {
                if (ch is '\\' or ';' or ',' or ':' or '"')
                {
                    sb.Append('\\');
                }

                sb.Append(ch);
            }

            return sb.ToString();
        }

        return string.IsNullOrEmpty(password)
            ? $"WIFI:T:nopass;S:{Escape(network)};;"
            : $"WIFI:T:WPA;S:{Escape(network)};P:{Escape(password)};;";
    }

    /// <summary>
    /// Word-wraps a line into pieces no wider than the printer. Words stay whole, and a
    /// word longer than a line is cut. The pieces come out in order with no blank lines,
    /// so a long product name on a narrow slip reads across lines instead of being clipped.
    /// </summary>
    public static IReadOnlyList<string> Wrap(string text, int width)
    {
        var lines = new List<string>();
        var current = string.Empty;

        foreach (var word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var rest = word;
            while (rest.Length > width)
            {
                if (current.Length > 0)
                {
                    lines.Add(current);
                    current = string.Empty;
                }

                lines.Add(rest[..width]);
                rest = rest[width..];
            }

            if (current.Length == 0)
            {
                current = rest;
            }
            else if (current.Length + 1 + rest.Length <= width)
            {
                current += " " + rest;
            }
            else
            {
                lines.Add(current);
                current = rest;
            }
        }

        if (current.Length > 0)
        {
            lines.Add(current);
        }

        return lines;
    }

    /// <summary>A bill slip: the items, the total, and the drawer.</summary>
    public static SlipDocument Bill(
        int number,
        bool isVoid,
        string tableName,
        string waiterName,
        IReadOnlyList<SlipItem> items,
        DateTime at,
        Guid? documentId = null)
    {
        var slip = new SlipDocument
        {
            Title = isVoid ? $"Сторно сметка {number}" : $"Сметка {number}",
            OpenDrawer = true,
        };

        slip.Heading(isVoid ? $"Сторно Сметка #{number:000}" : $"Сметка #{number:000}");
        slip.Blank();

        return Body(slip, tableName, waiterName, items, at, documentId);
    }

    /// <summary>
    /// The part the slips have in common: table, time, waiter, the items and the document
    /// total. Each slip differs only in what it adds around this part.
    /// </summary>
    private static SlipDocument Body(
        SlipDocument slip,
        string tableName,
        string waiterName,
        IReadOnlyList<SlipItem> items,
        DateTime at,
        Guid? documentId,
        bool end = true,
        bool comments = false)
    {
        if (tableName.Length > 0)
        {
            slip.Add($"Маса:   {tableName}");
        }

        slip.Add($"Датум:  {at.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture)}");
        slip.Add($"Келнер: {waiterName}");

        slip.Rule('-');
        slip.Spread("Опис     Кол.", "Цена");
        slip.Rule('-');

        var total = 0m;
        foreach (var item in items)
        {
            slip.Add(item.Name);
            if (comments && !string.IsNullOrWhiteSpace(item.Comment))
            {
                foreach (var part in Wrap(item.Comment.Trim(), 24))
                {
                    slip.Add("  > " + part);
                }
            }

            foreach (var part in item.Parts ?? [])
            {
                slip.Add("  · " + part);
            }

            var quantity = SlipDocument.Number(item.Quantity);
            var price = SlipDocument.Amount(item.UnitPrice);
            var discount = item.DiscountPercent != 0m
                ? (-item.DiscountPercent).ToString("#,##0.##", CultureInfo.InvariantCulture).Replace('.', ',') + "%"
                : string.Empty;

            slip.Spread(discount, $"{quantity}{price,15}");
            slip.Right("*" + SlipDocument.Amount(item.Total));

            total += item.Total;
        }

        slip.Rule('-');
        slip.Spread("Вкупно:", "***" + SlipDocument.Amount(total));
        slip.Rule('-');

        if (documentId is { } id)
        {
            slip.Add("#" + id.ToString("N")[..8]);
        }

        if (end)
        {
            End(slip);
        }

        return slip;
    }

    /// <summary>The closing rule.</summary>
    private static void End(SlipDocument slip)
    {
        slip.Centre(" крај ", '-');
    }

    /// <summary>
    /// The test slip. It shows the printer's name, how wide a line is, the Cyrillic used on
    /// every slip, and a ruler. A row of readable characters answers "which code page is
    /// this printer?" better than a black block where the characters should be.
    /// </summary>
    public static SlipDocument Test(string printerName, int columns)
    {
        var slip = new SlipDocument { Title = "Тест печатење", Cut = true };

        slip.Heading("Тест печатење");
        slip.Blank();
        slip.Add($"Печатач: {printerName}");
        slip.Add($"Ширина:  {columns} знаци");
        slip.Add($"Датум:   {DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture)}");
        slip.Rule('-');
        slip.Add(Ruler(columns));
        slip.Rule('-');
        slip.Add("Кирилица: АБВГДЃЕЖЗЅИЈКЛЉМНЊОПРСТЌУФХЦЧЏШ");
        slip.Add("Мали:     абвгдѓежзѕијклљмнњопрстќуфхцчџш");
        slip.Rule('-');
        slip.Spread("Вкупно:", "***1.234,56");
        slip.Rule('-');
        End(slip);

        return slip;
    }

    /// <summary>A ruler as wide as the line, so a wrap below the column is a number.</summary>
    public static string Ruler(int columns)
    {
        var text = string.Empty;
        for (var i = 1; i <= columns; i++)
        {
            text += (i % 10).ToString(CultureInfo.InvariantCulture);
        }

        return text;
    }
}
