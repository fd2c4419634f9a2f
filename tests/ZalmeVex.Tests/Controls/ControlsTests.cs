using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Core.Ports;
using ZalmeVex.Till;

namespace ZalmeVex.Tests.Controls;

public sealed class ControlsTests
{
    private static Window Show(Control content, double width = 900, double height = 500)
    {
        var window = new Window { Width = width, Height = height, Content = content };
        window.Show();
        return window;
    }

    private static HashSet<uint> Colours(Window window)
    {
        using var frame = window.CaptureRenderedFrame()!;
        using var buffer = frame.Lock();
        var pixels = new int[buffer.RowBytes / 4 * buffer.Size.Height];
        System.Runtime.InteropServices.Marshal.Copy(buffer.Address, pixels, 0, pixels.Length);
        var rgba = buffer.Format == global::Avalonia.Platform.PixelFormat.Rgba8888;
        // Read as little-endian words: BGRA gives 0xRRGGBB, RGBA gives 0xBBGGRR.
        return [.. pixels.Select(p => rgba ? (uint)((p & 0xFF) << 16 | (p & 0xFF00) | (p >> 16 & 0xFF)) : (uint)p & 0xFFFFFF)];
    }

    private static uint Rgb(IBrush brush) => ((ISolidColorBrush)brush).Color.ToUInt32() & 0xFFFFFF;

    [AvaloniaFact]
    public void FloorPlan_DrawsEachTableInItsStateAndTapsTablesNotDecor()
    {
        TableState[] states = [TableState.Free, TableState.Mine, TableState.WaitingForPayment, TableState.OccupiedByOther, TableState.OnPhone];
        var items = states.Select((s, i) => new PlanItem
        {
            Id = Guid.NewGuid(), Name = (i + 1).ToString(), State = s, X = 0.15 + i * 0.17, Y = 0.5,
            Width = 0.12, Height = 0.12, Shape = i % 2 == 0 ? TableShape.Square : TableShape.Round,
            Badge = s == TableState.Free ? null : "1.250,00 · 35 мин", Alert = s == TableState.Mine ? FloorAlert.Red : FloorAlert.None,
        }).ToList();
        var wall = new PlanItem { Id = Guid.NewGuid(), Decor = FloorObjectKind.Shape, X = 0.5, Y = 0.15, Width = 0.9, Height = 0.05 };
        var plan = new FloorPlanView();
        plan.SetItems([wall, .. items]);
        var window = Show(plan);
        PlanItem? tapped = null;
        plan.TableTapped += t => tapped = t;

        var colours = Colours(window);
        foreach (var state in states.Skip(1))
            Assert.Contains(Rgb(FloorPlanView.Colour(state)), colours);
        Assert.Null(plan.ItemAt(new Point(450, 0.15 * 476 + 12)));
        var second = new Point(12 + items[1].X * 876, 12 + 0.5 * 476);
        Assert.Same(items[1], plan.ItemAt(second));
        window.MouseDown(second, MouseButton.Left);
        window.MouseUp(second, MouseButton.Left);
        Assert.Same(items[1], tapped);
    }

    [AvaloniaFact]
    public void BillPanel_ShowsLinesAndKeepsTheSelectionByIdAcrossUpdates()
    {
        BillLineView Line(string name, decimal quantity, bool isNew = false, bool cancelled = false) =>
            new(Guid.NewGuid(), name, quantity, 100, 100 * quantity, isNew, cancelled);
        var lines = new List<BillLineView> { Line("Кафе", 2), Line("Сок", 1, cancelled: true), Line("Пица", 1, isNew: true) };
        var panel = new BillPanel(withDiscount: true);
        var changes = 0;
        panel.SelectionChanged += () => changes++;
        Show(panel, 500, 600);

        panel.SetLines(lines, 300, 250);
        panel.Select(lines[1].Id);
        panel.MoveSelection(1);
        Assert.Equal("Пица", panel.SelectedLine?.Name);
        panel.MoveSelection(5);
        Assert.Equal("Пица", panel.SelectedLine?.Name);
        // The bill read again: the same line, a new object, stays picked; once gone, nothing is.
        panel.SetLines([lines[0], lines[2] with { Quantity = 2, Amount = 200 }], 400);
        Assert.Equal(2, panel.SelectedLine?.Quantity);
        panel.SetLines([lines[0]], 200);
        Assert.Null(panel.SelectedLine);
        Assert.Equal(4, changes);
        var texts = panel.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        Assert.Contains("Кафе", texts);
        Assert.Contains(Ui.Money(200), texts);
    }

    [AvaloniaFact]
    public void TouchKeyboard_TypesAtTheCaretOverTheSelection()
    {
        var box = new TextBox { Text = "маса", MaxLength = 6 };
        var keyboard = new TouchKeyboard { Target = box };
        var hidden = false;
        keyboard.Hidden += () => hidden = true;
        Show(new StackPanel { Children = { box, keyboard } });
        void Press(string label) => keyboard.GetVisualDescendants().OfType<Tap>().First(t => t.Label == label).Fire();

        box.CaretIndex = 0;
        Press("⇧");
        Press("Н");
        Press("а");
        Assert.Equal("Намаса", box.Text);
        Press("1");
        Assert.Equal("Намаса", box.Text);
        box.SelectionStart = 2;
        box.SelectionEnd = 6;
        Press("⌫");
        Press("ABC");
        Press("q");
        Assert.Equal("Наq", box.Text);
        Press("Сокриј");
        Assert.True(hidden);
    }

    [AvaloniaFact]
    public void TopBar_ShowsTheUserTheClockAndTheMarks()
    {
        var bar = new TopBar { Now = () => new DateTime(2027, 3, 8, 9, 5, 0) };
        var manual = 0;
        bar.ManualRequested += () => manual++;
        Show(bar, 1366, 68);
        bar.Show("Маси", "Марко");
        bar.Training = true;
        bar.ShowStratus(bars: true, training: false, tickets: 3);
        bar.ShowNotice("Допрете ја масата");
        Dispatcher();

        var texts = bar.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text).ToList();
        Assert.Contains("Марко", texts);
        Assert.Contains("09:05", texts);
        Assert.Contains("ОБУКА", texts);
        Assert.Contains("▮▮▮ Stratus  ↑3", texts);
        bar.GetVisualDescendants().OfType<Tap>().First(t => t.Label == "?").Fire();
        Assert.Equal(1, manual);
    }

    private static void Dispatcher() => global::Avalonia.Threading.Dispatcher.UIThread.RunJobs();
}
