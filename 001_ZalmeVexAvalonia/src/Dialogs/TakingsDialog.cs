/*
 * Read-only sheet that lays out a TakingsView. Its title and Since text go on top, its rows in a
 * three-column ServiceTable, and a close button at the bottom. Both the button and the Enter key
 * close with null, so callers get no result from it.
 */
using TextBlock = Avalonia.Controls.TextBlock;
using Avalonia.Media;
using Grid = Avalonia.Controls.Grid;
using StackPanel = Avalonia.Controls.StackPanel;
using Border = Avalonia.Controls.Border;
using DockPanel = Avalonia.Controls.DockPanel;
using Avalonia.Controls;
using Avalonia.Input;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Till;

namespace ZalmeVex.Avalonia.Dialogs;

/// <summary>
/// The shift's intake on screen, by payment type. The close button keeps no
/// result, so it is a plain informational sheet.
/// </summary>
public sealed class TakingsDialog : Dialog<string>
{
	public TakingsDialog(TakingsView view) : base(width: 520)
	{
		// A null view throws before any control is built.
		ArgumentNullException.ThrowIfNull(view);

		var header = new StackPanel { Spacing = 2, Margin = new global::Avalonia.Thickness(0, 0, 0, 10) };
		header.Children.Add(Ui.Text(view.Title, size: 19, color: Ui.Ink, weight: FontWeight.Bold));
		header.Children.Add(Ui.Text(view.Since, size: 15, color: Ui.Muted));

		var table = new ServiceTable<TakingsRow>(
			new[]
			{
				new ServiceColumn("Ставка", 0),
				new ServiceColumn("Сметки", 90, true),
				new ServiceColumn("Износ", 150, true),
			},
			rowHeight: 46, fontSize: 16);
		// Each row shows its What, Count and Amount texts. A muted row gets the muted ink while
		// other rows pass null, and Bold is passed through unchanged.
		table.SetRows(view.Rows.Select(r => new ServiceRow<TakingsRow>(r,
			new[] { r.What, r.Count, r.Amount },
			Ink: r.Muted ? Ui.Muted : null, Bold: r.Bold)));

		var close = new Tap("Затвори") { Width = 160, Height = 56,
			HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Right,
			Margin = new global::Avalonia.Thickness(0, 12, 0, 0) };
		close.Click += (_, _) => Close(null);

		// The fixed height sets the space the bordered table gets. The table is added last, so it
		// fills whatever the docked header and close button leave.
		var stack = new DockPanel { Height = 380 };
		DockPanel.SetDock(header, Dock.Top);
		DockPanel.SetDock(close, Dock.Bottom);
		stack.Children.Add(header);
		stack.Children.Add(close);
		stack.Children.Add(new Border { BorderBrush = Ui.Line, BorderThickness = new global::Avalonia.Thickness(1), Child = table });
		Child = stack;
	}

	public override bool OnKey(Key key, KeyModifiers modifiers = KeyModifiers.None)
	{
		// Enter closes the sheet the same way the button does, and every other key goes to the
		// base handler.
		if (key == Key.Enter)
		{
			Close(null);
			return true;
		}
		return base.OnKey(key, modifiers);
	}
}
