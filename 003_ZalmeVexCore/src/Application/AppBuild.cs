using System.Reflection;

namespace ZalmeVex.Core.Application;

/// <summary>The app's version and build date, for display on the splash and status bar.</summary>
/// <remarks>
/// Version: the assembly version, truncated to MAJOR.MINOR.BUILD.
/// Date: the build day, stamped by the build as a "BuildDate" AssemblyMetadata attribute (year.month.day);
/// when it is missing, the version is shown alone.
/// </remarks>
public static class AppBuild
{
    /// <summary>
    /// When the Build component is unset, Version reports it as -1, and Max clamps it to 0.
    /// </summary>
    public static System.Version Number { get; } = ThreeParts(typeof(AppBuild).Assembly.GetName().Version);
    public static string Version { get; } = Number.ToString();
    public static string BuildDate { get; } = ReadBuildDate();
    /// <summary>
    /// With no stamp the label is the version alone, with no empty brackets.
    /// </summary>
    public static string Label { get; } = Version + (BuildDate.Length > 0 ? $" ({BuildDate})" : string.Empty);

    /// <summary>Major.Minor.Build; the Revision is dropped.</summary>
    private static System.Version ThreeParts(System.Version? version) => version is null
        ? new System.Version(0, 0, 0)
        : new System.Version(version.Major, version.Minor, System.Math.Max(0, version.Build));

    private static string ReadBuildDate()
    {
        var stamp = typeof(AppBuild).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "BuildDate")?.Value;
        var parts = stamp?.Split('.') ?? [];
        // Reorders year.month.day into day.month.year. A stamp without exactly three dot-separated
        // parts gives an empty string.
        return parts.Length == 3 ? $"{parts[2]}.{parts[1]}.{parts[0]}" : string.Empty;
    }
}
