/*
 * Builds a dialog for ordering another round: each earlier round appears as a heading row followed
 * by one checkable row per line, and ticking rows updates a running total and the confirm button.
 * CheckRow is a clickable bordered row with a tick box, a label and a right-aligned detail, with
 * an optional quantity column; it repaints itself through Show whenever Checked or Enabled is set
 * or the row is clicked. The dialog keeps each line paired with its row in one list, and Toggled
 * handlers link each round's heading to its line rows. Confirming closes with the ids of the
 * checked, available lines; cancelling closes with null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Avalonia.Dialogs
{
    public sealed class CheckRow : Border
    {
        private readonly Border _box;
        private readonly TextBlock _tick;
        private readonly TextBlock _text;
        private readonly TextBlock _detail;
        private readonly TextBlock _quantity;
        private readonly bool _heading;
        /// <summary>
        /// A row counts as selected only when both _checked and _enabled are true, so a disabled
        /// row keeps its _checked value but is drawn unticked.
        /// </summary>
        private bool _checked;
        private bool _enabled = true;

        /// <summary>
        /// Shared with ColumnsHeader so that header captions line up exactly above the row columns.
        /// </summary>
        public const double QuantityWidth = 100;
        public const double AmountWidth = 120;

        public event Action? Toggled;

        /// <summary>
        /// When quantity is null the row has two columns; otherwise a quantity column is added and
        /// the detail is restyled as a right-aligned amount.
        /// </summary>
        public CheckRow(string text, string detail = "", bool heading = false,
            string? quantity = null)
        {
            _box = new Border
            {
                Width = 28, Height = 28, CornerRadius = new(4),
                BorderThickness = new(2)
            };
            _tick = new TextBlock
            {
                Text = "✓", FontSize = 20, FontWeight = FontWeight.Bold,
                Foreground = Ui.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            _heading = heading;
            _box.Child = _tick;
            _text = new TextBlock
            {
                Text = text, FontSize = 16,
                FontWeight = heading ? FontWeight.Bold : FontWeight.Normal,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new(12, 0)
            };
            _detail = new TextBlock
            {
                Text = detail, FontSize = 15, Foreground = Ui.Muted,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The last child added to a DockPanel fills the remaining space, so _text is added
            // after the docked parts and takes whatever width is left, trimmed with an ellipsis.
            var row = new DockPanel { Margin = new(8, 0) };
            DockPanel.SetDock(_box, Dock.Left);
            DockPanel.SetDock(_detail, Dock.Right);
            row.Children.Add(_box);
            row.Children.Add(_detail);
            // _detail is added before _quantity and both dock right, so the amount is rightmost
            // and the quantity sits just to its left.
            if (quantity is not null)
            {
                _detail.Width = AmountWidth;
                _detail.FontSize = 16;
                _detail.TextAlignment = TextAlignment.Right;
                _detail.Foreground = Ui.Ink;

                _quantity = new TextBlock
                {
                    Text = quantity, Width = QuantityWidth, FontSize = 16,
                    TextAlignment = TextAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = Ui.Ink
                };
                DockPanel.SetDock(_quantity, Dock.Right);
                row.Children.Add(_quantity);
            }
            row.Children.Add(_text);
            Child = row;
            Height = heading ? 46 : 50;
            BorderBrush = Ui.Line;
            BorderThickness = new(0, 0, 0, 1);
            Cursor = new Cursor(StandardCursorType.Hand);
            // Paints the initial state: unchecked and enabled.
            Show();
        }

        /// <summary>
        /// The setters repaint but do not raise Toggled, which only a click does, so code that sets
        /// rows directly must update dependent state itself.
        /// </summary>
        public bool Checked { get => _checked; set { _checked = value; Show(); } }
        public bool Enabled { get => _enabled; set { _enabled = value; Show(); } }
        public string Text { set => _text.Text = value; }
        public string Detail { set => _detail.Text = value; }
        /// <summary>
        /// Ignored for rows built without a quantity column.
        /// </summary>
        public string Quantity { set { if (_quantity is not null) _quantity.Text = value; } }

        /// <summary>
        /// Aligns a <see cref="CheckRow"/>'s trailing columns above the rows.
        /// </summary>
        public static Control ColumnsHeader(string text, string quantity, string amount)
        {
            // The left margin of 48 equals the row's 8 margin plus the 28 box plus the 12 text
            // margin, so the header text starts where row labels start; the right margin of 8
            // matches the row margin.
            var columns = new DockPanel { Height = 34, Margin = new(48, 0, 8, 0) };
            var amountText = new TextBlock
            {
                Text = amount, Width = AmountWidth, FontSize = 15,
                FontWeight = FontWeight.Bold, TextAlignment = TextAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center, Foreground = Ui.Ink
            };
            var quantityText = new TextBlock
            {
                Text = quantity, Width = QuantityWidth, FontSize = 15,
                FontWeight = FontWeight.Bold, TextAlignment = TextAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center, Foreground = Ui.Ink
            };
            // The amount is added first so it ends up rightmost, in the same order as in CheckRow.
            DockPanel.SetDock(amountText, Dock.Right);
            DockPanel.SetDock(quantityText, Dock.Right);
            columns.Children.Add(amountText);
            columns.Children.Add(quantityText);
            columns.Children.Add(new TextBlock
            {
                Text = text, FontSize = 15, FontWeight = FontWeight.Bold,
                VerticalAlignment = VerticalAlignment.Center, Foreground = Ui.Ink
            });
            return new Border
            {
                Background = Ui.Face, BorderBrush = Ui.Line,
                BorderThickness = new(0, 0, 0, 1),
                Child = columns
            };
        }

        private void Show()
        {
            // For example, Checked true with Enabled false gives a white box, a soft border and no
            // tick.
            var selected = _checked && _enabled;
            Background = _heading ? Ui.Brush("#E9EEF3") : selected ? Ui.Brush("#E8F1FB") : Ui.White;
            _box.Background = selected ? Ui.Blue : Ui.White;
            _box.BorderBrush = !_enabled ? Ui.Soft : selected ? Ui.Blue : Ui.Line;
            _tick.IsVisible = selected;
            _text.Foreground = _enabled ? Ui.Ink : Ui.Soft;
            // Amount-style details use Ink and plain details use Muted; a disabled row uses Soft
            // for both.
            _detail.Foreground = _quantity is not null
                ? (_enabled ? Ui.Ink : Ui.Soft)
                : (_enabled ? Ui.Muted : Ui.Soft);
        }

        protected override void OnPointerReleased(PointerReleasedEventArgs e)
        {
            base.OnPointerReleased(e);
            // Bounds is moved to the origin so it can be compared with the pointer position in
            // local coordinates; a release outside the row, for example at x 650 on a row 600
            // wide, or on a disabled row, changes nothing.
            if (!_enabled || !Bounds.WithX(0).WithY(0).Contains(e.GetPosition(this))) return;
            _checked = !_checked;
            Show();
            // Raised after the repaint, so handlers read the new Checked value.
            Toggled?.Invoke();
        }

    }

    public sealed class AnotherRoundDialog : Dialog<IReadOnlyList<Guid>>
    {
        /// <summary>
        /// Kept in display order, so Chosen returns ids in the order the rows appear.
        /// </summary>
        private readonly List<(RepeatLine Line, CheckRow Row)> _rows = new();
        private readonly TextBlock _total = Ui.Text(string.Empty, 16, Ui.Ink, FontWeight.Bold);
        private readonly Tap _ok = new("Додади во нарачка",
            kind: TapKind.Positive) { Width = 230, Height = 58 };

        public AnotherRoundDialog(string tableName,
            IReadOnlyList<RepeatRound> rounds) : base(680)
        {
            var body = new StackPanel();
            foreach (var round in rounds)
            {
                var mine = new List<CheckRow>();
                var heading = new CheckRow($"Нарачка {round.Round} · {round.OrderedAt:HH:mm}",
                    heading: true) { Margin = new(0, 10, 0, 2) };
                body.Children.Add(heading);

                foreach (var line in round.Lines)
                {
                    // The detail is price times quantity, so a price of 120 and a quantity of 2
                    // shows 240 formatted; an unavailable line is disabled and unchecked whatever
                    // its Chosen flag.
                    var check = new CheckRow($"{line.Quantity.Value:0.###} × {line.Name}",
                        line.Available
                            ? ZalmeVex.Core.Domain.MoneyText.Format(line.Price.Amount * line.Quantity.Value)
                            : "не се продава")
                    { Checked = line.Chosen && line.Available, Enabled = line.Available };
                    check.Toggled += () =>
                    {
                        // The heading is ticked only when every enabled line is checked; with
                        // three enabled lines and two checked it is unticked.
                        heading.Checked = mine.Any(m => m.Enabled)
                            && mine.Where(m => m.Enabled).All(m => m.Checked);
                        ShowTotal();
                    };
                    mine.Add(check);
                    _rows.Add((line, check));
                    body.Children.Add(check);
                }

                heading.Checked = mine.Any(m => m.Enabled)
                    && mine.Where(m => m.Enabled).All(m => m.Checked);
                // A round with no available lines gets a heading that cannot be clicked.
                heading.Enabled = mine.Any(m => m.Enabled);
                heading.Toggled += () =>
                {
                    // The click has already flipped heading.Checked, and that value is pushed to
                    // the enabled lines; setting Checked raises no Toggled, so the total is
                    // refreshed once here.
                    foreach (var m in mine.Where(m => m.Enabled)) m.Checked = heading.Checked;
                    ShowTotal();
                };
            }

            var close = new Tap("Откажи")
            { Width = 160, Height = 58, Margin = new(10, 0, 0, 0) };
            // Cancelling closes with null instead of an empty list.
            close.Click += (_, _) => Close(null);
            _ok.Click += (_, _) => Accept();

            var actions = new DockPanel { Margin = new(0, 14, 0, 0) };
            DockPanel.SetDock(close, Dock.Right);
            DockPanel.SetDock(_ok, Dock.Right);
            actions.Children.Add(close);
            actions.Children.Add(_ok);
            // Added last, so the total fills the space left of the two buttons.
            actions.Children.Add(_total);

            var main = new DockPanel { Height = 620 };
            var caption = Caption(string.IsNullOrEmpty(tableName)
                ? "Уште една тура"
                : $"Уште една тура — „{tableName}“", 19);
            caption.Margin = new(0, 0, 0, 6);
            DockPanel.SetDock(caption, Dock.Top);
            DockPanel.SetDock(actions, Dock.Bottom);
            main.Children.Add(caption);
            main.Children.Add(actions);
            // Added last, so the scrolling list fills the fixed 620 height between caption and
            // actions.
            main.Children.Add(new ScrollViewer { Content = body });
            Child = main;
            // Runs after all rows exist, so the total and the confirm button reflect the rows
            // ticked from the start.
            ShowTotal();
        }
        internal IReadOnlyList<Guid> Chosen
        {
            get
            {
                var ids = new List<Guid>();
                ids.AddRange(_rows.Where(r => r.Row.Checked && r.Line.Available).Select(r => r.Line.LineId));

                return ids.AsReadOnly();
            }
        }

        private void ShowTotal()
        {
            // For example, two checked lines of 120 × 2 and 80 × 1 show 2 ставки and 320
            // formatted.
            var chosen = _rows.Where(r => r.Row.Checked && r.Line.Available).ToList();
            var amount = chosen.Sum(r => r.Line.Price.Amount * r.Line.Quantity.Value);
            _total.Text = chosen.Count == 0
                ? "Ништо не е избрано"
                : $"{(chosen.Count == 1 ? "1 ставка" : $"{chosen.Count} ставки")} · "
                    + ZalmeVex.Core.Domain.MoneyText.Format(amount);
            // The confirm button stays disabled while nothing is selected.
            _ok.Enabled = chosen.Count > 0;
        }

        private void Accept()
        {
            // Checked again here because Enter reaches Accept even when the button is disabled.
            if (Chosen.Count > 0) Close(Chosen);
        }

        public override bool OnKey(Key key, KeyModifiers modifiers = KeyModifiers.None)
        {
            // Enter is consumed even when nothing is selected, so the key does not go on to the
            // base handler.
            if (key == Key.Enter) { Accept(); return true; }
            return base.OnKey(key, modifiers);
        }
    }
}
