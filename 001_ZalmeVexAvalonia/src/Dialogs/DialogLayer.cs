using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using ZalmeVex.Avalonia.Controls;

namespace ZalmeVex.Avalonia.Dialogs;

/// <summary>
/// Somewhere to put a dialog, above everything. The window owns one of these;
/// a dialog is shown through it, inside the page rather than in a window of
/// its own.
/// </summary>
public sealed class DialogLayer : Panel
{
    /// <summary>
    /// Kept in opening order; the last entry is the front dialog that takes keys.
    /// </summary>
    private readonly List<(Border Shade, IKeyed Dialog)> _open = new();

    /// <summary>The window's own layer, once a window has one.</summary>
    public static DialogLayer Current { get; internal set; } = null!;

    public bool IsOpen => _open.Count > 0;

    /// <summary>Shows a dialog, above anything already open, until it returns one.</summary>
    public Task<T> ShowAsync<T>(Dialog<T> dialog) where T : class
    {
        ArgumentNullException.ThrowIfNull(dialog);

        dialog.HorizontalAlignment = HorizontalAlignment.Center;
        dialog.VerticalAlignment = VerticalAlignment.Center;

        Border shade = new()
        {
            // Dims what is behind the dialog without hiding it.
            Background = new SolidColorBrush(Color.FromArgb(0x8C, 0x0F, 0x16, 0x1E)),
            Child = dialog,
        };
        Children.Add(shade);
        _open.Add((shade, dialog));

        // A dialog closes once, so this removal runs at most once; removal by shade leaves other
        // open dialogs untouched.
        dialog.Closed += () =>
        {
            Children.Remove(shade);
            _open.RemoveAll(o => ReferenceEquals(o.Shade, shade));
        };
        return dialog.Result;
    }

    /// <summary>A key, down in a window: the dialog at the front takes it.</summary>
    public bool OnKey(Key key) =>
        _open.Count > 0 && _open[_open.Count - 1].Dialog.OnKey(key, KeyModifiers.None);
}
