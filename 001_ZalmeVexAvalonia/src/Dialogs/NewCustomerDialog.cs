/*
 * Collects a new customer's details, checks them with CustomerRules.Problem and closes with a
 * CustomerInfo, or null on cancel. The save button and F12 both call SaveAsync, which shows the
 * first problem found in the red message line. Otherwise it looks up the ЕДБ in the store and,
 * only if no card has it, creates a new customer. A _busy flag stops a second save from starting
 * while the first is still waiting on the store. Text typed earlier at the customer box fills
 * either the name or the ЕДБ when the dialog opens.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Core.Ports;
using ZalmeVex.Till;

namespace ZalmeVex.Avalonia.Dialogs;

/// <summary>New customer card: a business, or a person on an invoice. The data is kept, so a
/// later invoice does not have to be typed again.</summary>
public sealed class NewCustomerDialog : Dialog<CustomerInfo>
{
    readonly ICustomerStore _customers;
    /// <summary>
    /// Passed to CreateAsync with each new customer and not used anywhere else here.
    /// </summary>
    readonly long _userId;

    readonly TextBox _name = Box();
    readonly TextBox _edb = Box();
    readonly TextBox _address = Box();
    readonly TextBox _city = Box();
    readonly TextBox _phone = Box();
    readonly TextBox _email = Box();

    /// <summary>
    /// Starts empty and is set only when validation fails; a later successful save closes the
    /// dialog instead of clearing it.
    /// </summary>
    readonly TextBlock _message = new()
    {
        FontSize = 14, Foreground = Ui.Red, TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 8, 0, 0),
    };

    /// <summary>
    /// True while SaveAsync is waiting on the store, so a double click or F12 during that wait is
    /// ignored.
    /// </summary>
    bool _busy;

    /// <summary>The name or ЕДБ already typed at the customer box, if there is any.</summary>
    public NewCustomerDialog(ICustomerStore customers, long userId, string? search = null)
        : base(width: 620)
    {
        _customers = customers;
        _userId = userId;

        var title = Caption("Нов купувач");
        title.Margin = new Thickness(0, 0, 0, 6);

        var fields = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,12,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto"),
        };
        Place(fields, "Назив *", _name, row: 0, column: 0, span: true);
        Place(fields, "ЕДБ (за фирма)", _edb, row: 1, column: 0);
        Place(fields, "Телефон", _phone, row: 1, column: 2);
        Place(fields, "Адреса *", _address, row: 2, column: 0);
        Place(fields, "Град *", _city, row: 2, column: 2);
        Place(fields, "Е-пошта", _email, row: 3, column: 0, span: true);

        var note = new TextBlock
        {
            Text = "* задолжително; и телефон или е-пошта, за фактурата да стигне до купувачот.",
            FontSize = 13, Foreground = Ui.Muted, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 10, 0, 0),
        };

        var save = new Tap("Зачувај и избери", "F12", TapKind.Accent, null, 17) { Width = 230, Height = 58 };
        save.Click += async (_, _) => await SaveAsync();
        var cancel = new Tap("Откажи", "Esc", TapKind.Secondary, null, 17) { Width = 170, Height = 58 };
        cancel.Click += (_, _) => Close(null);
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 14, 0, 0),
        };
        buttons.Children.Add(save);
        buttons.Children.Add(cancel);

        var body = new StackPanel();
        body.Children.Add(title);
        body.Children.Add(fields);
        body.Children.Add(note);
        body.Children.Add(_message);
        body.Children.Add(buttons);
        Child = body;

        // What was being keyed at the customer box becomes the name, or, if it is a number, the ЕДБ,
        // so nobody types the same thing twice.
        var keyed = (search ?? string.Empty).Trim();
        // The length check matters because All is true on an empty sequence. Example: " 123 "
        // trims to "123", and if CustomerRules.Edb gives only digits it goes to ЕДБ; "Ana" goes to
        // the name.
        if (keyed.Length > 0 && CustomerRules.Edb(keyed).All(char.IsDigit)) _edb.Text = keyed;
        else _name.Text = keyed;

        // Posted to the UI thread so focus is requested after attaching finishes. It runs on every
        // attach, not only the first.
        AttachedToVisualTree += (_, _) => Dispatcher.UIThread.Post(
            () => _name.Focus());
    }

    public override bool OnKey(Key key, KeyModifiers modifiers = KeyModifiers.None)
    {
        // Fire-and-forget, because OnKey cannot await; returning true marks F12 as handled.
        if (key == Key.F12) { _ = SaveAsync(); return true; }
        return base.OnKey(key, modifiers);
    }

    static TextBox Box() => new() { FontSize = 17, Height = 44, VerticalContentAlignment = VerticalAlignment.Center };

    static void Place(Grid grid, string label, TextBox box, int row, int column, bool span = false)
    {
        var cell = new StackPanel
        {
            Spacing = 2,
            Margin = new Thickness(0, 4, 0, 0),
            Children =
            {
                new TextBlock { Text = label, FontSize = 13, Foreground = Ui.Muted },
                box,
            },
        };
        Grid.SetRow(cell, row);
        Grid.SetColumn(cell, column);
        // Three columns covers both field columns and the 12-pixel gap between them.
        if (span) Grid.SetColumnSpan(cell, 3);
        grid.Children.Add(cell);
    }

    async System.Threading.Tasks.Task SaveAsync()
    {
        if (_busy) return;
        var problem = CustomerRules.Problem(
            Trimmed(_name), Trimmed(_edb), Trimmed(_address), Trimmed(_city), Trimmed(_phone), Trimmed(_email));
        // This returns before _busy is set, so nothing is stored and the user can correct the
        // fields and save again.
        if (problem is not null) { _message.Text = problem; return; }

        _busy = true;
        try
        {
            // An ЕДБ that already has a card picks that customer instead of making a second one.
            var edb = Trimmed(_edb).Length > 0 ? CustomerRules.Edb(Trimmed(_edb)) : string.Empty;
            // A blank ЕДБ skips the lookup and goes straight to creating a customer.
            if (edb.Length > 0)
            {
                var existing = await _customers.FindByEdbAsync(edb);
                if (existing is not null)
                {
                    // Awaited so the notice is dismissed before the dialog closes with the
                    // existing card.
                    await DialogLayer.Current.ShowAsync(new MessageDialog(
                        $"Купувач со ова ЕДБ веќе постои: „{existing.Name}“. Тој е избран."));
                    Close(existing);
                    return;
                }
            }

            var customer = await _customers.CreateAsync(
                Trimmed(_name), edb, Trimmed(_address), Trimmed(_city),
                Trimmed(_phone), Trimmed(_email), _userId);
            Close(customer);
        }
        finally
        {
            // Also runs if the store throws, so a failed save does not block later attempts.
            _busy = false;
        }
    }

    /// <summary>
    /// A null Text counts as empty.
    /// </summary>
    static string Trimmed(TextBox box) => (box.Text ?? string.Empty).Trim();
}
