/*
 * Shows the list of happy hour price rules and edits one rule at a time in a modal dialog.
 * HappyHourPage builds a HappyHourEditing from the context's services and first asks it for owner
 * text. When that text comes back, the page turns read-only, shows the text in a banner and hides
 * the add, edit and delete buttons. The rules load after that check each time the page attaches to
 * the visual tree, and they reload after each save and each delete that reports success.
 * HappyHourRuleDialog turns a PriceRule into form controls and checks the input with
 * HappyHourEditing.WhyNot. It closes with an edited copy of the rule, or with null on cancel.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Avalonia.Admin;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Avalonia.Screens;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Ports;
using ZalmeVex.Till;

namespace ZalmeVex.Avalonia.Dialogs;

/// <summary>
/// Листата на правилата за Среќен час од картичката Попусти, со тоа дали
/// секое правило важи во моментов. Кога правилата ги уредува Stratus,
/// страницата само ги прикажува.
/// </summary>
public sealed class HappyHourPage : PageDialog
{
    readonly AdminContext _context;
    readonly HappyHourEditing _editing;
    readonly IMasterDataStore _masterData;
    readonly Border _owned;
    readonly TextBlock _ownedText = new()
    {
        FontSize = 14, Foreground = Ui.Brush("#0D47A1"), TextWrapping = TextWrapping.Wrap,
        Text = "Овие правила се уредуваат во Stratus (galreRo подесувања → Среќен час). " +
               "Касата ги добива сама, за неколку секунди по секоја промена.",
    };
    readonly CatalogueList _list = new([new("", "*")]);
    readonly Tap _add, _edit, _delete;
    /// <summary>
    /// Set only by DecideOwnerAsync. Until that runs it is false, so editing is allowed.
    /// </summary>
    bool _readOnly;

    public HappyHourPage(AdminContext context) : base("Среќен час", 860, 600)
    {
        ArgumentNullException.ThrowIfNull(context);
        _context = context;
        var services = context.Services;
        _masterData = services.GetRequiredService<IMasterDataStore>();
        // ISettingsStore and BackendSelection come from GetService and may be null. The other
        // three use GetRequiredService, which throws if the service is not registered.
        _editing = new HappyHourEditing(
            services.GetRequiredService<IPriceRuleStore>(),
            services.GetRequiredService<HappyHour>(),
            services.GetRequiredService<IAuditLog>(),
            services.GetService<ISettingsStore>(),
            services.GetService<BackendSelection>());

        // Stays hidden until DecideOwnerAsync gets owner text back. When the banner does show, it
        // carries that returned text in place of _ownedText's default wording.
        _owned = new Border
        {
            Background = Ui.Brush("#E3F2FD"), Padding = new Thickness(14, 8),
            Margin = new Thickness(0, 0, 0, 10), IsVisible = false, Child = _ownedText,
        };
        var explanation = new TextBlock
        {
            Text = "Попуст во проценти на избрани групи и артикли, во избрани денови и часови. " +
                   "Се дава на ставката кога ќе се нарача и останува на неа и по истекот на часот. " +
                   "На сметката се гледа како попуст. Не се собира со попуст што го дава келнерот — " +
                   "поголемиот останува.",
            FontSize = 14, Foreground = Ui.Muted, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 10),
        };
        // Activating a row takes the same path as the Измени button. The task is discarded so the
        // handler stays synchronous.
        _list.Activated += () => _ = EditAsync();
        // Explanation and banner dock to the top in that order. The list is added last without a
        // dock, so it fills the remaining space.
        var layout = new DockPanel();
        DockPanel.SetDock(explanation, Dock.Top);
        DockPanel.SetDock(_owned, Dock.Top);
        layout.Children.Add(explanation);
        layout.Children.Add(_owned);
        layout.Children.Add(_list);
        Body = layout;

        _add = new Tap("+ Нов", kind: TapKind.Primary) { Width = 190, Height = 56 };
        // A new rule from HappyHourEditing.NewRule goes straight into the dialog, so no row has to
        // be selected.
        _add.Click += async (_, _) => await EditAsync(HappyHourEditing.NewRule());
        _edit = new Tap("Измени") { Width = 190, Height = 56, Margin = new Thickness(8, 0) };
        _edit.Click += async (_, _) => await EditAsync();
        _delete = new Tap("Избриши", kind: TapKind.Cancel) { Width = 190, Height = 56 };
        _delete.Click += async (_, _) => await DeleteAsync();
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left,
        };
        buttons.Children.Add(_add);
        buttons.Children.Add(_edit);
        buttons.Children.Add(_delete);
        SetFooter(buttons);

        // Runs on every attach, so reopening the page re-checks the owner and reloads the rules.
        // The owner check runs first, so the banner and buttons are already set when the rows
        // appear.
        AttachedToVisualTree += async (_, _) =>
        {
            await DecideOwnerAsync();
            await ShowRulesAsync();
        };
    }

    /// <summary>Одлучува дали правилата ги уредува Stratus, и чиј текст ќе го каже касата.</summary>
    private async Task DecideOwnerAsync()
    {
        // A null result means the rules are edited here. Any other value becomes the banner text
        // and makes the page read-only.
        var owner = await _editing.OwnerTextAsync();
        if (owner != null)
        {
            _ownedText.Text = owner;
        }
        _readOnly = owner != null;
        _owned.IsVisible = _readOnly;
        _add.IsVisible = !_readOnly;
        _edit.IsVisible = !_readOnly;
        _delete.IsVisible = !_readOnly;
    }

    private async Task ShowRulesAsync()
    {
        var rules = await _editing.RulesAsync();
        // Each row's tag is the PriceRule itself, which is what EditAsync and DeleteAsync read
        // back through SelectedTag. IsOnNow is evaluated only at load, so the on-now text reflects
        // the time of the last reload.
        _list.SetRows(rules.Select(r => new CatalogueRow(
            r, [HappyHourEditing.RowText(r, _editing.IsOnNow(r))])));
    }

    private async Task EditAsync()
    {
        // Does nothing when the page is read-only or no rule row is selected.
        if (_readOnly || _list.SelectedTag is not PriceRule rule)
        {
            return;
        }
        await EditAsync(rule);
    }

    private async Task EditAsync(PriceRule rule)
    {
        var dialog = new HappyHourRuleDialog(rule, _masterData, _context.Dialogs);
        // A null result is what the dialog's cancel button closes with. In that case nothing is
        // saved and the list is left as it was.
        var saved = await DialogLayer.Current.ShowAsync(dialog);
        if (saved == null)
        {
            return;
        }
        await _editing.SaveAsync(saved, _context.User);
        await ShowRulesAsync();
    }

    private async Task DeleteAsync()
    {
        if (_list.SelectedTag is not PriceRule rule)
        {
            return;
        }
        // The rule list reloads only when HappyHourEditing reports that the delete happened.
        if (await _editing.DeleteAsync(_context.Dialogs, this, rule, _context.User))
        {
            await ShowRulesAsync();
        }
    }
}

/// <summary>
/// Уредувањето на едно правило: име, проценти, дени, часот од и до, и
/// производите и групите на коишто важи.
/// </summary>
public sealed class HappyHourRuleDialog : Dialog<PriceRule>
{
    readonly PriceRule _rule;
    readonly IMasterDataStore _masterData;
    readonly ITillDialogs _dialogs;
    readonly TextBox _name;
    readonly NumericUpDown _percent;
    readonly List<(RuleDays Day, CheckBox Box)> _days = [];
    readonly TimePicker _from = Time();
    readonly TimePicker _to = Time();
    readonly CheckBox _active = Ui.ToggleLine("Активен");
    readonly CatalogueCheckList _groups = new(2);
    readonly CatalogueCheckList _products = new(2);
    readonly TextBox _search;
    readonly HashSet<long> _chosenProducts;
    List<ProductInfo> _allProducts = [];

    public HappyHourRuleDialog(PriceRule rule, IMasterDataStore masterData, ITillDialogs dialogs) : base(900, 640)
    {
        ArgumentNullException.ThrowIfNull(rule);
        _rule = rule;
        _masterData = masterData;
        _dialogs = dialogs;

        // Mask of the five working days, used to decide whether the weekday box starts ticked.
        const RuleDays weekdays = RuleDays.Monday | RuleDays.Tuesday | RuleDays.Wednesday
                              | RuleDays.Thursday | RuleDays.Friday;
        // The weekday box starts ticked only when all five working days are set. The weekend box
        // starts ticked when either Saturday or Sunday is set.
        var dayBoxes = new[]
        {
            new CheckBox { Content = "Работни денови", IsChecked = (rule.Days & weekdays) == weekdays },
            new CheckBox { Content = "Викенд", IsChecked = (rule.Days & (RuleDays.Saturday | RuleDays.Sunday)) != 0 },
        };
        (RuleDays, CheckBox)[] pairs =
        [
            (RuleDays.Monday, dayBoxes[0]), (RuleDays.Tuesday, dayBoxes[0]), (RuleDays.Wednesday, dayBoxes[0]),
            (RuleDays.Thursday, dayBoxes[0]), (RuleDays.Friday, dayBoxes[0]),
            (RuleDays.Saturday, dayBoxes[1]), (RuleDays.Sunday, dayBoxes[1]),
        ];
        // Maps each day to the box that stands for it. SaveAsync ORs together the days of every
        // ticked box, so a rule holding only Saturday saves back as Saturday and Sunday.
        _days = [.. pairs];
        // Builds the picker value from hour and minute only. For example, 17:30 gives 17 * 60 + 30
        // = 1050 minutes.
        _from.SelectedTime = TimeSpan.FromMinutes(rule.From.Hour * 60 + rule.From.Minute);
        _to.SelectedTime = TimeSpan.FromMinutes(rule.To.Hour * 60 + rule.To.Minute);
        _name = new TextBox { Text = rule.Name, MinWidth = 320 };
        // The allowed range is 0.01 to 99. SaveAsync clamps to the same range again and turns a
        // null value into 0.01.
        _percent = new NumericUpDown
        {
            Value = rule.Percent.Value, Minimum = new decimal(0.01), Maximum = 99,
            FormatString = "0", Width = 120,
        };
        _active.IsChecked = rule.IsActive;
        // A separate set of product ids, so ticks made while the list is filtered survive later
        // searches. The incoming rule's list is left as it was.
        _chosenProducts = [.. rule.ProductIds];
        _search = new TextBox { Watermark = "Барај производ…", MinWidth = 320 };
        // Every keystroke re-filters the product list from _allProducts.
        _search.TextChanged += (_, _) => FillProducts();

        // An empty Id marks a rule that is not stored yet.
        Title = rule.Id == Guid.Empty ? "Нов попуст" : "Попуст";

        // Rows 0 to 4 hold the fields, row 5 takes the remaining height for the group and product
        // lists, and row 6 holds the footer.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto,*,Auto"),
        };

        // Puts the caption in column 0 and the control in column 1 of the same row.
        void AddRow(int row, string label, Control control)
        {
            var caption = Ui.Text(label, 15);
            control.Margin = new Thickness(0, 3);
            Grid.SetRow(caption, row);
            Grid.SetRow(control, row);
            Grid.SetColumn(control, 1);
            grid.Children.Add(caption);
            grid.Children.Add(control);
        }

        AddRow(0, "Име (што гледа келнерот)", _name);
        AddRow(1, "Попуст (%)", _percent);
        AddRow(2, "Активен", _active);

        var days = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16 };
        foreach (var box in dayBoxes)
        {
            days.Children.Add(box);
        }
        AddRow(3, "Денови", days);

        var clock = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        clock.Children.Add(_from);
        clock.Children.Add(Ui.Text("до", 15));
        clock.Children.Add(_to);
        AddRow(4, "Часот", clock);

        // Groups get one third of the width and products two thirds, with a 16-pixel gap between
        // them. Groups span rows 1 and 2, so they sit beside both the search box and the product
        // list.
        var lists = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,16,2*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,*"),
        };
        lists.Children.Add(Head("Групи"));
        Grid.SetRow(_groups, 1);
        Grid.SetRowSpan(_groups, 2);
        lists.Children.Add(_groups);
        var productsHead = Head("Артикли");
        Grid.SetColumn(productsHead, 2);
        lists.Children.Add(productsHead);
        Grid.SetRow(_search, 1);
        Grid.SetColumn(_search, 2);
        _search.Margin = new Thickness(0, 0, 0, 6);
        lists.Children.Add(_search);
        Grid.SetRow(_products, 2);
        Grid.SetColumn(_products, 2);
        lists.Children.Add(_products);
        Grid.SetRow(lists, 5);
        Grid.SetColumnSpan(lists, 2);
        grid.Children.Add(lists);

        var save = new Tap("Зачувај") { Width = 220 };
        save.Click += async (_, _) => await SaveAsync();
        var cancel = new Tap("Откажи") { Width = 180 };
        // Closing with null tells HappyHourPage.EditAsync that nothing was saved.
        cancel.Click += (_, _) => Close(null);
        var footer = new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
        };
        footer.Children.Add(save);
        footer.Children.Add(cancel);
        Grid.SetRow(footer, 6);
        Grid.SetColumnSpan(footer, 2);
        grid.Children.Add(footer);

        var scroll = new ScrollViewer
        {
            Content = grid,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        Child = scroll;

        // Tags are product ids boxed in FillProducts. Toggles keep _chosenProducts in step with
        // what the user ticks in the visible, filtered list.
        _products.Toggled += (tag, on) =>
        {
            if (on)
            {
                _chosenProducts.Add((long)tag);
                return;
            }
            _chosenProducts.Remove((long)tag);
        };
        // Groups and products load on attach, not in the constructor.
        AttachedToVisualTree += async (_, _) => await LoadListsAsync();
    }

    /// <summary>
    /// A 24-hour picker with one-minute steps. Hours and minutes are the only parts that reach the
    /// rule.
    /// </summary>
    private static TimePicker Time() => new()
    {
        ClockIdentifier = "24HourClock", MinuteIncrement = 1, FontSize = 15, Height = 40,
    };

    private static TextBlock Head(string text) => new()
    {
        Text = text, FontSize = 14, FontWeight = FontWeight.Bold, Foreground = Ui.Muted,
        Margin = new Thickness(0, 0, 0, 4),
    };

    private async Task LoadListsAsync()
    {
        // Groups start ticked when their id is in the rule's GroupIds. Products take their ticks
        // from _chosenProducts in FillProducts.
        var (groups, products) = await HappyHourEditing.CatalogueAsync(_masterData);
        _groups.SetItems(groups.Select(
            g => ((object)g.Id, g.Name, _rule.GroupIds.Contains(g.Id))));
        _allProducts = [.. products];
        FillProducts();
    }

    /// <summary>Артиклите по пребарувањето, со избраните потврдени.</summary>
    private void FillProducts()
    {
        // A blank or whitespace-only search shows every product. Otherwise products match on a
        // case-insensitive substring of the name, using the current culture.
        var needle = (_search.Text ?? string.Empty).Trim();
        _products.SetItems(_allProducts
            .Where(p => needle.Length == 0
                        || p.Name.Contains(needle, StringComparison.CurrentCultureIgnoreCase))
            .Select(p => ((object)p.Id, p.Name, _chosenProducts.Contains(p.Id))));
    }

    private static TimeOnly TimeOf(TimePicker picker)
    {
        // A picker with no time selected counts as midnight. Seconds are dropped.
        var time = picker.SelectedTime ?? TimeSpan.Zero;
        return new TimeOnly(time.Hours, time.Minutes);
    }

    private async Task SaveAsync()
    {
        // Starts from RuleDays.None, so no ticked box gives RuleDays.None.
        var days = _days.Where(d => d.Box.IsChecked == true).Aggregate(RuleDays.None, (all, d) => all | d.Day);
        // Groups are read from the checklist, which always shows every group. Products come from
        // _chosenProducts, because hidden products would be missing from the filtered list's
        // checks.
        var groups = _groups.Checked.Cast<long>().ToList();
        var from = TimeOf(_from);
        var to = TimeOf(_to);

        // A non-null result is a message shown to the user. The dialog then stays open with its
        // input kept.
        var why = HappyHourEditing.WhyNot(_name.Text ?? string.Empty, days, from, to,
            groups.Count, _chosenProducts.Count);
        if (why != null)
        {
            await _dialogs.InformAsync(this, why);
            return;
        }
        // The result is a copy of the incoming rule, so Id and any fields this dialog does not
        // edit travel through unchanged; an empty Id is shown here as a new rule.
        Close(_rule with
        {
            Name = (_name.Text ?? string.Empty).Trim(),
            Percent = ZalmeVex.Core.Domain.Percent.FromDecimal(
                Math.Clamp(_percent.Value ?? new decimal(0.01), new decimal(0.01), 99)),
            Days = days, From = from, To = to,
            IsActive = _active.IsChecked == true,
            GroupIds = groups,
            ProductIds = [.. _chosenProducts],
        });
    }
}
