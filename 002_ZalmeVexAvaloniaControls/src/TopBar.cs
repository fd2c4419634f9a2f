using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace ZalmeVex.Avalonia.Controls;

/// <summary>
/// The bar along the top of the till: the mark, the screen's title and the user on the left;
/// a notice in the middle; the till's status, the links it keeps, the clock and the manual's
/// "?" on the right.
/// </summary>
public sealed class TopBar : Border
{
    private readonly TextBlock _title = Ui.Text(string.Empty, 20, Ui.White, FontWeight.Bold);
    private readonly TextBlock _user = Ui.Text(string.Empty, 16, Ui.Soft);
    private readonly TextBlock _notice = Ui.Text(string.Empty, 15, Ui.Brush("#FFD54F"), FontWeight.Bold);
    private readonly TextBlock _status = Ui.Text(string.Empty, 13, Ui.Soft);
    private readonly TextBlock _device = Ui.Text(string.Empty, 13, Ui.Soft);
    private readonly TextBlock _link = Ui.Text(string.Empty, 13, Ui.Soft);
    private readonly TextBlock _stratus = Ui.Text(string.Empty, 13, Ui.Soft);
    private readonly TextBlock _marks = Ui.Text(string.Empty, 13, Ui.Orange, FontWeight.Bold);
    private readonly TextBlock _clock = Ui.Text(string.Empty, 22, Ui.White, FontWeight.Bold);
    private readonly Tap _refresh = new("⟳", kind: TapKind.Quiet, fontSize: 15) { Height = 40, MinWidth = 48, IsVisible = false };
    private readonly Tap _manual = new("?", kind: TapKind.Quiet, fontSize: 20) { Width = 44, Height = 40 };
    private readonly DispatcherTimer _tick;
    private bool _training, _testing, _stratusTraining;

    /// <summary>The bar asks for the manual of the screen showing.</summary>
    public event Action? ManualRequested;

    /// <summary>The bar asks for a sync now.</summary>
    public event Action? RefreshRequested;

    /// <summary>The clock the bar shows.</summary>
    public Func<DateTime> Now { get; set; } = () => DateTime.Now;

    /// <summary>Whether the till's clock can be trusted; an untrusted one shows red.</summary>
    public Func<bool> Trusted { get; set; } = () => true;

    /// <summary>The training copy of the till is running.</summary>
    public bool Training { get => _training; set { _training = value; ShowMarks(); } }

    /// <summary>The till talks to the test back office.</summary>
    public bool Testing { get => _testing; set { _testing = value; ShowMarks(); } }

    public TopBar()
    {
        Background = Ui.Dark;
        Height = 68;
        Padding = new Thickness(14, 0);
        _refresh.Click += (_, _) => RefreshRequested?.Invoke();
        _manual.Click += (_, _) => ManualRequested?.Invoke();

        var left = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16, VerticalAlignment = VerticalAlignment.Center };
        left.Children.Add(new BrandMark { VerticalAlignment = VerticalAlignment.Center });
        left.Children.Add(new StackPanel { VerticalAlignment = VerticalAlignment.Center, Children = { _title, _user } });

        var status = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Children = { _status, _device } };
        var links = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Children = { _link, _stratus } };
        var right = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14, VerticalAlignment = VerticalAlignment.Center };
        right.Children.Add(_marks);
        right.Children.Add(status);
        right.Children.Add(links);
        right.Children.Add(_refresh);
        right.Children.Add(_clock);
        right.Children.Add(_manual);

        _notice.HorizontalAlignment = HorizontalAlignment.Center;
        _notice.TextTrimming = TextTrimming.CharacterEllipsis;
        _notice.Margin = new Thickness(16, 0);
        var dock = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(left, Dock.Left);
        DockPanel.SetDock(right, Dock.Right);
        dock.Children.Add(left);
        dock.Children.Add(right);
        dock.Children.Add(_notice);
        Child = dock;

        // The clock runs only while the bar is on screen.
        _tick = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background, (_, _) => ShowClock());
        AttachedToVisualTree += (_, _) => { ShowClock(); _tick.Start(); };
        DetachedFromVisualTree += (_, _) => _tick.Stop();
        ShowClock();
    }

    /// <summary>The screen's title and who is logged in.</summary>
    public void Show(string title, string user)
    {
        _title.Text = title;
        _user.Text = user;
        _user.IsVisible = !string.IsNullOrEmpty(user);
    }

    /// <summary>The till's own two status lines: which till it is, and its fiscal device.</summary>
    public void ShowStatus(string till, string device)
    {
        _status.Text = till;
        _device.Text = device;
    }

    /// <summary>A passing word in the middle of the bar; null clears it.</summary>
    public void ShowNotice(string? text)
    {
        _notice.Text = text ?? string.Empty;
        _notice.IsVisible = !string.IsNullOrEmpty(text);
    }

    /// <summary>The link to the main till, green while it answers.</summary>
    public void ShowLink(string text, bool online)
    {
        _link.Text = (online ? "● " : "○ ") + text;
        _link.Foreground = online ? Ui.Brush("#66BB6A") : Ui.Red;
    }

    /// <summary>The pulse tunnel: up (green), down (red) or neither; busy while it connects.</summary>
    public void ShowPulse(bool? up, bool busy, string text)
    {
        _link.Text = (busy ? "… " : up == true ? "● " : "○ ") + text;
        _link.Foreground = up switch { true when !busy => Ui.Brush("#66BB6A"), false => Ui.Red, _ => Ui.Soft };
    }

    /// <summary>The back office: its signal bars lit or not, the training mark, and the tickets
    /// still waiting to go up.</summary>
    public void ShowStratus(bool bars, bool training, int tickets)
    {
        _stratusTraining = training;
        _stratus.Text = (bars ? "▮▮▮ Stratus" : "▯▯▯ Stratus") + (tickets > 0 ? $"  ↑{tickets}" : string.Empty);
        _stratus.Foreground = bars ? Ui.Brush("#66BB6A") : Ui.Soft;
        ShowMarks();
    }

    /// <summary>The sync button: shown or not, a tick when the last pull is done, when it was,
    /// and red when the last one failed.</summary>
    public void ShowRefresh(bool visible, bool done, DateTime? when, bool offline)
    {
        _refresh.IsVisible = visible;
        _refresh.Label = "⟳" + (done ? " ✓" : string.Empty)
            + (when is { } at ? " " + at.ToString("HH:mm", CultureInfo.InvariantCulture) : string.Empty);
        _refresh.Kind = offline ? TapKind.Danger : TapKind.Quiet;
    }

    private void ShowMarks()
    {
        var marks = new List<string>();
        if (_training || _stratusTraining) marks.Add("ОБУКА");
        if (_testing) marks.Add("ТЕСТ");
        _marks.Text = string.Join(" · ", marks);
        _marks.IsVisible = marks.Count > 0;
    }

    private void ShowClock()
    {
        _clock.Text = Now().ToString("HH:mm", CultureInfo.InvariantCulture);
        _clock.Foreground = Trusted() ? Ui.White : Ui.Red;
    }
}
