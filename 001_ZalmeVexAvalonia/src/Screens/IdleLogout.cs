/*
 * Logs a staff member out after a stretch with no keypress, pointer press, wheel turn or real
 * pointer movement in a window, using an IdleClock that is polled once a second. Each input
 * handler calls the clock's Touched, and the dispatcher timer calls Check, which runs the logout
 * callback only while started and only when the clock's Check returns true. The timeout and the
 * may-log-out rule are passed in as functions rather than fixed values. Dispose detaches the
 * window handlers and the static MasterMaskLayer.Lifted subscription.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Avalonia.Dialogs;
using ZalmeVex.Data;
using ZalmeVex.Till;

namespace ZalmeVex.Avalonia.Screens;

/// <summary>
/// Logs the staff member out once the window has seen no keyboard or pointer activity for the terminal's timeout.
/// </summary>
public sealed class IdleLogout : IDisposable
{
    private readonly Window _window;
    private readonly IdleClock _clock;
    private readonly Action _logOut;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Last pointer position that counted as activity; it is null until the first move, so the
    /// first move always counts.
    /// </summary>
    private Point? _lastMouse;
    private bool _running;

    public IdleLogout(Window window, Func<TimeSpan> timeout, Func<bool> mayLogOut, Action logOut)
    {
        _window = window;
        _logOut = logOut;
        _clock = new IdleClock(timeout, null) { MayLogOut = mayLogOut };

        // Tunnel routing with handledEventsToo set lets the window see input before child controls
        // do, even when a child marks it handled, so any tap in the window resets the idle count.
        window.AddHandler(InputElement.KeyDownEvent, Touched, RoutingStrategies.Tunnel, true);
        window.AddHandler(InputElement.PointerPressedEvent, Touched, RoutingStrategies.Tunnel, true);
        window.AddHandler(InputElement.PointerWheelChangedEvent, Touched, RoutingStrategies.Tunnel, true);
        window.AddHandler(InputElement.PointerMovedEvent, Moved, RoutingStrategies.Tunnel, true);

        _timer = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background, (_, _) => Check());
        MasterMaskLayer.Lifted += Reset;
    }

    public static IdleLogout Attach(Window window, IServiceProvider services, Func<object> screen, Action logOut)
    {
        ArgumentNullException.ThrowIfNull(services);
        var terminal = services.GetRequiredService<TerminalSettings>();

        // Logout is allowed only when a screen is showing, it is not the login screen, and no
        // dialog is open; the timeout is re-read from the terminal settings on every call.
        return new IdleLogout(
            window,
            () => terminal.AutoLogout,
            () => screen() is not (null or LoginScreen) && DialogLayer.Current is not { IsOpen: true },
            logOut);
    }

    public void Start()
    {
        // Touching the clock before starting keeps an old idle span from logging out on the first
        // tick.
        _clock.Touched();
        _running = true;
        _timer.Start();
    }

    public void Stop()
    {
        // Clearing the flag means that any tick still arriving after Stop does nothing.
        _running = false;
        _timer.Stop();
    }

    public void Reset() => _clock.Touched();

    private void Touched(object sender, RoutedEventArgs e) => _clock.Touched();

    private void Moved(object sender, PointerEventArgs e)
    {
        var position = e.GetPosition(_window);
        // Moves of under one pixel from the last counted point are ignored; for example, (10,10)
        // to (10.5,10.5) is about 0.71. The stored point is not updated then, so slow drift counts
        // once it adds up to a pixel.
        if (_lastMouse is { } last && Point.Distance(last, position) < 1)
        {
            return;
        }

        _lastMouse = position;
        _clock.Touched();
    }

    private void Check()
    {
        if (_running && _clock.Check())
        {
            _logOut();
        }
    }

    public void Dispose()
    {
        Stop();
        MasterMaskLayer.Lifted -= Reset;
        _window.RemoveHandler(InputElement.KeyDownEvent, Touched);
        _window.RemoveHandler(InputElement.PointerPressedEvent, Touched);
        _window.RemoveHandler(InputElement.PointerWheelChangedEvent, Touched);
        _window.RemoveHandler(InputElement.PointerMovedEvent, Moved);
    }
}
