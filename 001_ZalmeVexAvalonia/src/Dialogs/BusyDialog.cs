using Avalonia.Input;

namespace ZalmeVex.Avalonia.Dialogs;

/// <summary>
/// A notice shown while work goes on; it has no button and no key closes it. Disposing it takes it
/// away.
/// </summary>
public sealed class BusyDialog : Dialog<string>, IDisposable
{
    public BusyDialog(string message) : base(width: 440) => Child = Caption(message);

    /// <summary>Every key is taken and ignored while the work runs.</summary>
    public override bool OnKey(Key key, KeyModifiers modifiers = KeyModifiers.None) => true;

    public void Dispose() => Close();
}
