using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Fonts;
using System;

namespace ZalmeVex.Avalonia.Controls;

/// <summary>
/// The bundled font families, under stable names that never depend on the platform's
/// font setup.
/// </summary>
public static class Fonts
{
    /// <summary>
    /// Family names take the form "fonts:GalreRo#Family"; the scheme part must match this key, or
    /// lookups miss the registered faces.
    /// </summary>
    private const string Collection = "fonts:GalreRo";

    /// <summary>
    /// Registers the bundled faces and makes Noto Sans the window default; a pane that
    /// names no family asks for it.
    /// </summary>
    public static AppBuilder WithNsOxygenFonts(this AppBuilder builder)
    {
        ArgumentNullException.ThrowIfNull(builder);
        // Registering the collection must happen before windows resolve the default name, which
        // points into this same collection.
        return builder
            .ConfigureFonts(manager =>
                manager.AddFontCollection(new EmbeddedFontCollection(
                    new(Collection, UriKind.Absolute),
                    new("avares://ZalmeVex.Avalonia.Controls/Assets/Fonts", UriKind.Absolute))))
            .With(new FontManagerOptions { DefaultFamilyName = "fonts:GalreRo#Noto Sans" });
    }

    /// <summary>The sans family.</summary>
    public static readonly FontFamily Sans = new("fonts:GalreRo#Noto Sans");

    /// <summary>The serif family.</summary>
    public static readonly FontFamily Serif = new("fonts:GalreRo#Noto Serif");
}
