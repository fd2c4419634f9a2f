/*
 * A modal window lets the cashier pick modifier options and a quantity for one product, then
 * returns them as a ModifierAnswer, or null on cancel. The constructor builds one button per
 * option, a kitchen note box, a quantity stepper and an action bar, then calls Show so the buttons
 * and the total start in step with the preselected variant. Toggle and the stepper change the
 * shared selection state (_variant, _extras, _amount) and then call Show, which repaints the
 * highlights, the quantity and the line total. Both the add button and F5 go through Accept, which
 * lets ModifierChoice.WhyNot check the selection before closing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Avalonia.Dialogs
{
    /// <summary>
    /// The cashier's part of the modifier model: choose what the matching rule demands, and the line
    /// shows its total before it is added. The model and the rule live in the core; this window only
    /// shows them and refuses a choice the rule does not accept.
    /// </summary>
    public sealed class ModifierDialog : Dialog<ModifierAnswer?>
    {
        private readonly ProductInfo _product;
        private readonly IReadOnlyList<ModifierGroup> _groups;
        /// <summary>
        /// Keyed by option Id, so if two options share an Id the later button replaces the earlier
        /// one here, and only the later one gets its highlight repainted.
        /// </summary>
        private readonly Dictionary<long, Controls.Tap> _buttons = new();
        /// <summary>
        /// Holds the chosen non-variant options in click order; membership is always tested by Id,
        /// never by reference.
        /// </summary>
        private readonly List<ModifierOption> _extras = new();
        private readonly TextBox _note;
        private readonly TextBlock _quantity = Ui.Text(string.Empty, 20, Ui.Ink, FontWeight.Bold);
        private readonly TextBlock _total = Ui.Text(string.Empty, 22, Ui.Ink, FontWeight.Bold);
        private readonly TextBlock _problem = new() { FontSize = 14, Foreground = Ui.Red, TextWrapping = TextWrapping.Wrap };
        /// <summary>
        /// There is only one variant slot across all groups, so picking in any variant group
        /// replaces the variant chosen in another.
        /// </summary>
        private ModifierOption? _variant;
        private decimal _amount;

        public ModifierDialog(ProductInfo product, IReadOnlyList<ModifierGroup> groups, decimal quantity) : base(700)
        {
            _product = product;
            _groups = groups;
            // A zero or negative quantity starts at one, for example 0 or -2 become 1, while 2.5
            // is kept.
            _amount = quantity <= decimal.Zero ? decimal.One : quantity;
            _note = new TextBox
            {
                FontSize = 16,
                Height = 42,
                MaxLength = 60,
                PlaceholderText = "на пр. без лук",
                VerticalContentAlignment = VerticalAlignment.Center
            };

            var panel = new StackPanel { Spacing = 6 };
            panel.Children.Add(Ui.Text(product.Name, 22, Ui.Ink, FontWeight.Bold));
            panel.Children.Add(new TextBlock
            {
                // One plain sentence per group says what it demands.
                Text = string.Join(" · ", groups.Select(g =>
                    g.Kind == ModifierKind.Variant ? $"{g.Name}: изберете една" : g.IsRequired ? $"{g.Name}: задолжително" : $"{g.Name}: по желба")),
                FontSize = 14,
                Foreground = Ui.Muted,
                TextWrapping = TextWrapping.Wrap
            });

            foreach (var group in groups)
            {
                panel.Children.Add(new TextBlock { Text = group.Name.ToUpperInvariant(), FontSize = 12, FontWeight = FontWeight.Bold, Foreground = Ui.Muted, Margin = new Thickness(0, 10, 0, 2) });
                var grid = new WrapPanel();
                foreach (var option in group.Options)
                {
                    var button = new Controls.Tap(Caption(option, group), kind: Controls.TapKind.Secondary, radius: 15) { MinWidth = 120, Height = 52, Margin = new Thickness(0, 0, 8, 8), Padding = new Thickness(10, 0) };
                    button.Click += (_, _) => Toggle(group, option);
                    _buttons[option.Id] = button;
                    grid.Children.Add(button);
                }
                panel.Children.Add(grid);
                // The first variant group starts on its first free option, so the cashier may only press F5.
                if (group.Kind == ModifierKind.Variant && _variant is null)
                {
                    // If the first variant group has no free option, _variant stays null and a
                    // later variant group may still supply the default.
                    var first = group.Options.FirstOrDefault(o => o.PriceDelta.IsZero);
                    if (first is not null) _variant = first;
                }
            }

            panel.Children.Add(new TextBlock { Text = "БЕЛЕШКА ЗА КУЈНАТА", FontSize = 12, FontWeight = FontWeight.Bold, Foreground = Ui.Muted, Margin = new Thickness(0, 10, 0, 2) });
            panel.Children.Add(_note);

            var stepper = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Margin = new Thickness(0, 12, 0, 0) };
            stepper.Children.Add(Ui.Text("Количина", 15, Ui.Muted, FontWeight.Normal));
            var minus = new Controls.Tap("−", kind: Controls.TapKind.Secondary, radius: 22) { Width = 56, Height = 52 };
            // The step is a whole unit and it only runs while the amount is above one, so 2.5 goes
            // to 1.5 and then 0.5, where it stops.
            minus.Click += (_, _) => { if (_amount > decimal.One) { _amount--; Show(); } };
            var plus = new Controls.Tap("+", kind: Controls.TapKind.Secondary, radius: 22) { Width = 56, Height = 52 };
            // Adding whole units keeps any fraction the quantity came with, so 0.5 becomes 1.5.
            plus.Click += (_, _) => { _amount++; Show(); };
            stepper.Children.Add(minus);
            stepper.Children.Add(_quantity);
            stepper.Children.Add(plus);
            panel.Children.Add(stepper);

            panel.Children.Add(_problem);

            var actions = new DockPanel { Height = 64, Margin = new Thickness(0, 12, 0, 0) };
            var cancel = new Controls.Tap("Откажи", null, Controls.TapKind.Secondary, radius: 16) { Width = 160 };
            cancel.Click += (_, _) => Close(null);
            var add = new Controls.Tap("Додади", "F5", radius: 16) { Width = 220 };
            add.Click += (_, _) => Accept();
            DockPanel.SetDock(cancel, Dock.Left);
            DockPanel.SetDock(add, Dock.Right);
            actions.Children.Add(cancel);
            actions.Children.Add(add);
            _total.HorizontalAlignment = HorizontalAlignment.Stretch;
            _total.Margin = new Thickness(0, 0, 16, 0);
            actions.Children.Add(_total);

            var shell = new DockPanel();
            DockPanel.SetDock(actions, Dock.Bottom);
            shell.Children.Add(actions);
            shell.Children.Add(new ScrollViewer { Content = panel, MaxHeight = 520 });
            Child = shell;
            Show();
        }

        /// <summary>
        /// A variant shows the full price it produces, for example a base of 200 and a delta of 50
        /// shows 250. A paid extra shows only its surcharge with a plus sign, and a free extra
        /// shows just its name.
        /// </summary>
        private string Caption(ModifierOption option, ModifierGroup group) =>
            group.Kind == ModifierKind.Variant
                ? $"{option.Name}  {MoneyText.Format(_product.Price + option.PriceDelta)}"
                : option.IsPaid ? $"+ {option.Name}  {MoneyText.Format(option.PriceDelta)}" : option.Name;

        private void Toggle(ModifierGroup group, ModifierOption option)
        {
            // Pressing the chosen variant again keeps it, so a variant can be swapped but not
            // cleared.
            if (group.Kind == ModifierKind.Variant) _variant = option;
            else if (_extras.Any(e => e.Id == option.Id)) _extras.RemoveAll(e => e.Id == option.Id);
            else
            {
                // A single group keeps one option; any other group collects several.
                if (group.IsSingle) _extras.RemoveAll(e => group.Options.Any(o => o.Id == e.Id));
                _extras.Add(option);
            }
            Show();
        }

        private void Show()
        {
            // A highlighted key says the line holds the option.
            foreach (var (id, button) in _buttons)
                button.Kind = _variant?.Id == id || _extras.Any(e => e.Id == id) ? Controls.TapKind.Primary : Controls.TapKind.Secondary;
            // Up to three decimals with no trailing zeros: 3 shows as "3" and 2.5 as "2.5".
            _quantity.Text = _amount.ToString("0.###");
            // The base price alone would lie about what the many cost: the line total is the same sum the line itself carries.
            var choice = new ModifierChoice(_variant, _extras.ToList());
            // The per-unit total from TotalOf is multiplied by the amount, for example a per-unit
            // 280 at quantity 2 shows 560.
            _total.Text = MoneyText.Format(choice.TotalOf(_product.Price).Amount * _amount);
            // Any change to the selection or quantity wipes the last refusal, so a stale hint does
            // not stay on screen.
            _problem.Text = string.Empty;
        }

        private void Accept()
        {
            // A null result means the rule accepts the selection; otherwise it is the text to
            // show.
            var why = ModifierChoice.WhyNot(_groups, _variant, _extras);
            if (why is not null) { _problem.Text = why; return; }              // the red hint, and the cashier keeps the screen
            // The note goes only into the returned choice, not the preview one, and the extras are
            // copied into a new list.
            Close(new ModifierAnswer(new ModifierChoice(_variant, _extras.ToList(), _note.Text), _amount));
        }

        public override bool OnKey(Key key, KeyModifiers modifiers = KeyModifiers.None)
        {
            if (key == Key.F5)
            {
                Accept();
                // Returning true marks F5 as handled; every other key falls through to the base
                // dialog.
                return true;
            }
            return base.OnKey(key, modifiers);
        }

        public static async Task<(ModifierChoice Choice, decimal Quantity)?> AskAsync(ProductInfo product, IReadOnlyList<ModifierGroup> groups, decimal quantity)
        {
            var answer = await DialogLayer.Current.ShowAsync(new ModifierDialog(product, groups, quantity));
            // A null answer comes from the cancel button's Close(null) and passes through as null.
            return answer is null ? null : (answer.Choice, answer.Quantity);
        }
    }

    /// <summary>
    /// Carries the accepted choice together with the quantity from the stepper.
    /// </summary>
    public sealed record ModifierAnswer(ModifierChoice Choice, decimal Quantity);
}
