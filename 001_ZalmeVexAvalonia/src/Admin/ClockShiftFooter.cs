/*
 * Edits a work shift's times in a dialog and returns a ClockShiftTime, or null on cancel.
 * ClockShiftTimeDialog always shows an editor for the end, and shows the start and a note only
 * when askStart is true. ClockMomentEditor builds one moment from five numeric fields, each with
 * up and down taps. Answer reads the editors only when Save is clicked, and for a shift whose
 * start is not being edited it returns the original start.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Avalonia.Dialogs;
using ZalmeVex.Core.Application;

namespace ZalmeVex.Avalonia.Admin;

/// <summary>
/// Editable shift start/end, identical for running shift and paid/logged-off shift.
/// </summary>
public sealed class ClockShiftTimeDialog : Dialog<ClockShiftTime>
{
    /// <summary>
    /// When false, the start and note rows are never added, and Answer ignores the start editor.
    /// </summary>
    private readonly bool _askStart;
    /// <summary>
    /// The shift's original start is kept so that Answer can return it unchanged when only the end
    /// is edited.
    /// </summary>
    private readonly System.DateTime _shiftStart;
    private readonly ClockMomentEditor _start;
    private readonly ClockMomentEditor _end;
    private readonly TextBox _note = new()
    {
        FontSize = 17,
        Height = 46,
        VerticalContentAlignment = VerticalAlignment.Center
    };

    public ClockShiftTimeDialog(string caption, WorkShift shift, bool askStart)
        : base(width: 620)
    {
        System.ArgumentNullException.ThrowIfNull(shift);
        _askStart = askStart;
        _shiftStart = shift.In;
        _start = new ClockMomentEditor(shift.In);
        // A running shift has no Out yet, so the end editor starts at the shift's start and the
        // user moves it forward from there.
        _end = new ClockMomentEditor(shift.Out ?? shift.In);
        // The note box is filled even when its row is hidden, so Answer still returns the shift's
        // existing note in that case.
        _note.Text = shift.Note ?? string.Empty;

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("110,*"),
            Margin = new Thickness(0, 6, 0, 0)
        };
        if (askStart) AddRow("Почеток", _start);
        AddRow("Крај", _end);
        if (askStart) AddRow("Зошто", _note);

        var save = new Tap("Зачувај", kind: TapKind.Accent) { Width = 150, Height = 56 };
        // Answer reads every editor at the moment of the click, so edits made up to then are
        // included.
        save.Click += (_, _) => Close(Answer());
        var cancel = new Tap("Откажи", kind: TapKind.Plain) { Width = 130, Height = 56 };
        // Null is how the caller tells a cancel apart from a saved answer.
        cancel.Click += (_, _) => Close(null);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 18, 0, 0),
            Children = { save, cancel }
        };

        var title = Caption(caption, 19);
        title.HorizontalAlignment = HorizontalAlignment.Left;
        title.TextAlignment = TextAlignment.Left;

        Child = new StackPanel
        {
            Children =
            {
                title,
                grid,
                actions
            }
        };

        // Appends one auto-height row to the grid, with the label in the 110-pixel column 0 and
        // the control in column 1, so rows appear in the order of the calls.
        void AddRow(string label, Control control)
        {
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var r = grid.RowDefinitions.Count - 1;
            var text = ZalmeVex.Avalonia.Controls.Ui.Text(label, 16, ZalmeVex.Avalonia.Controls.Ui.Ink);
            Grid.SetRow(text, r);
            Grid.SetRow(control, r); Grid.SetColumn(control, 1);
            control.Margin = new Thickness(0, 6);
            grid.Children.Add(text);
            grid.Children.Add(control);
        }
    }

    /// <summary>
    /// The end always comes from its editor, and the note falls back to empty when the box's text
    /// is null.
    /// </summary>
    private ClockShiftTime Answer() => new(_askStart ? _start.Value : _shiftStart, _end.Value, _note.Text ?? string.Empty);

}

/// <summary>Precise touch-first date/minute editor with keyboard input.</summary>
public sealed class ClockMomentEditor : StackPanel
{
    private readonly NumericUpDown _day;
    private readonly NumericUpDown _month;
    private readonly NumericUpDown _year;
    private readonly NumericUpDown _hour;
    private readonly NumericUpDown _minute;

    public ClockMomentEditor(System.DateTime value)
    {
        Orientation = Orientation.Horizontal;
        Spacing = 4;
        // Day allows up to 31 for every month, and Value clamps it later to the real month length.
        _day = Part(value.Day, 1, 31, 64); _month = Part(value.Month, 1, 12, 64);
        _year = Part(value.Year, 2000, 2100, 84); _hour = Part(value.Hour, 0, 23, 64); _minute = Part(value.Minute, 0, 59, 64);
        Children.Add(Column(_day));
        Children.Add(Dot("."));
        Children.Add(Column(_month));
        Children.Add(Dot("."));
        Children.Add(Column(_year));
        Children.Add(new Border { Width = 18 });
        Children.Add(Column(_hour));
        Children.Add(Dot(":"));
        Children.Add(Column(_minute));
    }

    public System.DateTime Value
    {
        get
        {
            var year = (int)(_year.Value ?? 2000);
            var month = (int)(_month.Value ?? 1);
            // Clamps the day to the month, so day 31 with month 2 and year 2024 becomes 29 because
            // DaysInMonth returns 29.
            var day = System.Math.Min((int)(_day.Value ?? 1), System.DateTime.DaysInMonth(year, month));
            // Seconds are always zero, so the editor works to the minute.
            return new System.DateTime(year, month, day, (int)(_hour.Value ?? 0), (int)(_minute.Value ?? 0), 0);
        }
    }

    /// <summary>
    /// A field whose maximum is 100 or more (the year) has no padding, and the other fields pad to
    /// two digits, so 7 shows as "07". ClipValueToMinMax clamps typed values into range.
    /// </summary>
    private static NumericUpDown Part(int value, int minimum, int maximum, double width) => new()
    {
        Value = value, Minimum = minimum, Maximum = maximum, Increment = 1, FormatString = maximum >= 100 ? "0" : "00",
        ClipValueToMinMax = true, ShowButtonSpinner = false, FontSize = 18, Width = width, Height = 46,
        HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center
    };

    private static StackPanel Column(NumericUpDown part)
    {
        var up = new Tap("▲", kind: TapKind.Plain, fontSize: 13) { Height = 34 }; up.Click += (_, _) => Step(part, 1);
        var down = new Tap("▼", kind: TapKind.Plain, fontSize: 13) { Height = 34 }; down.Click += (_, _) => Step(part, -1);
        // The column takes the field's width so the arrows line up with it.
        return new StackPanel { Spacing = 3, Width = part.Width, Children = { up, part, down } };
    }

    private static void Step(NumericUpDown part, int by)
    {
        // An empty field steps from its Minimum.
        var next = (part.Value ?? part.Minimum) + by;
        // Steps wrap around, so minute 59 plus 1 gives 60, which is above 59 and becomes 0, and
        // hour 0 minus 1 becomes 23.
        part.Value = next > part.Maximum ? part.Minimum : next < part.Minimum ? part.Maximum : next;
    }

    private static TextBlock Dot(string text) => ZalmeVex.Avalonia.Controls.Ui.Text(text, 18, ZalmeVex.Avalonia.Controls.Ui.Ink, FontWeight.Bold);
}
