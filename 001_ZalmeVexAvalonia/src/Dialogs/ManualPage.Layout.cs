using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Till;

namespace ZalmeVex.Avalonia.Dialogs;

// The manual's layout: the contents with a search on the left, the page on the right.
public sealed partial class ManualPage
{
    private ManualPage(ManualKind kind, PreparedManual prepared, string? startAt, bool allowBrowser)
        : base(1120)
    {
        _manual = prepared;
        Title = prepared.Sections.FirstOrDefault(s => s.Level == 1)?.Title ?? "Упатство";
        _page = new StackPanel { Spacing = 8, Margin = new Thickness(0, 0, 18, 0) };
        _pageScroll = new ScrollViewer { Content = _page, Height = 480 };
        _search.FontSize = 16;
        _search.Height = 44;
        _search.TextChanged += (_, _) => FillContents();

        var left = new DockPanel { Margin = new Thickness(0, 0, 14, 0) };
        DockPanel.SetDock(_search, Dock.Top);
        left.Children.Add(_search);
        left.Children.Add(new ScrollViewer { Content = _contents, Margin = new Thickness(0, 8, 0, 0) });
        var body = new Grid { ColumnDefinitions = new ColumnDefinitions("300,*"), Height = 480 };
        body.Children.Add(left);
        Grid.SetColumn(_pageScroll, 1);
        body.Children.Add(_pageScroll);
        Body = body;

        // Pictures sit beside the manual's page, so their paths are taken from its folder.
        Render(kind, Path.GetDirectoryName(prepared.PagePath) ?? string.Empty);
        FillContents();
        if (allowBrowser)
            AddButton("Отвори во прелистувач", OpenInBrowserAsync, TapKind.Normal, 260);
        // The jump waits for the first layout, because only then do the anchors have places.
        if (startAt is not null && prepared.Sections.FirstOrDefault(s => s.Title == startAt) is { } start)
            AttachedToVisualTree += (_, _) => Dispatcher.UIThread.Post(() => Select(start), DispatcherPriority.Background);
    }
}
