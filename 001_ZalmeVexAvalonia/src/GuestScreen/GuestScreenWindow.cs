using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform;

namespace ZalmeVex.Avalonia.GuestScreen;

/// <summary>
/// A borderless window filling one whole monitor — where a second screen is the aim.  The
/// position and the size are computed from <see cref="Screen.Bounds"/> — physical pixels —
/// and handed back in logical pixels.
///
/// It never takes focus or shows in the taskbar: the cashier's own screen keeps the keyboard.
/// Not a single pixel here is clickable.
/// </summary>
public sealed class GuestScreenWindow : Window
{
    public GuestScreenView View { get; }

    public GuestScreenWindow(GuestScreenView view, Screen screen)
    {
        ArgumentNullException.ThrowIfNull(screen);
        View = view;
        Title = "galreRo — екран за гостинот";
        WindowDecorations = WindowDecorations.None;
        ShowInTaskbar = false;
        // Opening the window does not take focus from the cashier's screen.
        ShowActivated = false;
        CanResize = false;
        Focusable = false;
        Background = Brushes.Black;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Position = screen.Bounds.Position;
        // Bounds are in physical pixels; dividing by Scaling gives the logical size the window
        // expects, e.g. 3840 px at 2.0 gives 1920.
        Width = screen.Bounds.Width / screen.Scaling;
        Height = screen.Bounds.Height / screen.Scaling;
        // The view takes no input, so touches on the guest side can never reach it.
        view.IsHitTestVisible = false;
        Content = view;
    }
}
