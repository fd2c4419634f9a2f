using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Threading;

namespace ZalmeVex.Avalonia.Controls;

/// <summary>How a tile is dressed.</summary>
public enum TapKind
{
    /// <summary>Plain face, 1 px line.</summary>
    Normal,
    /// <summary>Blue face, white text.</summary>
    Primary,
    /// <summary>Green face, white text.</summary>
    Pay,
    /// <summary>White face, red line, red text.</summary>
    Danger,
    /// <summary>The caller's colour, blue if none is given.</summary>
    Colour,
    /// <summary>White card with a 1 px line.</summary>
    Card,
    /// <summary>Dark face, white text.</summary>
    Dark,
    /// <summary>Translucent dark face, no line.</summary>
    Quiet,
    /// <summary>Orange face, white text.</summary>
    Warning,
    // The screens' other words for the same looks.
    Neutral = Normal, Secondary = Normal, Plain = Normal, Default = Normal, Button = Normal, Cancel = Normal,
    Back = Normal, Standard = Normal, Press = Normal, Toolbar = Normal,
    Action = Primary, Accent = Primary, Selected = Primary, Ok = Primary, Confirm = Primary, Go = Primary,
    Do = Primary, Execute = Primary, Command = Primary, Create = Primary, Info = Primary, Tool = Primary,
    Paid = Pay, Good = Pay, Success = Pay, Positive = Pay, Green = Pay,
    Bad = Danger, Destructive = Danger,
    Tinted = Colour, Palette = Colour, Group = Colour,
    Product = Card, Undecided = Card, Outline = Card, Hero = Card,
    Supervisor = Dark, Inverse = Card,
    Ghost = Quiet, Mute = Quiet
}

/// <summary>
/// One button. 6 px radius, 1 px line, overlay that shades by 7% on hover.
/// A long press or right-click raises <see cref="Held"/> when it is wired.
/// </summary>
public sealed class Tap : Border
{
    readonly Grid _grid;                  // label or content, then the shade
    readonly Border _shade;
    readonly TextBlock _label;
    readonly Border _badge;              // the key-code pill
    bool _down, _heldFired;
    IDisposable? _hold;
    bool _enabled = true;
    IBrush? _colour;
    TapKind _kind;

    /// <summary>Fires on a release inside the tile, unless the hold already fired.</summary>
    public event EventHandler? Click;

    /// <summary>Fires after the hold delay or on a right-click.</summary>
    public event EventHandler? Held;

    /// <summary>The common case: a text label and optional key code (<paramref name="hint"/> is
    /// another word for it, <paramref name="labelSize"/> for the font size).</summary>
    public Tap(string text, string? key = null, TapKind kind = TapKind.Normal,
               IBrush? colour = null, double fontSize = 16, double radius = 6, string? hint = null,
               double? labelSize = null)
        : this((Control?)null, kind, colour)
    {
        key ??= hint;
        CornerRadius = new CornerRadius(radius);
        _label = new TextBlock
        {
            Text = text, FontSize = labelSize ?? fontSize, FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap,
            // A key-code pill on the left takes a slice of the tile; the left
            // margin keeps the label clear of it.
            Margin = new Thickness(key is null ? 6 : 16 + 6.6 * key.Length, 0, 4, 0)
        };
        // The label goes in front of the shade that the base constructor has already added.
        _grid.Children.Insert(0, _label);

        if (key is not null)
        {
            // The key-code pill, at the left edge.
            _badge = new Border
            {
                CornerRadius = new CornerRadius(3), Padding = new Thickness(6, 1),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0),
                Child = new TextBlock { Text = key, FontSize = 12 }
            };
            // Index 1 puts the pill above the label but under the shade.
            _grid.Children.Insert(1, _badge);
        }
        Kind = kind;
    }

    /// <summary>A caller's own content in the tile.</summary>
    public Tap(Control? content, TapKind kind = TapKind.Card, IBrush? colour = null)
    {
        _grid = new Grid();
        _colour = colour;
        CornerRadius = new CornerRadius(6);
        BorderThickness = new Thickness(1);
        Cursor = new Cursor(StandardCursorType.Hand);
        ClipToBounds = true;
        RenderTransformOrigin = RelativePoint.Center;
        // Sets an explicit starting scale so the 90 ms transform transition has a value to animate
        // from on the first press.
        RenderTransform = TransformOperations.Parse("scale(1)");
        Transitions = [new TransformOperationsTransition { Property = RenderTransformProperty, Duration = TimeSpan.FromMilliseconds(90) }];

        _shade = new Border
        {
            Opacity = 0, IsHitTestVisible = false,
            Transitions = [new DoubleTransition { Property = OpacityProperty, Duration = TimeSpan.FromMilliseconds(120) }]
        };
        if (content is not null) _grid.Children.Add(content);
        _grid.Children.Add(_shade);
        Child = _grid;
        Kind = kind;
    }

    /// <summary>Dress the tile.</summary>
    public TapKind Kind
    {
        get => _kind;
        set
        {
            _kind = value;
            var (face, line, ink) = value switch
            {
                TapKind.Primary => ((IBrush)Ui.Blue, (IBrush)Ui.Blue, (IBrush)Ui.White),
                TapKind.Pay => (Ui.Green, Ui.Green, Ui.White),
                TapKind.Danger => (Ui.White, Ui.Red, Ui.Red),
                TapKind.Colour => (_colour ?? Ui.Blue, _colour ?? Ui.Blue, Ui.White),
                TapKind.Card => (Ui.White, Ui.Line, Ui.Ink),
                TapKind.Dark => (Ui.Dark, Ui.Dark, Ui.White),
                TapKind.Quiet => (Ui.Brush("#C8263140"), (IBrush)Brushes.Transparent, Ui.Brush("#A6ABB1")),
                TapKind.Warning => (_colour ?? Ui.Orange, _colour ?? Ui.Orange, Ui.White),
                _ => (Ui.Face, Ui.Line, Ui.Ink)
            };
            // On coloured faces the shade lightens; on pale ones it darkens.
            var warm = value is TapKind.Primary or TapKind.Pay or TapKind.Colour or TapKind.Dark or TapKind.Warning;
            (Background, BorderBrush) = (face, line);
            _shade.Background = warm ? Brushes.White : Brushes.Black;
            // Only the text constructor sets _label and _badge. These checks let the setter run
            // from the base constructor, which runs before they are assigned.
            if (_label is not null) _label.Foreground = ink;
            if (_badge is not null)
            {
                _badge.Background = warm ? new SolidColorBrush(Color.FromArgb(70, 0, 0, 0)) : Ui.Brush("#E3E8EE");
                ((TextBlock)_badge.Child!).Foreground = warm ? Ui.White : Ui.Muted;
            }
        }
    }

    /// <summary>Swaps the content and dress without rebuilding the tile.</summary>
    public void Reshape(Control content, TapKind kind, IBrush? colour)
    {
        ArgumentNullException.ThrowIfNull(content);
        // The content placed by an earlier call is at index 0; the label of a text tile stays.
        // For content tiles the old content is at index 0 unless only the shade is left.
        if (_grid.Children.Count > 0 && !ReferenceEquals(_grid.Children[0], _shade) && !ReferenceEquals(_grid.Children[0], _label))
            _grid.Children.RemoveAt(0);
        // Index 0 keeps the new content under the shade, which must stay last to draw on top.
        _grid.Children.Insert(0, content);
        _colour = colour;
        Kind = kind;
    }

    public string Label { get => _label?.Text ?? ""; set { if (_label is not null) _label.Text = value; } }

    /// <summary>
    /// A disabled tile is drawn at half opacity. Presses, hover shading and Fire all do nothing
    /// while it is disabled.
    /// </summary>
    public bool Enabled { get => _enabled; set { _enabled = value; Opacity = value ? 1 : 0.5; } }

    /// <summary>Simulate a tap (the keyboard shortcut behind a key code).</summary>
    public void Fire() { if (_enabled) Click?.Invoke(this, EventArgs.Empty); }

    protected override void OnPointerEntered(PointerEventArgs e)
    {
        base.OnPointerEntered(e);
        // Shade opacity is 0.07 on hover and 0.16 while pressed.
        if (_enabled) _shade.Opacity = 0.07;
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        _shade.Opacity = 0;
        // Leaving the tile undoes the shrink but keeps _down, so going back in and releasing can
        // still click.
        Press(false);
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (!_enabled) return;
        // A right-click counts as a hold only when Held has a handler. Otherwise it falls through
        // and acts as an ordinary press.
        if (Held is not null && e.GetCurrentPoint(this).Properties.IsRightButtonPressed)
        {
            // Right-click runs the held action straight away.
            e.Handled = true;
            Held(this, EventArgs.Empty);
            return;
        }
        _down = true;
        _heldFired = false;
        // Capture keeps the release and capture-loss events coming here after the pointer leaves
        // the tile.
        e.Pointer.Capture(this);
        _shade.Opacity = 0.16;
        Press(true);
        e.Handled = true;
        if (Held is not null)
        {
            // Drops any earlier hold timer so that only one is ever pending.
            _hold?.Dispose();
            _hold = DispatcherTimer.RunOnce(() =>
            {
                // Runs only if the press is still down after 450 ms. Setting _heldFired here stops
                // the later release from also raising Click, and the tile is released and unshaded
                // before Held runs.
                if (_down) { _heldFired = true; Press(false); _shade.Opacity = 0; Held?.Invoke(this, EventArgs.Empty); }
            }, TimeSpan.FromMilliseconds(450));
        }
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        // A release with no matching press is ignored. This covers right-clicks that went to Held
        // and presses made while the tile was disabled.
        if (!_down) return;
        _down = false;
        _hold?.Dispose();
        e.Pointer.Capture(null);
        Press(false);
        var over = e.GetPosition(this);
        _shade.Opacity = 0;
        // Click fires only when the pointer is let go inside the tile. Capture sends the release
        // here even if the pointer has left, so a drag off the tile cancels the tap.
        if (!_heldFired && new Rect(Bounds.Size).Contains(over))
            Click?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        Let();
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        Let();
    }

    /// <summary>
    /// Cancels a press with no Click and no Held, for when capture is lost or the tile leaves the
    /// tree. It does nothing if no press is in progress.
    /// </summary>
    void Let()
    {
        if (!_down) return;
        _down = false;
        // Stops a pending hold timer from firing on a tile that is no longer pressed.
        _hold?.Dispose();
        _hold = null;
        Press(false);
        _shade.Opacity = 0;
    }

    void Press(bool down) =>
        RenderTransform = TransformOperations.Parse(down ? "scale(0.96)" : "scale(1)");
}

/// <summary>Screens (or their buttons) that answer key codes implement this.</summary>
public interface IKeyed
{
    /// <summary>Handles a key. Returns true if the key meant something here.</summary>
    bool OnKey(Key key, KeyModifiers modifiers = KeyModifiers.None);
}
