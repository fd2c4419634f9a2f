/*
 * Shows the user manual or the quick-start guide as an in-app page by parsing its Markdown with
 * Markdig and turning each block into Avalonia controls. ShowAsync prepares the manual through
 * UserManual and opens the page; if preparation fails, it shows a message dialog instead. Render
 * passes the top-level blocks to Block, which recurses into lists and quotes. Block also pairs
 * each heading of level 1 to 3, in document order, with the next prepared section and records it
 * as a scroll anchor. The contents list is rebuilt from the prepared sections that match the
 * search text; clicking a row selects that section and scrolls to its anchor. Inline text goes
 * through Text, Inlines and Styled, which carry bold, italic, link and kbd state down the inline
 * tree.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Markdig;
using Markdig.Extensions.Tables;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Avalonia.Screens;
using ZalmeVex.Till;
using AvUi = ZalmeVex.Avalonia.Controls.Ui;

namespace ZalmeVex.Avalonia.Dialogs;

// Прирачникот (F1) и Брзиот водич се отвораат на ист начин и изгледаат исто.
public sealed partial class ManualPage : PageDialog
{
    /// <summary>
    /// Passed as the start section by ShowQuickStartAsync.
    /// </summary>
    public const string QuickStart = "Брз почеток";

    private static readonly IBrush Heading = AvUi.Brush("#1F2A36");
    private static readonly IBrush Code = AvUi.Brush("#F1F4F7");
    private static readonly FontFamily Mono = new("Consolas, DejaVu Sans Mono, monospace");

    /// <summary>
    /// Block indexes Sections by a running heading count, so the anchors are correct only when the
    /// sections follow the order of the document's level 1 to 3 headings.
    /// </summary>
    private readonly PreparedManual _manual;
    private readonly TextBox _search = new() { Watermark = "Барај ..." };
    private readonly StackPanel _contents = new() { Spacing = 2 };
    private readonly ScrollViewer _pageScroll;
    private readonly StackPanel _page;
    /// <summary>
    /// Maps a section Id to the control at the top of that heading. Block fills it during Render
    /// and Select reads it.
    /// </summary>
    private readonly Dictionary<string, Control> _anchors = new();
    /// <summary>
    /// The section whose contents row is highlighted; it stays null until a row is selected.
    /// </summary>
    private ManualSection? _selected;

    public static async Task ShowAsync(ManualKind kind, string? startAt = null, bool allowBrowser = false)
    {
        PreparedManual prepared;
        // Only I/O, access and invalid-operation failures are reported in a dialog; any other
        // exception propagates to the caller.
        try { prepared = UserManual.Prepare(kind); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            await DialogLayer.Current.ShowAsync(new MessageDialog("Упатството не може да се отвори: " + ex.Message));
            return;
        }
        await DialogLayer.Current.ShowAsync(new ManualPage(kind, prepared, startAt, allowBrowser));
    }

    // F1.
    public static Task ShowForScreenAsync(object? screen)
    {
        // While MasterMaskLayer.IsShown is true, F1 opens nothing and returns an already completed
        // task.
        if (MasterMaskLayer.IsShown) return Task.CompletedTask;
        return ShowAsync(ManualKind.User, StartFor(screen));
    }

    /// <summary>
    /// Maps the current screen type to the title of a section. Several screens share a section, and
    /// a null or unlisted screen gives null.
    /// </summary>
    public static string? StartFor(object? screen) => screen switch
    {
        OrderScreen or OrderKeyboardScreen => "Нарачка",
        QuickSaleScreen => "Брза продажба",
        RetailScreen or ReceiptsScreen => "Продавница",
        FloorScreen => "Сала",
        _ => null,
    };

    public static Task ShowQuickStartAsync() => ShowAsync(ManualKind.QuickStart, QuickStart, allowBrowser: true);

    public override bool OnKey(Key key, KeyModifiers modifiers = KeyModifiers.None)
    {
        // PageUp and PageDown scroll the page and report the key as handled; all other keys go to
        // the base dialog.
        if (key == Key.PageUp) { _pageScroll.PageUp(); return true; }
        if (key == Key.PageDown) { _pageScroll.PageDown(); return true; }
        return base.OnKey(key, modifiers);
    }

    private void FillContents()
    {
        string query = _search.Text ?? string.Empty;
        _contents.Children.Clear();
        // Level 1 sections never appear in the contents, so only level 2 and deeper sections that
        // match the query are listed. A null search text is treated as an empty query.
        foreach (ManualSection section in _manual.Sections.Where(s => s.Level > 1 && UserManual.Matches(s, query)))
        {
            bool selected = section == _selected;
            // Level 2 rows are indented 6 and set bold at 16; deeper rows are indented 24 and set
            // at 15 normal. The selected row is orange with white text.
            Border row = new()
            {
                Height = 44,
                Background = selected ? AvUi.Orange : Brushes.Transparent,
                Padding = new Thickness(section.Level == 2 ? 6 : 24, 0, 4, 0),
                Cursor = new Cursor(StandardCursorType.Hand),
                Child = new TextBlock
                {
                    Text = section.Title,
                    FontSize = section.Level == 2 ? 16 : 15,
                    FontWeight = section.Level == 2 ? FontWeight.Bold : FontWeight.Normal,
                    Foreground = selected ? AvUi.White : AvUi.Ink,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                },
            };
            // The press is marked handled so it is not routed further, then the section is
            // selected.
            row.PointerPressed += (_, e) => { e.Handled = true; Select(section); };
            _contents.Children.Add(row);
        }
    }

    private void Select(ManualSection section)
    {
        _selected = section;
        // The highlight moves only because every row is cleared and recreated with the new
        // _selected.
        FillContents();
        // The anchor's position is taken relative to _page and scrolled to 8 px below the top,
        // clamped at 0. For example, an anchor at Y=5 gives offset 0. If there is no anchor or the
        // point cannot be translated, the scroll position stays as it is.
        if (_anchors.TryGetValue(section.Id, out Control? anchor) && anchor.TranslatePoint(new Point(), _page) is { } point)
            _pageScroll.Offset = new Vector(0, Math.Max(0, point.Y - 8));
    }

    private async Task OpenInBrowserAsync()
    {
        // UseShellExecute lets the operating system open PagePath with its default handler; a
        // missing handler surfaces as a Win32Exception.
        try { Process.Start(new ProcessStartInfo(_manual.PagePath) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            await DialogLayer.Current.ShowAsync(new MessageDialog("Прелистувачот не се отвори: " + ex.Message));
        }
    }

    // Самото претворање: Markdown во контроли.
    private void Render(ManualKind kind, string folder)
    {
        // Pipe tables are the only Markdig extension enabled, so other extended syntax parses as
        // plain Markdown.
        MarkdownPipeline pipeline = new MarkdownPipelineBuilder().UsePipeTables().Build();
        MarkdownDocument document = Markdown.Parse(UserManual.Source(kind), pipeline);
        // The heading counter is shared by reference through the whole recursion, so headings
        // nested inside lists or quotes also take the next section in order.
        int headings = 0;
        foreach (Block block in document)
        {
            Control? control = Block(block, folder, ref headings);
            // Blocks that Block does not support return null and are left out of the page.
            if (control is not null) _page.Children.Add(control);
        }
    }

    private Control? Block(Block block, string folder, ref int headings)
    {
        switch (block)
        {
            case HeadingBlock heading:
            {
                // Heading sizes are 32, 26 and 21 for levels 1 to 3, and 18 for any deeper level.
                int size = heading.Level switch { 1 => 32, 2 => 26, 3 => 21, _ => 18 };
                TextBlock text = Text(heading.Inline, folder, size, FontWeight.Bold, brush: Heading);
                Control mark = text;
                // Level 1 gets a thick orange underline and level 2 a thin top rule. Level 3 and
                // deeper get only a margin on the text itself.
                if (heading.Level == 1)
                    mark = new Border { BorderBrush = AvUi.Orange, BorderThickness = new Thickness(0, 0, 0, 4), Padding = new Thickness(0, 0, 0, 8), Margin = new Thickness(0, 14, 0, 8), Child = text };
                else if (heading.Level == 2)
                    mark = new Border { BorderBrush = AvUi.Line, BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(0, 6, 0, 0), Margin = new Thickness(0, 30, 0, 4), Child = text };
                else
                    text.Margin = new Thickness(0, 18, 0, 2);
                // Only levels 1 to 3 consume a section. Once the counter reaches Sections.Count,
                // further headings get no anchor and nothing is indexed out of range.
                if (heading.Level <= 3 && headings < _manual.Sections.Count)
                {
                    _anchors[_manual.Sections[headings].Id] = mark;
                    headings++;
                }
                return mark;
            }

            case ParagraphBlock paragraph:
                // A paragraph made only of images becomes a stack of pictures. A paragraph holding
                // any text gives null, and one holding only whitespace gives an empty list; both
                // are rendered as text.
                List<LinkInline>? images = OnlyImages(paragraph.Inline);
                if (images != null && images.Count > 0)
                {
                    StackPanel pictures = new() { Spacing = 6 };
                    foreach (LinkInline image in images) pictures.Children.Add(Picture(image, folder));
                    return pictures;
                }
                return Text(paragraph.Inline, folder, 17);

            case ListBlock list:
                StackPanel items = new() { Spacing = 4, Margin = new Thickness(6, 0, 0, 0) };
                // A null or non-numeric start falls back to 1; a list written from "3." counts 3,
                // 4, 5 and so on.
                int number = int.TryParse(list.OrderedStart, out int start) ? start : 1;
                foreach (ListItemBlock item in list.OfType<ListItemBlock>())
                {
                    Grid row = new() { ColumnDefinitions = new ColumnDefinitions("30,*") };
                    row.Children.Add(new TextBlock { Text = list.IsOrdered ? $"{number++}." : "•", FontSize = 17, Foreground = AvUi.Ink });
                    StackPanel content = new() { Spacing = 6 };
                    // Item content recurses with the same heading counter, so nested blocks keep
                    // the anchor pairing in order.
                    foreach (Block child in item)
                        if (Block(child, folder, ref headings) is { } childControl) content.Children.Add(childControl);
                    Grid.SetColumn(content, 1);
                    row.Children.Add(content);
                    items.Children.Add(row);
                }
                return items;

            case QuoteBlock quote:
                StackPanel inner = new() { Spacing = 6 };
                foreach (Block child in quote)
                    if (Block(child, folder, ref headings) is { } childControl) inner.Children.Add(childControl);
                return new Border { Background = AvUi.Brush("#FFF4EC"), BorderBrush = AvUi.Orange, BorderThickness = new Thickness(5, 0, 0, 0), Padding = new Thickness(16, 10), Margin = new Thickness(0, 6), Child = inner };

            case Table table:
                return TableGrid(table, folder);

            case ThematicBreakBlock:
                return new Border { Height = 1, Background = AvUi.Line, Margin = new Thickness(0, 10) };

            case CodeBlock code:
                return new Border { Background = Code, Padding = new Thickness(12, 8), CornerRadius = new CornerRadius(3), Child = new TextBlock { Text = code.Lines.ToString(), FontFamily = Mono, FontSize = 15, Foreground = AvUi.Ink, TextWrapping = TextWrapping.Wrap } };

            case HtmlBlock html:
                // HTML blocks show only their text: every tag is removed with a regex and the
                // result is trimmed.
                return new TextBlock { Text = Regex.Replace(html.Lines.ToString(), "<[^>]+>", string.Empty).Trim(), FontSize = 17, TextWrapping = TextWrapping.Wrap };

            default:
                return null;
        }
    }

    private static Grid TableGrid(Table table, string folder)
    {
        List<TableRow> rows = table.OfType<TableRow>().ToList();
        // The column count is the largest cell count of any row, and an empty table gets no
        // columns.
        int columns = rows.Count == 0 ? 0 : rows.Max(r => r.Count);
        Grid grid = new() { Margin = new Thickness(0, 6, 0, 10) };
        for (int c = 0; c < columns; c++)
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        for (int r = 0; r < rows.Count; r++)
        {
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            // A row with fewer cells than the column count leaves its trailing grid cells empty,
            // with no border drawn there.
            List<TableCell> cells = rows[r].OfType<TableCell>().ToList();
            for (int c = 0; c < cells.Count; c++)
            {
                StackPanel panel = new();
                foreach (ParagraphBlock paragraph in cells[c].OfType<ParagraphBlock>())
                    panel.Children.Add(Text(paragraph.Inline, folder, 16, rows[r].IsHeader ? FontWeight.Bold : FontWeight.Normal));
                Border cell = new()
                {
                    BorderBrush = AvUi.Brush("#D3DBE3"),
                    BorderThickness = new Thickness(c == 0 ? 1 : 0, r == 0 ? 1 : 0, 1, 1),
                    Background = rows[r].IsHeader ? Code : null,
                    Padding = new Thickness(10, 6),
                    Child = panel,
                };
                Grid.SetRow(cell, r);
                Grid.SetColumn(cell, c);
                grid.Children.Add(cell);
            }
        }
        return grid;
    }

    // Пасус во кој има само слики; меѓу нив се дозволени само празнини и прекини на редот.
    private static List<LinkInline>? OnlyImages(ContainerInline? inline)
    {
        // Null is returned so that the caller renders the paragraph as text.
        if (inline == null) return null;
        List<LinkInline> images = new();
        foreach (Markdig.Syntax.Inlines.Inline item in inline)
        {
            switch (item)
            {
                case LinkInline link when link.IsImage:
                    images.Add(link);
                    break;
                case LineBreakInline:
                    break;
                case LiteralInline literal when literal.Content.IsEmptyOrWhitespace():
                    break;
                default:
                    // Any other inline disqualifies the whole paragraph from being shown as
                    // pictures.
                    return null;
            }
        }
        return images;
    }

    private static Control Picture(LinkInline image, string folder)
    {
        // The image URL is resolved under folder, with '/' converted to the platform separator.
        string path = Path.Combine(folder, (image.Url ?? string.Empty).Replace('/', Path.DirectorySeparatorChar));
        try
        {
            // MaxWidth allows for the 1 px border on each side, so a small image is not stretched
            // past its natural width while Stretch.Uniform still shrinks larger ones.
            Bitmap bitmap = new(path);
            return new Border
            {
                BorderBrush = AvUi.Brush("#C9D2DC"), BorderThickness = new Thickness(1),
                HorizontalAlignment = HorizontalAlignment.Left, MaxWidth = bitmap.Size.Width + 2, Margin = new Thickness(0, 6, 0, 4),
                Child = new global::Avalonia.Controls.Image { Source = bitmap, Stretch = Stretch.Uniform },
            };
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Кога сликата не може да се вчита, се покажува нејзиниот опис.
            return new TextBlock { Text = string.Concat(image.Descendants<LiteralInline>().Select(l => l.Content.ToString())), FontSize = 15, Foreground = AvUi.Muted };
        }
    }

    private static TextBlock Text(ContainerInline? inline, string folder, double size, FontWeight weight = FontWeight.Normal, IBrush? brush = null)
    {
        // Line height is 1.5 times the font size; at 17 that gives 25.5.
        TextBlock block = new() { FontSize = size, FontWeight = weight, Foreground = brush ?? AvUi.Ink, TextWrapping = TextWrapping.Wrap, LineHeight = size * 1.5 };
        InlineCollection into = new();
        if (inline != null)
        {
            // The kbd flag starts false for each TextBlock and is shared by reference, so a <kbd>
            // tag affects the following sibling inlines until the matching </kbd>.
            bool key = false;
            Inlines(inline, into, false, false, false, ref key);
        }
        block.Inlines = into;
        return block;
    }

    private static void Inlines(ContainerInline container, InlineCollection into, bool bold, bool italic, bool link, ref bool key)
    {
        foreach (Markdig.Syntax.Inlines.Inline item in container)
        {
            switch (item)
            {
                case LiteralInline literal:
                    // Text inside kbd is forced bold and also gets the code background in Styled.
                    into.Add(Styled(literal.Content.ToString(), bold || key, italic, link, key)); break;
                case EmphasisInline emphasis:
                    // ** е задебелено, * е курзив.
                    Inlines(emphasis, into, bold || emphasis.DelimiterCount >= 2, italic || emphasis.DelimiterCount == 1, link, ref key);
                    break;
                case CodeInline code:
                    // Inline code keeps its monospace styling and ignores the bold, italic and
                    // link flags.
                    into.Add(new Run(code.Content) { FontFamily = Mono, Background = Code });
                    break;
                case LinkInline innerLink:
                    // Images inside running text are dropped; a link's children are rendered with
                    // the link flag set.
                    if (!innerLink.IsImage) Inlines(innerLink, into, bold, italic, true, ref key);
                    break;
                case LineBreakInline lineBreak:
                    // A hard break starts a new line, while a soft break becomes a single space.
                    into.Add(lineBreak.IsHard ? new LineBreak() : new Run(" "));
                    break;
                case HtmlInline html:
                    {
                        // Tags are matched in lowercase. kbd tags toggle the key flag and add a
                        // space as padding, <br> breaks the line, and all other tags are ignored.
                        string tag = html.Tag.ToLowerInvariant();
                        if (tag.StartsWith("<kbd", StringComparison.Ordinal)) { key = true; into.Add(new Run(" ")); }
                        else if (tag.StartsWith("</kbd", StringComparison.Ordinal)) { key = false; into.Add(new Run(" ")); }
                        else if (tag.StartsWith("<br", StringComparison.Ordinal)) into.Add(new LineBreak());
                        break;
                    }
                case HtmlEntityInline entity:
                    // An HTML entity is emitted as its decoded text.
                    into.Add(Styled(entity.Transcoded.ToString(), bold, italic, link, key));
                    break;
                // Any other container recurses with the flags unchanged.
                case ContainerInline other:
                    Inlines(other, into, bold, italic, link, ref key);
                    break;
            }
        }
    }

    // Врските се сини, курзивот без задебелување е пригушен, а копчињата добиваат позадина.
    private static Run Styled(string text, bool bold, bool italic, bool link, bool key)
    {
        // The link colour takes precedence over the muted italic colour; otherwise the run keeps
        // the TextBlock's foreground.
        Run run = new(text);
        if (bold) run.FontWeight = FontWeight.Bold;
        if (italic) run.FontStyle = FontStyle.Italic;
        if (link) run.Foreground = AvUi.Blue;
        else if (italic && !bold) run.Foreground = AvUi.Muted;
        if (key) run.Background = Code;
        return run;
    }
}
