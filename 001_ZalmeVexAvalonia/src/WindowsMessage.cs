using System.Runtime.InteropServices;

namespace ZalmeVex.Avalonia;

/// <summary>
/// A modal message on Windows — for the cases where the till's own window cannot be assumed:
/// before it exists, or after it died of the same failure.
/// </summary>
internal static class WindowsMessage
{
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(nint owner, string text, string caption, uint type);

    public static void Show(string text, bool error)
    {
        // Elsewhere nothing is shown, and the message only reaches the log.
        if (OperatingSystem.IsWindows())
            MessageBoxW(0, text, "nsOxygen", (error ? 0x10u : 0x40u) | 0x40000u);
    }
}
