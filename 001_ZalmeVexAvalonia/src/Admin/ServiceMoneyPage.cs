/*
 * Records cash put into or taken out of the fiscal device and shows the device's cash figures. The
 * constructor takes FiscalCashService, the user's id and the dialogs from the admin context, wires
 * both buttons to MoveAsync with a direction flag, and reads the cash once the page is attached.
 * MoveAsync checks the amount, asks for confirmation, sends a signed amount with the user's id,
 * and on success clears the field and reads the cash again.
 */
using Avalonia.Controls;
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Avalonia.Dialogs;
using ZalmeVex.Avalonia.Screens;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Ports;
using ZalmeVex.Till;

namespace ZalmeVex.Avalonia.Admin;

/// <summary>
/// Службени пари: готовина внесена во фиоката (службен влог) или подигната од неа (службено
/// подигање), евидентирана на фискалниот апарат, со состојбата на готовината во апаратот.
/// </summary>
public sealed class ServiceMoneyPage : PageDialog
{
    private readonly FiscalCashService _money;
    private readonly long _userId;
    private readonly ITillDialogs _dialogs;
    private readonly TextBox _amount = DevicesUi.Field(220, "0,00", 22);
    private readonly TextBlock _cash = DevicesUi.Label(string.Empty, 17);
    private readonly TextBlock _state = DevicesUi.StateLine();
    /// <summary>
    /// Both buttons are switched off together while a movement is being sent, so a second tap
    /// cannot send a second movement.
    /// </summary>
    private readonly Tap _in, _out;

    public ServiceMoneyPage(AdminContext context) : base("Службени пари", 640, 440)
    {
        _money = context.Services.GetRequiredService<FiscalCashService>();
        _userId = context.User.Id;
        _dialogs = context.Dialogs;
        _in = DevicesUi.Button("Внеси (влог)", () => MoveAsync(false), TapKind.Primary, 220);
        _out = DevicesUi.Button("Подигни", () => MoveAsync(true), TapKind.Normal, 220);

        var stack = new StackPanel { Spacing = 8 };
        stack.Children.Add(DevicesUi.Captioned("Износ (ден.)", _amount));
        stack.Children.Add(DevicesUi.Row(12, _in, _out));
        stack.Children.Add(_state);
        stack.Children.Add(DevicesUi.Heading("Во апаратот"));
        stack.Children.Add(_cash);
        Body = stack;
        // The first reading starts when the page is attached, because the constructor cannot await
        // it.
        AttachedToVisualTree += async (_, _) => await ShowCashAsync();
    }

    private async Task MoveAsync(bool withdraw)
    {
        // Text that does not parse, or an amount of zero, is refused without any question being
        // asked.
        if (!MoneyText.TryParse(_amount.Text, out Money amount) || amount.IsZero)
        {
            FiscalPages.Refuse(_state, "Внесете износ поголем од нула.");
            return;
        }
        string what = (withdraw ? "Подигни " : "Внеси ") + MoneyText.Format(amount) + " ден.?";
        if (!await _dialogs.AskAsync(this, what, withdraw ? "Подигни" : "Внеси"))
            return;

        // The buttons go off before the awaited device call and come back in the finally block, so
        // they return even when CashInOutAsync throws; the exception then leaves MoveAsync and no
        // success line is shown.
        _in.Enabled = _out.Enabled = false;
        bool done;
        // A withdrawal is sent as the negated amount, so 500 goes to the device as -500 and one
        // method serves both directions.
        try { done = await _money.CashInOutAsync(withdraw ? -amount : amount, _userId); }
        finally { _in.Enabled = _out.Enabled = true; }
        // When the device refuses, the typed amount stays in the field so it can be tried again.
        if (!done)
        {
            FiscalPages.Refuse(_state, "Апаратот не го прифати износот (или не прима службени пари).");
            return;
        }
        DevicesUi.Show(_state, new SetupMessage((withdraw ? "Подигнати " : "Внесени ") + MoneyText.Format(amount) + " ден.", false));
        _amount.Text = string.Empty;
        // The device is read again so the totals include the movement just made.
        await ShowCashAsync();
    }

    /// <summary>The cash the device counts, with the day's service deposits and withdrawals.</summary>
    private async Task ShowCashAsync()
    {
        // A null result means the device gave no reading, and one line of text replaces the three
        // totals.
        FiscalCashInDevice? cash = await _money.ReadCashAsync();
        _cash.Text = cash is { } c
            ? $"Готовина: {MoneyText.Format(c.Cash)} ден.\nВнесено: {MoneyText.Format(c.ServiceIn)} ден.\nПодигнато: {MoneyText.Format(c.ServiceOut)} ден."
            : "Апаратот не ја кажува готовината.";
    }
}
