using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ZalmeVex.Avalonia.Controls;

/// <summary>
/// The guest pick strip: "Заедничка" plus one button per guest number, a "+" to take the
/// next number, and the "Стави на гостин" press beside them.
/// </summary>
public sealed class GuestStrip : DockPanel
{
    public event Action<int?>? GuestChosen;
    public event Action? GuestAdded;
    public event Action? AssignRequested;

    private readonly WrapPanel _buttons = new() { Orientation = Orientation.Horizontal, ItemSpacing = 8, LineSpacing = 8 };
    private readonly Tap _assign = new("Стави на гостин") { Width = 170, Height = 40 };

    public GuestStrip()
    {
        Margin = new(8);
        LastChildFill = true;

        _assign.Margin = new(8, 0, 0, 0);
        _assign.VerticalAlignment = VerticalAlignment.Top;
        // Click only raises the event; the owner decides which lines go to which guest.
        _assign.Click += (_, _) => this.AssignRequested?.Invoke();
        // Docked right and added before the wrap panel, so LastChildFill gives the guest buttons
        // all remaining width.
        SetDock(_assign, Dock.Right);
        Children.Add(_assign);
        Children.Add(_buttons);
    }

    /// <summary>Shows the given guests and marks the one in effect; the assign button is
    /// enabled only when assigning is possible and changes are allowed.</summary>
    public void ShowGuests(IReadOnlyList<int> guests, int? current, bool canAssign, bool mayChange = true)
    {
        ArgumentNullException.ThrowIfNull(guests);
        // Rebuilt from scratch on each call, so handlers from earlier buttons never linger.
        _buttons.Children.Clear();
        // The shared button stands for "no guest" and is marked when current is null.
        _buttons.Children.Add(Button("Заедничка", current is null, 120, mayChange,
            () => this.GuestChosen?.Invoke(null)));
        foreach (var guest in guests)
        {
            // Each lambda captures its own loop variable, so every button reports its guest
            // number; duplicates in the list give duplicate buttons.
            _buttons.Children.Add(Button(
                guest.ToString(CultureInfo.InvariantCulture), current == guest, 50, mayChange,
                () => this.GuestChosen?.Invoke(guest)));
        }
        _buttons.Children.Add(Button("+", false, 50, mayChange, () => this.GuestAdded?.Invoke()));
        // With mayChange false, every button including "+" and assign is disabled.
        _assign.Enabled = canAssign && mayChange;
    }

    private static Tap Button(string text, bool chosen, double width, bool enabled, Action click)
    {
        var button = new Tap(text, kind: chosen ? TapKind.Selected : TapKind.Normal) { Width = width, Height = 40, Enabled = enabled };
        button.Click += (_, _) => click();
        return button;
    }
}
