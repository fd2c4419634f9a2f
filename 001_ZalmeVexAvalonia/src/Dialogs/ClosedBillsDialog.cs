/*
 * Lists the bills closed between two picked dates, with each waiter's name and a footer total of
 * receipts net of voids. Changing either date reloads the list, and a load counter drops the
 * result of a load that a newer one has overtaken. Selecting a row enables the void, details and
 * invoice buttons. Those three actions share a busy flag, so a tap that arrives while one of them
 * is awaiting is ignored. A successful void reloads the list.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Domain.Documents;
using ZalmeVex.Core.Ports;
using ZalmeVex.Till;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ZalmeVex.Avalonia.Dialogs;

/// <summary>
/// Затворени сметки за избран период: на секој ред времето на затворањето (со датум кога периодот
/// опфаќа повеќе денови), со детали, повторно печатење на фактура и сторнирање.
/// </summary>
public sealed class ClosedBillsDialog : Dialog<string>
{
    /// <summary>
    /// Rows for which ClosedBillVoiding.IsSpent returns true are drawn in this colour; every other
    /// row gets null.
    /// </summary>
    private static readonly IBrush Spent = Ui.Brush("#96A0AA");
    private readonly ClosedBillVoiding _voiding;
    private readonly ServiceTable<ClosedDocumentInfo> _list;
    private readonly IMasterDataStore _masterData;
    private readonly Tap _void, _details, _invoice;
    private readonly IServiceProvider _services;
    private readonly CalendarDatePicker _from, _to;
    private readonly TextBlock _summary;
    /// <summary>
    /// Set while the invoice, details or void action is awaiting; their guards return early while
    /// it is true.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Each LoadAsync takes the next number from this counter, so a load can tell that another
    /// started after it.
    /// </summary>
    private int _loads;

    public ClosedBillsDialog(IServiceProvider services, UserInfo user) : base(890)
    {
        // Six columns, in the same order as the six cells LoadAsync builds for each row.
        _list = new ServiceTable<ClosedDocumentInfo>(
            [new ServiceColumn("Бр.", 70, true), new ServiceColumn("Време", 110, false),
            new ServiceColumn("Маса", 0, false), new ServiceColumn("Келнер", 130, false),
            new ServiceColumn("Износ", 130, true), new ServiceColumn("Состојба", 190, false)], 46, 16);
        _void = new Tap("Сторнирај сметка", null, TapKind.Danger) { Width = 240, Height = 60 };
        _details = new Tap("Детали") { Width = 170, Height = 60, Margin = new Thickness(12, 0, 0, 0) };
        _invoice = new Tap("Фактура") { Width = 170, Height = 60, Margin = new Thickness(12, 0, 0, 0) };
        _from = ReportsPage.DateBox();
        _to = ReportsPage.DateBox();
        _summary = Ui.Text(string.Empty, 15, Ui.Muted);
        _masterData = services.GetRequiredService<IMasterDataStore>();
        _services = services;
        _voiding = new ClosedBillVoiding(services, services.GetRequiredService<ITillDialogs>(), user);
        Height = BillListFrame.FitHeight(650);
        var close = new Tap("Затвори", "Esc") { Width = 170, Height = 60 };
        close.Click += (_, _) => Close();
        _void.Click += (_, _) => VoidAsync();
        var footer = new DockPanel { Margin = new Thickness(0, 14, 0, 0) };
        DockPanel.SetDock(close, Dock.Right);
        footer.Children.Add(close);
        _details.Click += (_, _) => DetailsAsync();
        var center = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left };
        center.Children.Add(_void);
        center.Children.Add(_details);
        _invoice.Click += (_, _) => InvoiceAsync();
        center.Children.Add(_invoice);
        footer.Children.Add(center);
        _list.SelectionChanged += ShowSelection;
        _list.Activated += _ => DetailsAsync();
        _from.SelectedDateChanged += (_, _) => LoadAsync();
        _to.SelectedDateChanged += (_, _) => LoadAsync();
        var today = new Tap("Денес", fontSize: 15)
        { Width = 130, Height = 46, Margin = new Thickness(10, 0, 0, 0) };
        today.Click += (_, _) => ShowTodayAsync();
        var period = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Margin = new Thickness(0, 0, 0, 12) };
        period.Children.Add(Ui.Text("Од датум", 16));
        period.Children.Add(_from);
        period.Children.Add(Ui.Text("До датум", 16));
        period.Children.Add(_to);
        period.Children.Add(today);
        foreach (var text in period.Children.OfType<TextBlock>())
        {
            text.VerticalAlignment = VerticalAlignment.Center;
        }
        var heading = new StackPanel();
        heading.Children.Add(BillListFrame.Title(user.IsSupervisor ? "Затворени сметки" : "Затворени сметки — мои"));
        heading.Children.Add(period);
        _summary.Margin = new Thickness(0, 8, 0, 0);
        Child = BillListFrame.Build(heading, _list, _summary, footer);
        // The first attach sets today's trading day, whose date change loads it; later ones load again.
        AttachedToVisualTree += (_, _) => _ = _from.SelectedDate is null ? ShowTodayAsync() : LoadAsync();
    }

    /// <summary>Shows today's trading day (after the day's Z, the next).</summary>
    private async Task ShowTodayAsync() =>
        _from.SelectedDate = _to.SelectedDate = (await _voiding.TodayAsync()).ToDateTime(TimeOnly.MinValue);

    /// <summary>
    /// A cleared picker counts as today's date on the local clock. The initial dates come from
    /// _voiding.TodayAsync, which can differ from it.
    /// </summary>
    private DateOnly First => DateOnly.FromDateTime(_from.SelectedDate ?? DateTime.Today);
    private DateOnly Last => DateOnly.FromDateTime(_to.SelectedDate ?? DateTime.Today);

    private async Task LoadAsync()
    {
        // Example: the user changes From and then To, so the calls take numbers 1 and 2; when the
        // first call's fetch returns, _loads is already 2, and the first call returns without
        // touching the rows.
        var load = ++_loads;
        var all = await _voiding.BetweenAsync(First, Last);
        if (load != _loads) return;
        // Only the first 1000 bills in the order BetweenAsync returns are listed, while the
        // summary below is computed over all of them.
        var bills = all.Take(1000).ToList();
        // Each distinct owner is looked up once; an owner with no user record is shown by the
        // numeric id as text.
        var waiters = new Dictionary<long, string>();
        foreach (var id in bills.Select(b => b.OwnerUserId).Distinct())
        {
            waiters[id] = (await _masterData.GetUserAsync(id))?.DisplayName ?? id.ToString();
        }
        // When First and Last differ, the time column adds day and month and drops seconds, so
        // that bills from different days stay distinguishable.
        var showDate = First != Last;
        _list.SetRows(bills.Select(bill => new ServiceRow<ClosedDocumentInfo>(bill, new[]
        {
            bill.Number.ToString(), bill.ClosedAt.ToString(showDate ? "dd.MM. HH:mm" : "HH:mm:ss"),
            ClosedBillVoiding.TableOf(bill), waiters[bill.OwnerUserId], MoneyText.Format(bill.Total),
            ClosedBillVoiding.Describe(bill)
        }, ClosedBillVoiding.IsSpent(bill) ? Spent : null)));
        var sales = all.Where(b => b.Kind == DocumentKind.Receipt).ToList();
        // Net is in minor units: receipt totals minus void totals, and other kinds count for
        // nothing. Example: receipts of 1500 and 2000 and one void of 500 give 3000.
        var net = sales.Sum(b => b.Total.Minor) - all.Where(b => b.Kind == DocumentKind.Void).Sum(b => b.Total.Minor);
        // The count names receipts only, and the note about a shorter period appears only when
        // more bills came back than are listed.
        _summary.Text = all.Count == 0 ? "Нема затворени сметки за избраните денови." :
            $"{sales.Count} сметки, вкупно {MoneyText.Format(new Money(net))}"
            + (all.Count > bills.Count ? $" — прикажани се последните {bills.Count}; изберете пократок период за другите." : ".");
        // Buttons are re-evaluated against whatever is selected after the rows are replaced.
        ShowSelection();
    }

    private void ShowSelection()
    {
        _void.Enabled = ClosedBillVoiding.MayVoid(_list.Selected);
        _details.Enabled = _list.Selected is not null;
        _invoice.Enabled = InvoicePrinting.MayPrintAgain(_list.Selected);
    }

    private async Task InvoiceAsync()
    {
        // The guard repeats the rule that enables the button, so the action does nothing when it
        // is reached in a state where printing is not allowed.
        if (_busy || _list.Selected is not { } bill || !InvoicePrinting.MayPrintAgain(bill)) return;
        _busy = true;
        try
        {
            // The full document is fetched by id; if the store returns nothing, nothing is
            // printed. An unknown waiter prints as an empty name.
            if (await _services.GetRequiredService<IDocumentStore>().GetAsync(bill.Id) is { } document)
            {
                var waiter = await _masterData.GetUserAsync(document.OwnerUserId);
                await InvoicePrinting.PrintAsync(_services, _services.GetRequiredService<ITillDialogs>(), this, document, waiter?.DisplayName ?? string.Empty, false);
            }
        }
        finally { _busy = false; }
    }

    private async Task DetailsAsync()
    {
        // Also reached by activating a row, so a missing selection must be checked here and not
        // only through the button state.
        if (_busy || _list.Selected is not { } bill) return;
        _busy = true;
        try
        {
            if (await ClosedBillDetails.LoadAsync(_services, bill) is { } details)
            {
                await DialogLayer.Current.ShowAsync(new BillDetailsDialog(details));
            }
        }
        finally { _busy = false; }
    }

    private async Task VoidAsync()
    {
        if (_busy || _list.Selected is not { } bill || !ClosedBillVoiding.MayVoid(bill)) return;
        _busy = true;
        try
        {
            // The list is reloaded only when voiding reports success, so the rows and the net
            // total include the change.
            if (await _voiding.VoidAsync(this, bill))
            {
                // The reload runs while _busy is still true, so no other action can start until
                // the rows are replaced.
                await LoadAsync();
            }
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// Up and Down move the list selection by one row and are reported as handled; every other key
    /// goes to the base dialog.
    /// </summary>
    public override bool OnKey(Key key, KeyModifiers modifiers = KeyModifiers.None)
    {
        if (key is Key.Down or Key.Up)
        {
            _list.Move(key == Key.Down ? 1 : -1);
            return true;
        }
        return base.OnKey(key, modifiers);
    }
}
