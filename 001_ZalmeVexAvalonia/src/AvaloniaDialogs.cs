/*
 * Implements the till's dialog interface by building a dialog object for each request, showing it
 * on the current DialogLayer and handing back its awaited answer. Services such as LoginService
 * and ICustomerStore are resolved from the provider at each call, not when the class is built.
 * Every method except Toast needs an open till window, or it throws.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Avalonia.Dialogs;
using ZalmeVex.Avalonia.Screens;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Domain.Documents;
using ZalmeVex.Core.Ports;
using ZalmeVex.Till;

namespace ZalmeVex.Avalonia;

/// <summary>
/// Дијалозите на касата во Avalonia; секој се отвора на <see cref="DialogLayer"/>.
/// </summary>
public sealed class AvaloniaDialogs : ITillDialogs
{
    private readonly IServiceProvider _services;

    public AvaloniaDialogs(IServiceProvider services) => _services = services;

    /// <summary>
    /// Read on every call; throws InvalidOperationException while no DialogLayer.Current exists.
    /// </summary>
    private static DialogLayer Layer => DialogLayer.Current
        ?? throw new InvalidOperationException("Прозорецот на касата уште не е отворен.");

    /// <summary>
    /// When MasterMaskLayer.Swallow returns true for the message, no dialog opens and an already
    /// completed task is returned.
    /// </summary>
    public Task InformAsync(object owner, string message)
        => MasterMaskLayer.Swallow(message) ? Task.CompletedTask
            : Layer.ShowAsync(new MessageDialog(message));

    /// <summary>
    /// Gives true only when the dialog's answer equals "yes"; any other answer, including null,
    /// gives false.
    /// </summary>
    public async Task<bool> AskAsync(object owner, string message, string yes = "Да", bool dangerous = false)
        => await Layer.ShowAsync(new MessageDialog(message, yes, dangerous)) == "yes";

    public Task<string?> ChooseAsync(object owner, string caption,
                                     IReadOnlyList<DialogChoice> choices)
        => Layer.ShowAsync(new ChoiceDialog(caption, choices));

    /// <summary>
    /// Bypasses the dialog layer entirely; with no MainWindow.Current it does nothing and does not
    /// throw.
    /// </summary>
    public void Toast(object owner, string message) => MainWindow.Current?.Toast(message);

    public Task<UserInfo?> SupervisorAsync(object owner, string title, string caption)
        => Layer.ShowAsync(new SupervisorDialog(_services.GetRequiredService<LoginService>(), caption,
            PinRule.Supervisor));

    /// <summary>
    /// The ownerUserId default of 0 is passed through to the dialog unchanged along with the rule.
    /// </summary>
    public Task<UserInfo?> PinAsync(object owner, string title, string caption, PinRule rule,
                                    long ownerUserId = 0)
        => Layer.ShowAsync(new SupervisorDialog(_services.GetRequiredService<LoginService>(), caption, rule,
            ownerUserId));

    public async Task<decimal?> NumberAsync(object owner, string caption, decimal value,
                                            decimal minimum, decimal maximum)
    {
        // A null answer means the dialog was dismissed and becomes null; otherwise its Value is
        // returned.
        if (await Layer.ShowAsync(new NumberDialog(caption, value, minimum, maximum)) is { } answer)
            return answer.Value;
        return null;
    }

    public Task<string?> TextAsync(object owner, string title, string caption, string value, int maxLength,
                                   bool allowEmpty)
        => Layer.ShowAsync(new TextDialog(title, caption, value, maxLength, allowEmpty));

    /// <summary>
    /// Uses the same TextDialog as TextAsync, but always allows empty text and adds the chips.
    /// </summary>
    public Task<string?> NoteAsync(object owner, string title, string caption, string value, int maxLength,
                                   IReadOnlyList<string> chips)
        => Layer.ShowAsync(new TextDialog(title, caption, value, maxLength, true, chips: chips));

    public Task<IReadOnlyList<Guid>?> AnotherRoundAsync(object owner, string tableName,
                                                        IReadOnlyList<RepeatRound> rounds)
        => Layer.ShowAsync(new AnotherRoundDialog(tableName, rounds));

    public Task<QrOrderAnswer?> QrOrderAsync(object owner, QrOrder order)
        => Layer.ShowAsync(new QrOrderDialog(order));

    public Task<CustomerPick?> CustomerAsync(object owner, UserInfo user)
        => Layer.ShowAsync(new CustomerDialog(_services.GetRequiredService<ICustomerStore>(), user));

    public Task<IReadOnlyDictionary<Guid, decimal>?> SplitLinesAsync(object owner, Document document)
        => Layer.ShowAsync(new SplitLinesDialog(document));

    public Task<IReadOnlyList<IReadOnlyDictionary<Guid, decimal>>?> SplitGuestsAsync(object owner,
                                                                                     Document document)
        => Layer.ShowAsync(new GuestSplitDialog(document));

    public IDisposable? Busy(object owner, string message)
    {
        var dialog = new BusyDialog(message);
        // The show task is not awaited, so this returns at once; the caller owns the returned
        // dialog as its IDisposable handle.
        Layer.ShowAsync(dialog);
        return dialog;
    }

    public Task<PaymentAnswer?> PaymentAsync(object owner, PaymentRequest request)
        => Layer.ShowAsync(new PaymentDialog(request));

    public async Task<int?> SlipNumberAsync(object owner)
    {
        // Null when dismissed, otherwise the answer's Number.
        if (await Layer.ShowAsync(new SlipNumberDialog()) is { } answer)
            return answer.Number;
        return null;
    }
}
