using System.Threading.Tasks;

namespace ZalmeVex.Avalonia.Shots;

/// <summary>
/// A walkthrough of the register, recorded as a series of pictures into a folder.
/// </summary>
public interface IShotSequence
{
    /// <summary>Which sequence runs first when more than one has been asked for.</summary>
    int Order { get; }

    /// <summary>
    /// Brings the window to the state the walkthrough starts from and records it step by step.
    /// </summary>
    Task RunAsync(MainWindow window, string folder);
}
