using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using ZalmeVex.Till;

namespace ZalmeVex.Avalonia.Controls;

/// <summary>
/// The open bills along the top of the sales screen, one tile each with its total.
/// </summary>
public sealed class BillTabs : Border
{
    private readonly StackPanel _strip;
    private readonly Dictionary<Guid, (Tap Tap, string Title)> _tabs;

    /// <summary>
    /// Shown even while only one bill exists.
    /// </summary>
    public bool ShowSingle { get; set; }

    /// <summary>Raised with the bill the cashier asked for; switching is theirs.</summary>
    public event Action<Guid>? BillChosen;

    public BillTabs()
    {
        _strip = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new(6) };
        _tabs = [];

        Child = new ScrollViewer
        {
            Content = _strip,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
    }

    /// <summary>A strip that raises <paramref name="chosen"/> with the bill asked for.</summary>
    /// <param name="chosen">The owner's switch to that bill.</param>
    /// <param name="toast">The owner's toast; the strip has no word of its own for the cashier, so it is not kept.</param>
    public BillTabs(Action<Guid> chosen, Action<object, string>? toast = null) : this()
    {
        ArgumentNullException.ThrowIfNull(chosen);
        BillChosen += chosen;
    }

    /// <summary>Lays out the open bills, the current one marked.</summary>
    public void Show(IReadOnlyList<BillTab> tabs)
    {
        // A null list throws here; an empty one clears the strip and hides it, since zero bills
        // never beats the threshold.
        ArgumentNullException.ThrowIfNull(tabs);

        // Both the tiles and the lookup are rebuilt from scratch, so a bill missing from this call
        // stops getting total updates.
        _strip.Children.Clear();
        _tabs.Clear();

        // A lone bill needs no tabs, so the strip stays out of the way until there
        // is more than one to choose between.
        IsVisible = tabs.Count > (ShowSingle ? 0 : 1);

        foreach (var bill in tabs)
        {
            // Only the current bill gets the secondary look, so the cashier can tell at a glance
            // which one is open.
            var tap = new Tap(Caption(bill.Title, bill.Total), null, bill.IsCurrent ? TapKind.Secondary : TapKind.Undecided, null, 15)
            {
                Width = 200,
                Height = 54
            };

            // Copied into a local so each click handler captures its own bill rather than the loop
            // variable.
            var id = bill.DocumentId;
            // The current bill's tile has no click handler, so tapping it raises nothing.
            if (!bill.IsCurrent)
            {
                tap.Click += (_, _) => BillChosen?.Invoke(id);
            }

            _strip.Children.Add(tap);
            // A repeated document id overwrites the earlier entry, so only the last tile with that
            // id follows later totals.
            _tabs[id] = (tap, bill.Title);
        }
    }

    /// <summary>Keeps one tile's figure up as its bill gains a line.</summary>
    public void UpdateTotal(Guid documentId, decimal total)
    {
        // An id not shown in the last call is ignored rather than added.
        if (_tabs.TryGetValue(documentId, out var tab))
        {
            tab.Tap.Label = Caption(tab.Title, total);
        }
    }

    /// <summary>
    /// A bill titled "Table 4" with 12.5 reads "Table 4 · " followed by the money text of 12.5.
    /// </summary>
    private static string Caption(string title, decimal total) =>
        $"{title} · {ZalmeVex.Core.Domain.MoneyText.Format(total)}";
}
