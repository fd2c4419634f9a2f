/*
 * Dialog that reads a positive bill number typed on an on-screen digit pad or the keyboard. Both
 * inputs go through Press, which edits the typed string and redraws it. The OK key hands over to
 * Accept, which either closes with a SlipNumberAnswer or turns the hint red and keeps the dialog
 * open. Cancel closes with null.
 */
using TextBlock = Avalonia.Controls.TextBlock;
using Avalonia.Media;
using StackPanel = Avalonia.Controls.StackPanel;
using Border = Avalonia.Controls.Border;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using ZalmeVex.Avalonia.Controls;

namespace ZalmeVex.Avalonia.Dialogs;

/// <summary>
/// Number of a bill as printed by the fiscal printer. The cashier reads it
/// off the printer's paper roll.
/// </summary>
public sealed record SlipNumberAnswer(int Number);

public sealed class SlipNumberDialog : Dialog<SlipNumberAnswer>
{
	private const string Ok = "Во ред";

	private readonly TextBlock _number;
	private readonly TextBlock _hint;
	/// <summary>
	/// The raw digits typed so far, at most eight, copied into _number after every key.
	/// </summary>
	private string _typed = string.Empty;

	public SlipNumberDialog() : base(width: 380)
	{
		_number = new TextBlock { FontSize = 28, HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Right,
			VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center, Margin = new global::Avalonia.Thickness(12, 0), Foreground = Ui.Ink };
		_hint = new TextBlock { Text = "Прочитајте го бројот од лентата на фискалниот апарат.",
			FontSize = 15, Foreground = Ui.Muted, TextWrapping = global::Avalonia.Media.TextWrapping.Wrap };
		var stack = new StackPanel { Spacing = 10 };
		stack.Children.Add(Ui.Text("Број на сметката", 21, Ui.Ink, FontWeight.Bold));
		stack.Children.Add(_hint);
		stack.Children.Add(new Border { Height = 52, BorderBrush = Ui.Brush("#3A4450"), BorderThickness = new global::Avalonia.Thickness(1), Child = _number });
		var pad = new UniformGrid { Columns = 3 };
		// Twelve keys fill four rows of three. Only the OK key uses the paid style, with a smaller
		// label.
		foreach (var key in new[] { "1", "2", "3", "4", "5", "6", "7", "8", "9", "⌫", "0", Ok })
		{
			var tap = new Tap(key, kind: key == Ok ? TapKind.Paid : TapKind.Normal,
				labelSize: key == Ok ? 16 : 22) { Height = 66, Margin = new global::Avalonia.Thickness(4) };
			tap.Click += (_, _) => Press(key);
			pad.Children.Add(tap);
		}
		stack.Children.Add(pad);
		var decline = new Tap("Откажи", labelSize: 17) { Height = 60, Margin = new global::Avalonia.Thickness(4, 4, 4, 0) };
		decline.Click += (_, _) => Close(null);
		stack.Children.Add(decline);
		Child = stack;
	}

	private void Press(string key)
	{
		switch (key)
		{
			case Ok:
			// This label is not on the pad, so it can only arrive from OnKey through
			// Keypad.FromKey.
			case "Влез":
				Accept();
				break;
			case "⌫":
				// Backspace on an empty entry leaves it empty.
				_typed = _typed.Length > 0 ? _typed[..^1] : string.Empty;
				break;
			default:
				// Anything other than a single ASCII digit is dropped. The eight-digit cap keeps
				// the largest entry, 99,999,999, within int, so parsing cannot overflow.
				if (key.Length == 1 && char.IsAsciiDigit(key[0]) && _typed.Length < 8)
					_typed += key;
				break;
		}
		_number.Text = _typed;
	}

	private void Accept()
	{
		// An empty entry fails to parse, and an entry of only zeros such as 000 parses to 0; both
		// are rejected and the dialog stays open. Leading zeros are otherwise lost, so 0042 closes
		// with 42.
		if (!int.TryParse(_typed, out int n) || n <= 0)
		{
			_hint.Text = "Внесете го бројот од лентата.";
			_hint.Foreground = Ui.Red;
			return;
		}
		Close(new SlipNumberAnswer(n));
	}

	public override bool OnKey(Key key, KeyModifiers modifiers = KeyModifiers.None)
	{
		string? k = Keypad.FromKey(key);
		// The comma key is ignored because a bill number is a whole number. Keys with no keypad
		// mapping go to the base handler.
		if (k is not null && k != ",") { Press(k); return true; }
		return base.OnKey(key, modifiers);
	}
}
