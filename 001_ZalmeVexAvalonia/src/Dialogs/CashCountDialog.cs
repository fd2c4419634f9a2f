/*
 * Closing-count dialog that records how many of each denomination in ShiftClosing.Denominations
 * sit in the drawer. Each row's count button opens a NumberDialog through DialogLayer and passes
 * the answer to SetCount. SetCount then redraws every row and the total through ShowTotal. A
 * shared _busy flag lets only one nested dialog run at a time, across both the count buttons and
 * the confirm button. Confirming closes with a CashCountAnswer built from Counted and Notes, and
 * declining closes with null.
 */
using ZalmeVex.Core.Domain;
using ZalmeVex.Till;
using Avalonia.Media;
using TextBlock = Avalonia.Controls.TextBlock;
using Grid = Avalonia.Controls.Grid;
using ColumnDefinitions = Avalonia.Controls.ColumnDefinitions;
using GridLength = Avalonia.Controls.GridLength;
using RowDefinition = Avalonia.Controls.RowDefinition;
using DockPanel = Avalonia.Controls.DockPanel;
using Thickness = Avalonia.Thickness;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using ZalmeVex.Avalonia.Controls;

namespace ZalmeVex.Avalonia.Dialogs;

/// <summary>
/// Closing count. The cashier fills in the number of each note and each
/// coin in the drawer. Confirming a count of nothing asks first.
/// </summary>
public sealed class CashCountDialog : Dialog<CashCountAnswer>
{
	/// <summary>
	/// One entry per denomination, each starting at zero, so the key set never changes. SetCount
	/// uses it to reject unknown denominations, and ShowTotal relies on _countButtons and _sums
	/// having the same keys.
	/// </summary>
	private readonly Dictionary<int, int> _counts = ShiftClosing.Denominations.ToDictionary(d => d, _ => 0);
	private readonly Dictionary<int, Tap> _countButtons = new();
	private readonly Dictionary<int, TextBlock> _sums = new();
	private readonly TextBlock _total = Ui.Text(string.Empty, size: 24,
		color: Ui.Ink, weight: FontWeight.Bold);
	/// <summary>
	/// Set while a nested dialog is being awaited, so another tap in the meantime is ignored
	/// instead of stacking a second dialog.
	/// </summary>
	private bool _busy;

	public CashCountDialog(string caption) : base(width: 520)
	{
		Padding = new Thickness(22, 16);

		var title = Caption(caption, 19);
		title.HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Left;
		title.TextAlignment = TextAlignment.Left;
		title.Margin = new Thickness(0, 0, 0, 8);

		// Star widths split each row 34:30:36 between face value, count button and row sum. Each
		// denomination gets its own 44-pixel row, whose index is the number of rows added before
		// it.
		var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("34*,30*,36*") };
		foreach (int denomination in ShiftClosing.Denominations)
		{
			int row = grid.RowDefinitions.Count;
			grid.RowDefinitions.Add(new RowDefinition(new GridLength(44)));

			var face = Ui.Text(MoneyText.Denomination(denomination), size: 17,
				color: Ui.Ink, weight: FontWeight.Bold);
			Grid.SetRow(face, row);
			grid.Children.Add(face);

			// Opens a number pad for this note: the cashier types how many sit in
			// the drawer rather than nudging a count one step at a time.
			var amount = new Tap("0") { Margin = new Thickness(0, 3, 8, 3) };
			amount.Click += (_, _) => _ = AskCountAsync(denomination);
			_countButtons[denomination] = amount;
			Grid.SetRow(amount, row);
			Grid.SetColumn(amount, 1);
			grid.Children.Add(amount);

			var sum = Ui.Text("—", size: 16, color: Ui.Muted);
			sum.HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Right;
			_sums[denomination] = sum;
			Grid.SetRow(sum, row);
			Grid.SetColumn(sum, 2);
			grid.Children.Add(sum);
		}

		var confirm = new Tap("Потврди", kind: TapKind.Paid) { Width = 150, Height = 56, Margin = new Thickness(8, 0, 0, 0) };
		confirm.Click += (_, _) => _ = ConfirmAsync();
		var decline = new Tap("Откажи") { Width = 130, Height = 56 };
		decline.Click += (_, _) => Close(null);
		var totals = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
		// Both buttons dock right in the order they are added, so confirm ends up rightmost with
		// decline to its left, and _total, added last, fills the space that remains.
		DockPanel.SetDock(confirm, Dock.Right);
		DockPanel.SetDock(decline, Dock.Right);
		totals.Children.Add(confirm);
		totals.Children.Add(decline);
		totals.Children.Add(_total);

		var stack = new DockPanel();
		DockPanel.SetDock(title, Dock.Top);
		DockPanel.SetDock(totals, Dock.Bottom);
		stack.Children.Add(title);
		stack.Children.Add(totals);
		stack.Children.Add(grid);
		Child = stack;
		// Run once here so the buttons show 0, every sum shows a dash and the total is filled in
		// before any input.
		ShowTotal();
	}

	/// <summary>What the cashier counted.</summary>
	public Money Counted => Money.FromDecimal(_counts.Sum(c => (decimal)c.Key * c.Value));

	/// <summary>Item counts per denomination, leaving out those at zero.</summary>
	public IReadOnlyDictionary<int, int> Notes =>
		_counts.Where(c => c.Value > 0).ToDictionary(c => c.Key, c => c.Value);

	/// <summary>
	/// A negative count is clamped to 0, and a denomination outside ShiftClosing.Denominations
	/// throws instead of adding a new key. Every change redraws all rows and the total.
	/// </summary>
	public void SetCount(int denomination, int count)
	{
		if (!_counts.ContainsKey(denomination))
			throw new ArgumentOutOfRangeException(nameof(denomination), denomination, "Not a denar note or coin.");
		_counts[denomination] = Math.Max(0, count);
		ShowTotal();
	}

	private async Task AskCountAsync(int denomination)
	{
		if (_busy) return;
		_busy = true;
		try
		{
			var answer = await DialogLayer.Current.ShowAsync<NumberAnswer>(new NumberDialog(
				MoneyText.Denomination(denomination) + " — колку парчиња?",
				value: _counts[denomination], minimum: 0, maximum: 100_000,
				option: null));
			// A null answer leaves the count unchanged. Otherwise any fraction is dropped, so 12.7
			// becomes 12. The bounds passed to NumberDialog are 0 to 100,000.
			if (answer is not null) SetCount(denomination, (int)Math.Truncate(answer.Value));
		}
		finally { _busy = false; }
	}

	private async Task ConfirmAsync()
	{
		if (_busy) return;
		_busy = true;
		try
		{
			// Counted multiplies each denomination by its count and adds the results: three 500
			// notes and two 10 coins give 1520. Only a total of exactly zero brings up the
			// question.
			bool empty = Counted == Money.Zero;
			// Any answer other than "yes" returns without closing, so the dialog stays open with
			// the counts as entered.
			if (empty && await DialogLayer.Current.ShowAsync<string>(
					new MessageDialog("Ништо не е избројано. Да се запише дека немаш готовина?",
						"Запиши", cancelable: false)) != "yes")
				return;

			// Notes leaves out denominations counted as zero, while Counted already includes them
			// at no value.
			Close(new CashCountAnswer(Counted, Notes));
		}
		finally { _busy = false; }
	}

	private void ShowTotal()
	{
		// Rebuilds every row from _counts, not just the one that changed. Each label shows its
		// count, a nonzero count tints its button, and each row sum is value times count, or a
		// dash at zero.
		foreach (var (value, count) in _counts)
		{
			_countButtons[value].Label = count.ToString();
			_countButtons[value].Kind = count > 0 ? TapKind.Tinted : TapKind.Normal;
			_sums[value].Text = count > 0 ? MoneyText.Format(value * (decimal)count) : "—";
		}
		// Falls back to empty text if MoneyText.Format returns null.
		_total.Text = MoneyText.Format(Counted) ?? string.Empty;
	}
}
