using Avalonia;
using Avalonia.Headless;
using Avalonia.Themes.Fluent;
using ZalmeVex.Avalonia.Controls;

[assembly: AvaloniaTestApplication(typeof(ZalmeVex.Tests.Controls.HeadlessApp))]

namespace ZalmeVex.Tests.Controls;

/// <summary>The application the headless UI tests run in: Skia drawing, the till's own fonts.</summary>
public sealed class HeadlessApp : Application
{
    public override void Initialize() => Styles.Add(new FluentTheme());

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<HeadlessApp>()
        .UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
        .WithNsOxygenFonts();
}
