namespace ZalmeVex.Stratus;

/// <summary>What a poll found out.</summary>
public enum QrActivationState
{
    /// <summary>Still waiting to be scanned and signed in.</summary>
    Waiting,

    /// <summary>Scanned; signing in is under way on the phone.</summary>
    Scanned,

    /// <summary>Done - the till hands back its licence.</summary>
    Done,

    /// <summary>The code ran out.</summary>
    Expired,
}

/// <summary>One code put on the screen.</summary>
public sealed record QrActivationCode(string QrId, string Code, string Url, TimeSpan ExpiresIn);

/// <summary>What starting an activation hands back, before any answer comes.</summary>
/// <param name="Secret">Kept by the caller only - never shown or written anywhere a screen can reach.</param>
public sealed record QrActivationOffer(string Secret, QrActivationCode First, int PollSeconds);

/// <summary>The answer to asking how an activation is going.</summary>
public sealed record QrActivationPoll(QrActivationState State, QrActivationCode? Code = null, string? By = null, string? Licence = null);
