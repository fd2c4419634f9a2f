using System.Reflection;
using System.Text;

namespace ZalmeVex.Avalonia.Admin;

/// <summary>
/// The till's licence terms, read from an embedded resource.
/// </summary>
internal static class LicenceTerms
{
    /// <summary>The one place the till's licence text is read from.</summary>
    private static string Read()
    {
        // Own assembly first, then every loaded one.
        foreach (var assembly in new[] { typeof(LicenceTerms).Assembly }
            .Concat(AppDomain.CurrentDomain.GetAssemblies()))
        {
            string name;
            try
            {
                // Matches by name suffix, so the resource's namespace prefix does not matter; the
                // first match in an assembly wins.
                name = assembly.GetManifestResourceNames()
                    .FirstOrDefault(resource => resource.EndsWith("eula-mk.txt", StringComparison.OrdinalIgnoreCase))!;
            }
            catch (NotSupportedException)
            {
                // A dynamic assembly has no manifest resources.
                continue;
            }
            // This assembly has no terms resource, so try the next one.
            if (name == null)
            {
                continue;
            }
            using var stream = assembly.GetManifestResourceStream(name);
            if (stream != null)
            {
                // Read as UTF-8 because the text is Macedonian.
                using var reader = new StreamReader(stream, Encoding.UTF8);
                return reader.ReadToEnd();
            }
        }
        // Returned when no assembly embeds the terms, so the dialog still shows some text instead
        // of failing.
        return "Условите за користење не се вградени во оваа верзија.";
    }

    /// <summary>The terms text, read once.</summary>
    public static string Text { get; } = Read();
}
