/*
 * Lets tests run code that needs ITillDialogs without a screen. Confirmations, messages and toasts
 * are recorded, and prompts for text, notes, choices and numbers take answers from one shared
 * queue in call order, returning null once it is empty. The remaining prompts (supervisor and PIN,
 * splits, customers, payments, QR orders, slip numbers) all return null. Tests enqueue answers
 * before the call that reads them.
 */
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Domain.Documents;
using ZalmeVex.Core.Ports;
using ZalmeVex.Till;

namespace ZalmeVex.Tests.Till.Admin;

/// <summary>Dialogs that answer yes (or the queued text and numbers) and keep every message shown.</summary>
public sealed class ScriptedDialogs : ITillDialogs
{
    /// <summary>
    /// Filled by InformAsync, AskAsync and Toast in call order; tests clear it to count only later
    /// messages.
    /// </summary>
    public List<string> Said { get; } = [];
    /// <summary>
    /// Set to false to make every AskAsync confirmation decline.
    /// </summary>
    public bool Yes { get; set; } = true;
    /// <summary>
    /// Shared by ChooseAsync, NumberAsync, TextAsync and NoteAsync, so one queue must hold the
    /// answers in the exact order the code under test asks.
    /// </summary>
    public Queue<string?> Texts { get; } = new();

    public Task InformAsync(object owner, string message) { Said.Add(message); return Task.CompletedTask; }
    public Task<bool> AskAsync(object owner, string message, string yes = "Да", bool danger = false) { Said.Add(message); return Task.FromResult(Yes); }
    /// <summary>
    /// The dequeued text is returned as it is, without checking that it is one of the choices.
    /// </summary>
    public Task<string?> ChooseAsync(object owner, string caption, IReadOnlyList<DialogChoice> choices) => Task.FromResult(Texts.Count > 0 ? Texts.Dequeue() : null);
    public void Toast(object owner, string message) => Said.Add(message);
    public Task<UserInfo?> SupervisorAsync(object owner, string? title = null, string prompt = "") => Task.FromResult<UserInfo?>(null);
    public Task<UserInfo?> PinAsync(object owner, string title, string caption, PinRule rule, long ownerUserId = 0) => Task.FromResult<UserInfo?>(null);
    /// <summary>
    /// A dequeued value that does not parse as a decimal (current culture) is still consumed and
    /// yields null.
    /// </summary>
    public Task<decimal?> NumberAsync(object owner, string caption, decimal value, decimal minimum, decimal maximum) =>
        Task.FromResult(Texts.Count > 0 && decimal.TryParse(Texts.Dequeue(), out var n) ? n : (decimal?)null);
    public Task<string?> TextAsync(object owner, string title, string caption, string value, int maxLength, bool allowEmpty) =>
        Task.FromResult(Texts.Count > 0 ? Texts.Dequeue() : null);
    public Task<string?> NoteAsync(object owner, string title, string caption, string value, int maxLength, IReadOnlyList<string> chips) =>
        Task.FromResult(Texts.Count > 0 ? Texts.Dequeue() : null);
    public Task<IReadOnlyList<Guid>?> AnotherRoundAsync(object owner, string tableName, IReadOnlyList<RepeatRound> rounds) => Task.FromResult<IReadOnlyList<Guid>?>(null);
    public Task<QrOrderAnswer?> QrOrderAsync(object owner, QrOrder order) => Task.FromResult<QrOrderAnswer?>(null);
    public Task<CustomerPick?> CustomerAsync(object owner, UserInfo user) => Task.FromResult<CustomerPick?>(null);
    public Task<IReadOnlyDictionary<Guid, decimal>?> SplitLinesAsync(object owner, Document document) => Task.FromResult<IReadOnlyDictionary<Guid, decimal>?>(null);
    public Task<IReadOnlyList<IReadOnlyDictionary<Guid, decimal>>?> SplitGuestsAsync(object owner, Document document) =>
        Task.FromResult<IReadOnlyList<IReadOnlyDictionary<Guid, decimal>>?>(null);
    /// <summary>
    /// Returns null, so callers get no busy indicator to dispose.
    /// </summary>
    public IDisposable? Busy(object owner, string message) => null;
    public Task<PaymentAnswer?> PaymentAsync(object owner, PaymentRequest request) => Task.FromResult<PaymentAnswer?>(null);
    public Task<int?> SlipNumberAsync(object owner) => Task.FromResult<int?>(null);
}
