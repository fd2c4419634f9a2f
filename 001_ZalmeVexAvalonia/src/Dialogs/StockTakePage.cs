/*
 * Runs a stock-take screen with a product search list on the left, a list of counted lines on the
 * right, and a footer with quantity-edit, remove and close buttons. The page keeps no document
 * state of its own. Every search, add, edit, remove and save goes through a single
 * StockTakeSession, and ShowLines then redraws the counted list from that session's rows. The
 * session is started or resumed when the page enters the visual tree. Closing the page hands any
 * abandoned document back to the session to be cancelled. OnKey maps function keys to the same
 * handlers the buttons use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ZalmeVex.Avalonia.Admin;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Avalonia.Screens;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Domain.Documents;
using ZalmeVex.Core.Ports;
using ZalmeVex.Till;
using Microsoft.Extensions.DependencyInjection;

namespace ZalmeVex.Avalonia.Dialogs;

public sealed class StockTakePage : PageDialog
{
	readonly AdminContext _context;
	readonly StockTakeSession _session;
	readonly TextBox _search;
	readonly TextBox _quantity;
	readonly CatalogueList _products;
	readonly CatalogueList _counted;
	readonly TextBlock _summary;
	readonly Tap _edit;
	readonly Tap _remove;
	readonly Tap _save;
	/// <summary>
	/// Holds the pending debounced search. Each keystroke cancels the previous source, so only the
	/// last search within 200 ms actually runs.
	/// </summary>
	CancellationTokenSource? _typing;

	public StockTakePage(AdminContext context) : base("Попис", 1240, 760)
	{
		ArgumentNullException.ThrowIfNull(context);
		_context = context;
		_session = new StockTakeSession(
			context.Services.GetRequiredService<IMasterDataStore>(),
			context.Services.GetRequiredService<SalesService>(),
			context.User);

		const double heightCell = 42;
		const double fontCell = 16;
		const double heightButton = 56;
		const double fontButton = 16;
		_search = new TextBox
		{
			FontSize = fontCell,
			Height = heightCell,
			Width = 340,
			VerticalContentAlignment = VerticalAlignment.Center
		};
		_quantity = new TextBox
		{
			FontSize = fontCell,
			Height = heightCell,
			Width = 110,
			Text = "1",
			VerticalContentAlignment = VerticalAlignment.Center
		};
		_products = new CatalogueList(new CatalogueColumn("Шифра", "100"),
			new CatalogueColumn("Опис", "*"), new CatalogueColumn("Залиха", "100", true));

		_counted = new CatalogueList(new CatalogueColumn("Опис", "*"),
			new CatalogueColumn("Попис", "90", true),
			new CatalogueColumn("Залиха", "90", true),
			new CatalogueColumn("Разлика", "90", true));
		_summary = new TextBlock
		{
			FontSize = 15,
			Foreground = Ui.Ink,
			VerticalAlignment = VerticalAlignment.Center,
			Margin = new Thickness(14, 0),
			TextWrapping = TextWrapping.Wrap,
			Text = "Ништо не е попишано"
		};
		_edit = new Tap("Количина", "F2", TapKind.Normal, null, fontButton) { Width = 160, Height = heightButton, Margin = new Thickness(0, 0, 8, 0) };
		_remove = new Tap("Избриши", "F4", TapKind.Toolbar, null, fontButton) { Width = 150, Height = heightButton };
		var add = new Tap("Додади", null, TapKind.Accent, null, 15)
		{
			Width = 140,
			Height = 42,
			VerticalAlignment = VerticalAlignment.Bottom
		};
		add.Click += async (_, _) => await AddAsync();
		var find = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			Spacing = 14,
			Margin = new Thickness(0, 0, 0, 10)
		};
		find.Children.Add(Field("Артикл (назив, шифра, баркод)", _search));
		find.Children.Add(Field("Попишана количина", _quantity));
		find.Children.Add(add);
		_search.TextChanged += (_, _) => SearchSoonAsync();
		_products.Activated += () => AddAsync();
		_counted.Activated += () => EditAsync();
		var head = new TextBlock
		{
			Text = "Попишано",
			FontSize = 17,
			FontWeight = FontWeight.Bold,
			Foreground = Ui.Ink
		};
		head.Margin = new Thickness(0, 0, 0, 6);
		var side = new DockPanel { Width = 520, Margin = new Thickness(14, 0, 0, 0) };
		DockPanel.SetDock(head, Dock.Top);
		side.Children.Add(head);
		side.Children.Add(_counted);
		var body = new DockPanel();
		DockPanel.SetDock(find, Dock.Top);
		body.Children.Add(find);
		DockPanel.SetDock(side, Dock.Right);
		body.Children.Add(side);
		// The product list is added last, so it fills the space left after the search row is
		// docked to the top and the counted panel to the right.
		body.Children.Add(_products);
		Body = body;
		_edit.Click += async (_, _) => await EditAsync();
		_remove.Click += async (_, _) => await RemoveAsync();
		var buttons = new DockPanel();
		DockPanel.SetDock(_edit, Dock.Left);
		DockPanel.SetDock(_remove, Dock.Left);
		buttons.Children.Add(_edit);
		buttons.Children.Add(_remove);
		buttons.Children.Add(_summary);
		SetFooter(buttons);
		_save = AddButton("Затвори попис", SaveAsync, TapKind.Accent, 200f, "F12");
		CloseButton.Label = "Излез";
		Closed += () =>
		{
			// TakeAbandoned yields a document left unsaved. Its cancellation is started but not
			// awaited, because the page is already closing.
			Document? left = _session.TakeAbandoned();
			if (left != null)
				_ = _session.CancelAsync(left);
		};
		AttachedToVisualTree += async (_, _) =>
		{
			// The search and ShowLines run only after the session has started or resumed, since
			// ShowLines returns early while Document is null. Focus is posted so that it applies
			// after layout.
			await _session.StartOrResumeAsync(_context.Dialogs, this);
			await SearchAsync();
			ShowLines();
			Dispatcher.UIThread.Post(() => _search.Focus());
		};
	}

	static StackPanel Field(string label, Control box)
	{
		var panel = new StackPanel { Spacing = 2f };
		panel.Children.Add(Ui.Text(label, 13, color: Ui.Muted));
		panel.Children.Add(box);
		return panel;
	}

	async Task SearchSoonAsync()
	{
		// Typing three characters quickly cancels the first two delays, and their
		// TaskCanceledException is swallowed. Only the third search runs, 200 ms after the last
		// key.
		_typing?.Cancel();
		_typing = new CancellationTokenSource();
		CancellationToken token = _typing.Token;
		try
		{
			await Task.Delay(200, token);
			await SearchAsync();
		}
		catch (TaskCanceledException) { }
	}

	async Task SearchAsync()
	{
		IReadOnlyList<ProductInfo> found = await _session.SearchAsync(_search.Text);
		_products.SetRows(found.Select(p => new CatalogueRow(p,
			new[]{ p.Code, p.Name, p.Stock.Value.ToString("0.###")})));
	}

	async Task AddAsync()
	{
		if (_session.Document == null) return;
		// The highlighted product is used if there is one. Otherwise the session resolves the
		// typed text, which may be a code or barcode.
		ProductInfo? product = _products.SelectedTag as ProductInfo
			?? await _session.FindTypedAsync(_search.Text);
		if (product == null) return;
		await _session.AddAsync(product, WriteOffSession.ReadQuantity(_quantity.Text));
		// Clearing the search and resetting the quantity to "1" prepares the fields for the next
		// entry.
		_search.Text = string.Empty;
		_quantity.Text = "1";
		_search.Focus();
		ShowLines();
	}

	DocumentLine? Selected() => _counted.SelectedTag as DocumentLine;

	async Task EditAsync()
	{
		if (_session.Document == null) return;
		DocumentLine? line = Selected();
		if (line == null) return;
		await _session.EditAsync(_context.Dialogs, this, line);
		ShowLines();
	}

	async Task RemoveAsync()
	{
		if (_session.Document == null) return;
		DocumentLine? line = Selected();
		if (line == null) return;
		await _session.RemoveAsync(line.Id);
		ShowLines();
	}

	void ShowLines()
	{
		if (_session.Document == null) return;
		// The selected line's Id is captured before SetRows replaces the rows, so SelectWhere can
		// reselect the same line after the redraw.
		Guid? selected = Selected()?.Id;
		var red = Ui.Brush("#C0392B");
		var green = Ui.Brush("#276E3C");
		IReadOnlyList<StockTakeSession.Row> rows = _session.Rows;
		// Column 3 holds the difference. It is red when the count is short, green when it is over,
		// and uses the default colour otherwise.
		_counted.SetRows(rows.Select(r => new CatalogueRow(r.Line, new[]
		{
			r.Line.Name, r.CountedText, r.ExpectedText, r.DifferenceText
		}, null, r.IsShort ? new Dictionary<int, IBrush> { [3] = red }
			: r.IsOver ? new Dictionary<int, IBrush> { [3] = green } : null)));
		_counted.SelectWhere(t => t is DocumentLine l && selected.HasValue && l.Id == selected.Value);
		_summary.Text = _session.SummaryText;
		// Save, edit and remove are enabled only while at least one counted row exists.
		_save.Enabled = rows.Count > 0;
		_edit.Enabled = rows.Count > 0;
		_remove.Enabled = rows.Count > 0;
	}

	async Task SaveAsync()
	{
		// A null result from SaveAsync leaves the page open. Any other result shows a toast
		// describing the saved lines, then closes the page.
		if (await _session.SaveAsync(_context.Dialogs, this) is not { } lines)
			return;
		_context.Dialogs.Toast(this, StockTakeSession.SavedText(lines));
		Close(null);
	}

	IInputElement? Focused => TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement();

	internal async Task AddForShotAsync(ProductInfo product, decimal quantity)
	{
		// Unlike AddAsync, this adds directly with no check on Document and without reading or
		// resetting the input fields.
		await _session.AddAsync(product, quantity);
		ShowLines();
	}

	public override bool OnKey(Key key, KeyModifiers modifiers = KeyModifiers.None)
	{
		switch (key)
		{
			// The handler tasks are not awaited. Returning true marks the key as handled, so it is
			// not passed to the base class.
			case Key.F2: EditAsync(); return true;
			case Key.F4: RemoveAsync(); return true;
			case Key.F12: SaveAsync(); return true;
			case Key.Enter:
				// The first Enter moves to the quantity box and selects its text, so a typed
				// number replaces it. A second Enter while in the quantity box adds the line.
				if (Focused == _quantity) { AddAsync(); return true; }
				_quantity.Focus(); _quantity.SelectAll();
				return true;
			// Because && binds tighter than ||, Down steps the list in two cases: when the search
			// box has focus and the list is non-empty, or whenever a product row is already
			// selected.
			case Key.Down when Focused == _search && _products.Count > 0
				|| _products.SelectedIndex >= 0:
				_products.Step(1);
				return true;
			case Key.Up when _products.SelectedIndex >= 0:
				_products.Step(-1);
				return true;
		}
		return base.OnKey(key, modifiers);
	}
}
