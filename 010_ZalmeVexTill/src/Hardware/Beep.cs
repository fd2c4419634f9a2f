namespace ZalmeVex.Till;

/// <summary>The short sound of a refused scan or key.</summary>
public static class Beep
{
    /// <summary>Sounds the terminal bell; never throws, a till without a speaker stays quiet.</summary>
    public static void Play()
    {
        try
        {
            if (OperatingSystem.IsWindows()) Console.Beep();
            else if (!Console.IsOutputRedirected) Console.Write('\a');
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or PlatformNotSupportedException)
        {
            // No console or no speaker: nothing to sound.
        }
    }
}
