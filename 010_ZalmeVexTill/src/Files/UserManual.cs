using System.Text;
using Markdig;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using ZalmeVex.Data;

namespace ZalmeVex.Till;

/// <summary>Which of the two texts that ship with the till.</summary>
public enum ManualKind
{
    /// <summary>The user manual (F1).</summary>
    User,

    /// <summary>The quick start a new till opens with.</summary>
    QuickStart,
}

/// <summary>A heading of the manual (levels 1 to 3, in the order of the text) and the words under it.</summary>
public sealed record ManualSection(string Id, int Level, string Title, string Text);

/// <summary>The manual ready to show: its headings, and the page written for a browser.</summary>
public sealed record PreparedManual(string PagePath, IReadOnlyList<ManualSection> Sections);

/// <summary>
/// The manual that ships with the till, in Markdown: its text, its headings to jump to and search,
/// and a page of it for the browser, written into the till's folder.
/// </summary>
public static class UserManual
{
    private static MarkdownPipeline Pipeline { get; } = new MarkdownPipelineBuilder().UsePipeTables().Build();

    /// <summary>The manual's Markdown.</summary>
    public static string Source(ManualKind kind)
    {
        var name = kind == ManualKind.QuickStart ? "quickstart.md" : "user.md";
        using var stream = typeof(UserManual).Assembly.GetManifestResourceStream("ZalmeVex.Till.Manual." + name)
            ?? throw new InvalidOperationException("Упатството не е вградено во оваа каса.");
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    /// <summary>Reads the manual's headings and writes its page (manual/&lt;kind&gt;.html under the till's folder).</summary>
    public static PreparedManual Prepare(ManualKind kind)
    {
        var source = Source(kind);
        var document = Markdown.Parse(source, Pipeline);
        var sections = new List<ManualSection>();
        var ids = new HashSet<string>(StringComparer.Ordinal);
        var headings = document.Descendants<HeadingBlock>().Where(h => h.Level <= 3).ToList();
        for (var i = 0; i < headings.Count; i++)
        {
            var heading = headings[i];
            var title = Plain(heading.Inline);
            var end = i + 1 < headings.Count ? headings[i + 1].Span.Start : source.Length;
            var start = Math.Min(heading.Span.End + 1, end);
            var id = Slug(title);
            for (var n = 2; !ids.Add(id); n++) id = Slug(title) + "-" + n;
            sections.Add(new ManualSection(id, heading.Level, title, source[start..end].Trim()));
        }
        var folder = Path.Combine(AppPaths.Root, "manual");
        Directory.CreateDirectory(folder);
        var page = Path.Combine(folder, (kind == ManualKind.QuickStart ? "quickstart" : "manual") + ".html");
        File.WriteAllText(page, "<!DOCTYPE html><html lang=\"mk\"><head><meta charset=\"utf-8\"><title>"
            + (sections.FirstOrDefault()?.Title ?? "Упатство") + "</title></head><body>"
            + Markdown.ToHtml(source, Pipeline) + "</body></html>", Encoding.UTF8);
        return new PreparedManual(page, sections);
    }

    /// <summary>Whether every word of <paramref name="query"/> is in the section's title or text; a blank query matches all.</summary>
    public static bool Matches(ManualSection section, string query)
    {
        ArgumentNullException.ThrowIfNull(section);
        var words = (query ?? string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        return words.All(w => section.Title.Contains(w, StringComparison.CurrentCultureIgnoreCase)
            || section.Text.Contains(w, StringComparison.CurrentCultureIgnoreCase));
    }

    private static string Plain(ContainerInline? inline)
    {
        var text = new StringBuilder();
        foreach (var item in inline?.Descendants<LiteralInline>() ?? []) text.Append(item.Content.ToString());
        return text.ToString().Trim();
    }

    private static string Slug(string title)
    {
        var slug = new string([.. title.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '-')]).Trim('-');
        return slug.Length == 0 ? "section" : slug;
    }
}
