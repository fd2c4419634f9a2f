namespace ZalmeVex.Till;

/// <summary>How a choice stands out among the others in a choice dialog.</summary>
public enum Emphasis
{
    Normal,
}

/// <summary>
/// One button of <see cref="ITillDialogs.ChooseAsync"/>: the text shown, the key the dialog
/// answers with, how it stands out, and whether it can be tapped.
/// </summary>
public sealed record DialogChoice(string Label, string Key, Emphasis Emphasis, bool Enabled);

/// <summary>Whose PIN a PIN dialog accepts.</summary>
public enum PinRule
{
    /// <summary>Only a supervisor's PIN or key.</summary>
    Supervisor,

    /// <summary>Any user who may take the table over from its owner.</summary>
    TakeOver,

    /// <summary>Any active user's PIN or key.</summary>
    User,
}

/// <summary>A line of state on a setup page; <see cref="Bad"/> shows it in red.</summary>
public readonly record struct SetupMessage(string Text, bool Bad);
