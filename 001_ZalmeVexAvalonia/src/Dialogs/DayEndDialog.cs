/*
 * Shows the end-of-day report as a dialog. It has a table of totals per VAT group, a grand total,
 * an optional payments-check line, a status line, and the X and Z buttons. The constructor lays
 * out the controls once, fills the table with dashes, and queues a payments check when the dialog
 * is attached. X asks DayEnd for figures and redraws the table, closing nothing. Z runs the close
 * through DayEnd; on success it disables Z for the rest of the dialog's life and may open the
 * update page. Both buttons are disabled while either call runs.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Avalonia.Dialogs;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Ports;
using ZalmeVex.Till;
using ZalmeVex.Avalonia.Admin;

namespace ZalmeVex.Avalonia.Dialogs;

/// <summary>
/// The end of the fiscal day, with its two kinds kept apart. “Пресметка (X)”
/// only prints the figures, for someone who wants to look at the day without
/// shutting it. “Затвори ден (Z)” closes it (<see cref="DayEnd"/> runs the
/// whole procedure), and then offers to take an update.
/// </summary>
public sealed class DayEndDialog : Dialog<string>
{
    private readonly DayEnd _dayEnd;
    private readonly UserInfo _user;
    /// <summary>
    /// Two columns, a flexible name column and a 160-pixel amount column; ShowTotals rebuilds its
    /// rows on every redraw.
    /// </summary>
    private readonly Grid _totals = new()
    {
        ColumnDefinitions = new ColumnDefinitions("*,160"),
    };
    private readonly TextBlock _total = Ui.Text(string.Empty, 22, Ui.Ink, FontWeight.Bold);
    /// <summary>
    /// Status line; only Say writes to it, choosing red or green.
    /// </summary>
    private readonly TextBlock _state = new()
    {
        FontSize = 15,
        TextWrapping = TextWrapping.Wrap,
        MinHeight = 22,
    };

    /// <summary>
    /// What the day's payments check found, shown once it answers; red when
    /// the check reports a problem.
    /// </summary>
    private readonly TextBlock _payments = new()
    {
        FontSize = 14,
        TextWrapping = TextWrapping.Wrap,
        IsVisible = false,
    };

    private readonly Tap _x;
    private readonly Tap _z;
    /// <summary>
    /// Set only after a successful Z; Busy reads it, so re-enabling the buttons after a later X
    /// never turns Z back on.
    /// </summary>
    private bool _dayClosed;

    public DayEndDialog(IServiceProvider services, UserInfo user) : base(620)
    {
        _user = user;
        _dayEnd = new DayEnd(services, services.GetRequiredService<ITillDialogs>());

        // The date is worked out once, from BusinessDay applied to the clock's current time, and
        // the heading text is never refreshed while the dialog stays open.
        var day = services.GetRequiredService<BusinessDay>()
            .DateOf(services.GetRequiredService<IClock>().Now);

        var body = new StackPanel { Spacing = 10 };
        body.Children.Add(Ui.Text("Дневен извештај", 21, Ui.Ink, FontWeight.Bold));
        body.Children.Add(Ui.Text($"Работен ден {day:dd.MM.yyyy}", 15, Ui.Muted));

        // Uses the same "*,160" columns as _totals, so the "Износ" heading sits above the amounts.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,160"), Margin = new Thickness(14, 6) };
        header.Children.Add(Ui.Text("Даночна група", 16, Ui.Ink, FontWeight.Bold));
        var amount = Ui.Text("Износ", 16, Ui.Ink, FontWeight.Bold);
        amount.HorizontalAlignment = HorizontalAlignment.Right;
        Grid.SetColumn(amount, 1);
        header.Children.Add(amount);

        var lines = new StackPanel();
        lines.Children.Add(new Border
        {
            Background = Ui.Face,
            BorderBrush = Ui.Line,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = header,
        });
        lines.Children.Add(new Border { Padding = new Thickness(14, 4), Child = _totals });
        body.Children.Add(new Border { BorderBrush = Ui.Line, BorderThickness = new Thickness(1), Child = lines });

        _total.HorizontalAlignment = HorizontalAlignment.Right;
        body.Children.Add(_total);
        body.Children.Add(_payments);
        body.Children.Add(_state);

        // X does not touch the fiscal day, so it stays available after the day is closed.
        var row = new UniformGrid { Columns = 2, Height = 64 };
        _x = new Tap("Пресметка (X)") { Margin = new Thickness(0, 0, 5, 0) };
        _x.Click += (_, _) => XAsync();
        _z = new Tap("Затвори ден (Z)", kind: TapKind.Primary) { Margin = new Thickness(5, 0, 0, 0) };
        _z.Click += (_, _) => ZAsync();
        row.Children.Add(_x);
        row.Children.Add(_z);
        body.Children.Add(row);

        var close = new Tap("Затвори", "Esc")
        {
            Width = 180,
            Height = 56,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 8, 0, 0),
        };
        close.Click += (_, _) => Close(null);
        body.Children.Add(close);
        Child = body;

        // ShowPaymentsAsync and ZAsync read this field, and both run only after the constructor
        // has finished.
        _services = services;
        // With no report, each VAT group gets its row with a dash, so the table has its full
        // height before any figures exist.
        ShowTotals(null);
        Say("„Пресметка (X)“ ги печати бројките без да го затвори денот.", bad: false);
        // Posted at Background priority so the dialog is drawn before the check starts; the
        // handler runs on every attach, not only the first.
        AttachedToVisualTree += (_, _) => Dispatcher.UIThread.Post(
            async () => await ShowPaymentsAsync(), DispatcherPriority.Background);
    }

    private readonly IServiceProvider _services;

    /// <summary>
    /// Hides the line when the check returns null, and also when it throws anything other than a
    /// cancellation; a cancellation still propagates to the caller.
    /// </summary>
    private async Task ShowPaymentsAsync()
    {
        try
        {
            var comparison = await DayPaymentsCheck.CompareAsync(_services);
            if (comparison is null)
            {
                _payments.IsVisible = false;
                return;
            }
            _payments.Text = comparison.Value.Text;
            _payments.Foreground = comparison.Value.Bad ? Ui.Red : Ui.Muted;
            _payments.IsVisible = true;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // A failed check must not fail the day report.
            _payments.IsVisible = false;
        }
    }

    /// <summary>
    /// On failure the table keeps whatever it last showed, and a null error message falls back to a
    /// fixed text. On success the payments check is run again after the new figures.
    /// </summary>
    private async Task XAsync()
    {
        Busy(true);
        try
        {
            var report = await _dayEnd.XAsync();
            if (!report.Success)
            {
                Say(report.ErrorMessage ?? "Апаратот не одговори.", bad: true);
                return;
            }
            ShowTotals(report);
            Say("Пресметка — ништо не е затворено.", bad: false);
            await ShowPaymentsAsync();
        }
        finally
        {
            Busy(false);
        }
    }

    private async Task ZAsync()
    {
        Busy(true);
        DayEndOutcome outcome;
        try
        {
            // If ZAsync throws, the finally block still re-enables the buttons before the
            // exception leaves this method.
            outcome = await _dayEnd.ZAsync(this, _user);
        }
        finally
        {
            Busy(false);
        }

        // A refusal with a null message leaves the status line unchanged.
        if (!outcome.Closed)
        {
            if (outcome.Message is not null) { Say(outcome.Message, bad: true); }
            return; // a refused Z is not an end of day
        }

        ShowTotals(outcome.Report);
        Say(outcome.Message, bad: false);
        _dayClosed = true;
        // Needed even though the flag is set, because Busy(false) above ran before the flag and
        // re-enabled Z.
        _z.Enabled = false;

        // Offered only once the day is closed.
        if (await DayEndUpdateOffer.AskAsync(this, _services, _services.GetRequiredService<ITillDialogs>()))
        {
            await DialogLayer.Current.ShowAsync(new UpdatePage(
                _services.GetRequiredService<ZalmeVex.Core.Application.UpdateService>(),
                _services.GetRequiredService<ITillDialogs>()));
        }
    }

    /// <summary>
    /// Rebuilds one 36-pixel row per VatGroup value, in enum order. For example, a report holding
    /// only group A shows A's amount and zero for each other group, while a null report shows a
    /// dash everywhere.
    /// </summary>
    private void ShowTotals(FiscalReportResult? report)
    {
        _totals.Children.Clear();
        _totals.RowDefinitions.Clear();

        var row = 0;
        foreach (var group in Enum.GetValues<VatGroup>())
        {
            _totals.RowDefinitions.Add(new RowDefinition(36, GridUnitType.Pixel));
            var amount = report is not null && report.ByVatGroup.TryGetValue(group, out var money)
                ? money
                : Money.Zero;

            var name = Ui.Text(Describe(group), 17);
            var figure = Ui.Text(report is null ? "—" : MoneyText.Format(amount), 17);
            figure.HorizontalAlignment = HorizontalAlignment.Right;

            Grid.SetRow(name, row);
            Grid.SetRow(figure, row);
            Grid.SetColumn(figure, 1);
            _totals.Children.Add(name);
            _totals.Children.Add(figure);
            row++;
        }

        _total.Text = report is null ? "Вкупно —" : "Вкупно " + MoneyText.Format(report.Total);
    }

    /// <summary>
    /// Any value other than A, B and V falls through to the Г label.
    /// </summary>
    private static string Describe(VatGroup group) => group switch
    {
        VatGroup.A => "А — 18%",
        VatGroup.B => "Б — 5%",
        VatGroup.V => "В — 10%",
        _ => "Г — 0%",
    };

    private void Say(string message, bool bad)
    {
        _state.Text = message;
        _state.Foreground = bad ? Ui.Red : Ui.Green;
    }

    /// <summary>
    /// Z stays off while busy and also once the day is closed; X depends only on busy.
    /// </summary>
    private void Busy(bool busy)
    {
        _x.Enabled = !busy;
        _z.Enabled = !busy && !_dayClosed;
    }
}
