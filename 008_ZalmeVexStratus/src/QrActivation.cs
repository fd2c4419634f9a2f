using System.Text.Json;

namespace ZalmeVex.Stratus;

/// <summary>
/// One moment of the QR screen.
/// </summary>
public enum QrActivationPhase
{
    /// <summary>Asking Stratus for the first code.</summary>
    Starting,

    /// <summary>The code is on the screen — scan it, or watch the minutes run out.</summary>
    Showing,

    /// <summary>Scanned — the phone has asked; Stratus decides.</summary>
    Waiting,

    /// <summary>The licence is saved on the till but could not be confirmed yet.</summary>
    Saved,

    /// <summary>Confirmed, and the licence is saved and re-checked.</summary>
    Done,

    /// <summary>Not confirmed; no licence reached the till.</summary>
    Expired,
}

/// <summary>
/// One screenshot of the screen, exactly as the cashier reads it.
/// </summary>
/// <param name="Message">
/// The status line: what is happening now, and — in <see cref="QrActivationPhase.Waiting"/>
/// — who scanned.
/// </param>
public sealed record QrActivationView(
    QrActivationPhase Phase,
    string Url = "",
    string Code = "",
    DateTime CodeEnds = default,
    string Message = "")
{
    public static readonly QrActivationView Starting = new(
        QrActivationPhase.Starting,
        Message: "Се подготвува кодот…");

    public string Countdown(DateTime now)
    {
        // A code that has already ended shows 0:00 rather than a negative countdown.
        var left = CodeEnds - now;
        if (left < TimeSpan.Zero)
        {
            left = TimeSpan.Zero;
        }

        // The minutes are truncated: 2 minutes 5.7 seconds left reads 2:05.
        return $"Кодот се менува за {(int) left.TotalMinutes}:{left.Seconds:00}";
    }
}

/// <summary>
/// The QR activation exchange as a blocking flow, decoupled from the transport.
/// </summary>
/// <remarks>
/// <see cref="StartAsync"/> issues exactly one code; an expired code ends the
/// exchange, and a new code is only asked for when the caller starts over.
/// </remarks>
public sealed class QrActivation
{
    /// <summary>
    /// Poll cadence after a poll that did not reach Stratus.
    /// </summary>
    public static readonly TimeSpan OfflinePoll = TimeSpan.FromSeconds(10);

    private readonly QrActivationClient _client;

    /// <summary>
    /// Enters the licence → <c>null</c> on success, the refusal wording otherwise.
    /// </summary>
    private readonly Func<string, CancellationToken, Task<string?>> _enter;

    /// <summary>Re-checks the licence after it is entered.</summary>
    private readonly Func<CancellationToken, Task<(LicenceCheckOutcome, string)>> _check;

    /// <summary>
    /// The jitter is added in seconds to Stratus's cadence. With the default NextDouble and a
    /// 3-second cadence, the next poll falls between 3 and 4 seconds.
    /// </summary>
    private readonly Func<double> _jitter;

    private string? _secret;
    /// <summary>
    /// The value 3 is used only until a StartAsync call succeeds and takes the cadence from the
    /// offer.
    /// </summary>
    private int _pollSeconds = 3;
    private bool _lastAnswered = true;

    public QrActivationView Current { get; private set; } = QrActivationView.Starting;

    public QrActivation(
        QrActivationClient client,
        Func<string, CancellationToken, Task<string?>> enter,
        Func<CancellationToken, Task<(LicenceCheckOutcome, string)>> check,
        Func<double>? jitter = null)
    {
        _client = client;
        _enter = enter;
        _check = check;
        _jitter = jitter ?? Random.Shared.NextDouble;
    }

    /// <summary>
    /// The interval before the next poll: Stratus's cadence plus jitter while the
    /// last poll reached it; the offline cadence after one that did not.
    /// </summary>
    public TimeSpan NextPoll =>
        _lastAnswered
            ? TimeSpan.FromSeconds(_pollSeconds + _jitter())
            : OfflinePoll;

    /// <summary>
    /// True while a code is open.
    /// </summary>
    public bool IsOpen => _secret is not null;

    /// <summary>
    /// Asks Stratus for a code. One attempt, no internal retries: on a change
    /// of mind the caller starts over and asks again.
    /// </summary>
    public async Task<QrActivationView> StartAsync(DateTime now, CancellationToken cancellationToken = default)
    {
        // Clearing the secret first means a failed start leaves IsOpen false, and a code left open
        // from an earlier start is dropped without being cancelled.
        _secret = null;
        _lastAnswered = true;

        var (offer, issue) = await _client.StartAsync(cancellationToken).ConfigureAwait(false);
        if (offer is null)
        {
            // A failed start is shown as Expired, carrying the client's issue wording.
            return Current = new QrActivationView(
                QrActivationPhase.Expired,
                Message: issue);
        }

        _secret = offer.Secret;
        _pollSeconds = offer.PollSeconds;
        return Current = Showing(offer.First, now);
    }

    /// <summary>
    /// One turn of the exchange. A poll that does not reach Stratus keeps the
    /// showing code and only changes the status line.
    /// </summary>
    public async Task<QrActivationView> PollAsync(DateTime now, CancellationToken cancellationToken = default)
    {
        // Without an open code, polling repeats the last view and makes no request.
        if (_secret is null)
        {
            return Current;
        }

        var poll = await _client.PollAsync(_secret, cancellationToken).ConfigureAwait(false);
        // An unanswered poll switches NextPoll to the offline cadence until a later poll is
        // answered.
        _lastAnswered = poll is not null;
        if (poll is null)
        {
            return Current = Current with { Message = "Касата не може да стигне до Stratus. Проверете дали има интернет, па обидете се пак." };
        }

        switch (poll.State)
        {
            case QrActivationState.Waiting:
                // While waiting, the code may have been replaced, so the view is rebuilt with the
                // new code and a fresh end time.
                return Current = Showing(poll.Code!, now);

            case QrActivationState.Scanned:
                return Current = new QrActivationView(
                    QrActivationPhase.Waiting,
                    Message: string.IsNullOrWhiteSpace(poll.By)
                        ? "Се потврдува на телефонот…"
                        : $"Се потврдува на телефонот ({poll.By.Trim()})…");

            case QrActivationState.Done:
                // The secret is cleared before the licence is entered, so a poll during or after
                // entering makes no further request.
                _secret = null;
                return Current = await EnterAsync(poll.Licence!, cancellationToken).ConfigureAwait(false);

            // Any state not handled above closes the code as expired.
            default:
                _secret = null;
                return Current = new QrActivationView(
                    QrActivationPhase.Expired,
                    Message: "Кодот истече. Притиснете „Нов код“ и скенирајте го повторно.");
        }
    }

    /// <summary>
    /// Stops polling and tells Stratus the open code is abandoned.
    /// </summary>
    public async Task CancelAsync(CancellationToken cancellationToken = default)
    {
        if (_secret is { } secret)
        {
            // The secret is cleared before the call, so a failing cancel still leaves nothing open
            // and a second cancel does nothing.
            _secret = null;
            await _client.CancelAsync(secret, cancellationToken).ConfigureAwait(false);
        }
    }

    private static QrActivationView Showing(QrActivationCode code, DateTime now) =>
        new(QrActivationPhase.Showing,
            Url: code.Url,
            Code: code.Code,
            CodeEnds: now + code.ExpiresIn,
            Message: "На телефонот: moj.tillportal.example → Активирај каса → Скенирај QR.");

    private async Task<QrActivationView> EnterAsync(string licence, CancellationToken cancellationToken)
    {
        var refusal = await _enter(licence, cancellationToken).ConfigureAwait(false);
        if (refusal is not null)
        {
            return new QrActivationView(QrActivationPhase.Expired, Message: refusal);
        }

        var (outcome, reason) = await _check(cancellationToken).ConfigureAwait(false);
        // Any outcome other than the default one shows Saved, because the licence has already been
        // entered. The reason is shown when it is non-empty, otherwise a generic line.
        if (outcome != default(LicenceCheckOutcome))
        {
            // Saved, but the answer could not be confirmed right now —
            // never shown as a refusal of a licence Stratus issued.
            return new QrActivationView(
                QrActivationPhase.Saved,
                Message: $"Лиценцата е внесена во касата. {(reason.Length > 0 ? reason : "Ќе се потврди штом касата стигне до Stratus.")}");
        }

        return new QrActivationView(QrActivationPhase.Done, Message: "Лиценцата е активна ✓");
    }
}
