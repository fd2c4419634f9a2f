/*
 * Builds the admin page for editing the quick-sale keys and a small palette dialog for picking a
 * key's colour. The page only holds the controls; the QuickLayoutEditing instance keeps the key
 * list, and every change goes through it. After each change, ShowAsync rebuilds the list rows and
 * the hint from that state, and the affected row is then selected again. Loading starts when the
 * page is attached to the visual tree, and saving passes the chosen starting screen only when the
 * editing state asks for one.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using ZalmeVex.Avalonia.Admin;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Avalonia.Screens;
using ZalmeVex.Core.Application;
using ZalmeVex.Data;
using ZalmeVex.Till;
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Core.Ports;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ZalmeVex.Avalonia.Dialogs
{
    /// <summary>
    /// The quick-sale keys: which articles sit on the keys, their order and colour, and the
    /// starting screen in Продавница mode. Keys without an article are shown in red.
    /// </summary>
    public sealed class QuickLayoutPage : PageDialog
    {
        /// <summary>
        /// Holds the services that QuickLayoutEditing is built from, and the dialog service used
        /// for adding keys and for the save toast.
        /// </summary>
        private readonly AdminContext _context;
        /// <summary>
        /// Keeps the key list and all the editing rules, so the page itself keeps no copy of the
        /// keys.
        /// </summary>
        private readonly QuickLayoutEditing _editing;
        private readonly CatalogueList _list;
        private readonly TextBlock _hint;
        private readonly ComboBox _screen;

        public QuickLayoutPage(AdminContext context) : base("Копчиња за брза продажба", 1000, 680)
        {
            // Four columns: key number, key caption, price and colour.
            _list = new(new CatalogueColumn("#", "60", true), new CatalogueColumn("Копче", "*", false), new CatalogueColumn("Цена", "140", true), new CatalogueColumn("Боја", "140", false));

            //  The hint goes red when there are too many keys.
            _hint = new TextBlock { FontSize = 14, TextWrapping = TextWrapping.Wrap, Margin = new(0, 0, 0, 10), MinHeight = 38 };

            //  The starting screen applies only in Продавница mode.
            _screen = new()
            {
                FontSize = 16,
                Height = 42,
                Width = 430,
                ItemsSource = QuickLayoutEditing.ScreenTexts
            };

            // Checked only after the controls exist, but before anything reads the context's
            // services.
            _context = context ?? throw new ArgumentNullException(nameof(context));
            var services = _context.Services;
            // The settings store is fetched with GetService and may be null, while each of the
            // other services must be registered or GetRequiredService throws.
            _editing = new(services.GetRequiredService<IQuickLayoutStore>(), services.GetRequiredService<IMasterDataStore>(), services.GetRequiredService<ProductLookup>(), services.GetRequiredService<TerminalSettings>(), services.GetService<ISettingsStore>());

            DockPanel body = new();
            DockPanel.SetDock(_hint, Dock.Top);
            body.Children.Add(_hint);

            // The starting screen chooser is only added when the editing state asks for it, and it
            // is docked at the bottom.
            if (_editing.AsksScreen)
            {
                StackPanel screen = new() { Spacing = 4, Margin = new(0, 12, 0, 0) };
                screen.Children.Add(Ui.Text("Почетен екран во режим „Продавница“", 14, Ui.Muted, FontWeight.Normal));
                screen.Children.Add(_screen);
                DockPanel.SetDock(screen, Dock.Bottom);
                body.Children.Add(screen);
            }
            // Added last, so by DockPanel's default last-child fill the list takes the space left
            // between the hint and the chooser.
            body.Children.Add(_list);

            Tap add = Side("Додади артикл", TapKind.Good, AddAsync);
            Tap remove = Side("Отстрани", TapKind.Bad, () => Run(Remove));
            Tap up = new("▲", null, TapKind.Secondary, null, 18) { Width = 105, Height = 60 };
            up.Click += (_, _) => MoveSelected(-1);
            Tap down = new("▼", null, TapKind.Secondary, null, 18) { Width = 105, Height = 60, Margin = new(10, 0, 0, 0) };
            down.Click += (_, _) => MoveSelected(1);
            StackPanel order = new() { Orientation = Orientation.Horizontal, Margin = new(0, 12, 0, 0) };
            order.Children.Add(up);
            order.Children.Add(down);
            Tap colour = Side("Боја", TapKind.Secondary, ChooseColourAsync);
            StackPanel side = new() { Width = 220, Spacing = 8, Margin = new(20, 38, 0, 0) };
            side.Children.Add(add);
            side.Children.Add(remove);
            side.Children.Add(order);
            side.Children.Add(colour);
            // Docked right, so the body added after it fills the rest of the page.
            DockPanel.SetDock(side, Dock.Right);

            DockPanel page = new();
            page.Children.Add(side);
            page.Children.Add(body);
            Body = page;

            AddButton("Зачувај", SaveAsync, TapKind.Good, 170);
            // Runs on every attach, so the keys are reloaded from the stores each time the page is
            // shown again.
            AttachedToVisualTree += async (_, _) => await LoadAsync();
        }

        private static Tap Side(string text, TapKind kind, Func<Task> action)
        {
            Tap tap = new(text, null, kind, null, 16) { Height = 60 };
            // The async lambda leaves the click handler as soon as the action awaits, so errors in
            // the action are not caught here.
            tap.Click += async (_, _) => await action();
            return tap;
        }

        /// <summary>
        /// Wraps a synchronous action so it fits the Func&lt;Task&gt; that Side expects.
        /// </summary>
        private static Task Run(Action action)
        {
            action();
            return Task.CompletedTask;
        }

        private async Task LoadAsync()
        {
            // The returned index is the stored starting screen and is applied to the chooser
            // before the rows are drawn.
            int index = await _editing.LoadAsync();
            if (_editing.AsksScreen)
            {
                _screen.SelectedIndex = index;
            }

            await ShowAsync();
        }

        private async Task ShowAsync()
        {
            var rows = await _editing.RowsAsync();
            // Row keys are zero-based, so key number 3 becomes row 2, the index that Select and
            // the editing methods use. Keys without a product get a red foreground.
            _list.SetRows(rows.Select(r => new CatalogueRow(r.Number - 1, [r.Number.ToString(), r.Caption, r.Price, r.Colour], r.Product is null ? Ui.Red : null)));
            _hint.Foreground = _editing.TooMany ? Ui.Red : Ui.Muted;
            _hint.Text = _editing.HintText;
        }

        /// <summary>
        /// The list reports -1 when nothing is selected, and that becomes null here.
        /// </summary>
        private int? Selected => _list.SelectedIndex >= 0 ? _list.SelectedIndex : null;

        private async Task AddAsync()
        {
            // The callback shows a product list whenever the editing state has several candidates
            // for the typed text. A null result means nothing was added, and the list is left as
            // it was.
            if (await _editing.AddAsync(_context.Dialogs, this, (text, candidates) => DialogLayer.Current.ShowAsync<ProductInfo>(new ProductListDialog(text, candidates))) is int index)
            {
                await ShowAsync();
                _list.Select(index);
            }
        }

        private void Remove()
        {
            if (Selected is not int index)
            {
                return;
            }

            // The returned index is the row to select after the removal.
            int empty = _editing.Remove(index);
            // Not awaited, so the synchronous Remove can return while the list redraws.
            _ = ShowThenSelectAsync(empty);
        }

        private void MoveSelected(int direction)
        {
            // A null result from MoveSelected means the key was not moved, and the list is then
            // left untouched.
            if (Selected is not int index || _editing.MoveSelected(index, direction) is not int to)
            {
                return;
            }

            _ = ShowThenSelectAsync(to);
        }

        private async Task ShowThenSelectAsync(int index)
        {
            await ShowAsync();
            _list.Select(index);
        }

        /// <summary>Lets the selected key's colour be picked from the palette; a cancelled choice changes nothing.</summary>
        private async Task ChooseColourAsync()
        {
            // A null from the palette dialog means it was cancelled, so no colour is set.
            if (Selected is not int index || await DialogLayer.Current.ShowAsync(new QuickLayoutColourDialog()) is not { } choice)
            {
                return;
            }

            _editing.SetColour(index, choice);
            await ShowThenSelectAsync(index);
        }

        private async Task SaveAsync()
        {
            // Passes null when the chooser is hidden or nothing is picked.
            await _editing.SaveAsync(_editing.AsksScreen && _screen.SelectedIndex >= 0 ? _screen.SelectedIndex : null);

            // Shown only after SaveAsync finishes; if it throws, there is no toast.
            _context.Dialogs.Toast(this, "Зачувано.");
        }
    }

    /// <summary>The palette colours as swatches, and a cancel button.</summary>
    public sealed class QuickLayoutColourDialog : Dialog<string>
    {
        public QuickLayoutColourDialog() : base(560)
        {
            StackPanel body = new() { Spacing = 12 };
            body.Children.Add(Caption("Боја", 19));
            WrapPanel swatches = new() { HorizontalAlignment = HorizontalAlignment.Center };
            foreach (string colour in ButtonLookDialog.Palette)
            {
                // The swatch has no content and shows the palette colour through its brush.
                Tap swatch = new((Control?)null, TapKind.Plain, Ui.Brush(colour)) { Width = 76, Height = 56, Margin = new(0, 0, 8, 8) };
                // The dialog's result is the palette's colour string itself.
                swatch.Click += (_, _) => Close(colour);
                swatches.Children.Add(swatch);
            }

            body.Children.Add(swatches);
            Tap none = new("Откажи", null, TapKind.Bad, null, 17) { Height = 58 };
            none.Click += (_, _) => Close(null);
            body.Children.Add(none);
            Child = body;
        }
    }
}
