namespace ZalmeVex.Devices.Accent;

/// <summary>
/// The printer could not be reached or did not answer: a broken link, a timeout, a reply that
/// never came whole. The drivers catch only this, so every transport fault arrives wrapped in it.
/// </summary>
public sealed class AccentException : Exception
{
    public AccentException(string message) : base(message) { }

    public AccentException(string message, Exception inner) : base(message, inner) { }
}
