/*
 * Shows a diagnostics page with a live clock, a startup report, telemetry address settings and a
 * button that opens the log folder. Every piece of text comes from DiagnosticsReport: it loads
 * once when the page is attached to the visual tree, and the Save and Send buttons replace it. A
 * one-second timer starts on attach and is disposed when the page closes. A failure to open the
 * logs is appended to the status text and is not thrown.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Avalonia.Dialogs;
using ZalmeVex.Core.Ports;
using ZalmeVex.Data;
using ZalmeVex.Till;

namespace ZalmeVex.Avalonia.Admin;

/// <summary>What a cashier reads when manual work stops but the till is not dead.</summary>
public sealed class DiagnosticsPage : PageDialog
{
    /// <summary>
    /// A list of fallback fonts, so a monospace font is found on both Windows and Linux.
    /// </summary>
    private static readonly FontFamily Mono = new("Consolas, DejaVu Sans Mono, monospace");

    private readonly IClock _clock;
    private readonly DiagnosticsReport _report;
    private readonly SelectableTextBlock _status = new()
    {
        FontFamily = Mono,
        FontSize = 14,
        Foreground = ZalmeVex.Avalonia.Controls.Ui.Ink,
        TextWrapping = TextWrapping.Wrap
    };
    private readonly TextBlock _clockLine = SystemTabUi.Line(string.Empty, 15, ZalmeVex.Avalonia.Controls.Ui.Muted);
    private readonly TextBox _telemetryUrl = SystemTabUi.Box(string.Empty);
    private readonly SelectableTextBlock _telemetryState = new()
    {
        FontFamily = Mono,
        FontSize = 13,
        Foreground = ZalmeVex.Avalonia.Controls.Ui.Ink,
        TextWrapping = TextWrapping.Wrap
    };
    /// <summary>
    /// Holds the running timer, so Closed can stop it.
    /// </summary>
    private IDisposable? _tick;

    public DiagnosticsPage(IClock clock, DiagnosticsReport report)
        : base("galreRo", 1000, 720)
    {
        _clock = clock;
        _report = report;
        _telemetryUrl.FontFamily = Mono;

        var openLogs = SystemTabUi.Button("Отвори логови", kind: TapKind.Plain, width: 200, height: 56);
        openLogs.Click += async (_, _) => await OpenLogsAsync();
        openLogs.HorizontalAlignment = HorizontalAlignment.Left;
        SetFooter(openLogs);

        var saveUrl = SystemTabUi.Button("Зачувај адреса", kind: TapKind.Plain, width: 170, height: 44);
        // The save result text replaces the telemetry status, so the user sees the outcome in
        // place.
        saveUrl.Click += async (_, _) => _telemetryState.Text = await _report.SaveTelemetryUrlAsync(_telemetryUrl.Text ?? string.Empty);
        var sendNow = SystemTabUi.Button("Испрати сега", kind: TapKind.Plain, width: 150, height: 44);
        sendNow.Click += async (_, _) =>
        {
            // A "sending" text is shown first, then replaced by the result once the await
            // completes.
            _telemetryState.Text = "Се испраќа…";
            _telemetryState.Text = await _report.SendTelemetryAsync();
        };
        var urlRow = new DockPanel();
        var actions = SystemTabUi.Buttons(saveUrl, sendNow);
        actions.Margin = new Thickness(10, 0, 0, 0);
        // The actions are docked right and added first, so the address box, added last, fills the
        // remaining width.
        DockPanel.SetDock(actions, Dock.Right);
        urlRow.Children.Add(actions);
        urlRow.Children.Add(_telemetryUrl);

        var telemetrySection = new StackPanel
        {
            Spacing = 6,
            Children =
            {
                SystemTabUi.Heading("Извештај за користење"),
                SystemTabUi.Line("Адреса (празно = https://telemetry.example/)", 14, ZalmeVex.Avalonia.Controls.Ui.Muted),
                urlRow,
                _telemetryState
            }
        };

        _clockLine.HorizontalAlignment = HorizontalAlignment.Right;
        Body = SystemTabUi.Scroll(new StackPanel
        {
            Spacing = 12,
            Margin = new Thickness(0, 0, 14, 0),
            Children =
            {
                _clockLine,
                _status,
                new Border
                {
                    Background = ZalmeVex.Avalonia.Controls.Ui.White,
                    BorderBrush = ZalmeVex.Avalonia.Controls.Ui.Line,
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(14, 6, 14, 12),
                    Child = telemetrySection
                }
            }
        });

        AttachedToVisualTree += async (_, _) =>
        {
            // The clock is updated once at once, so the line is not empty until the first tick.
            UpdateClock();
            _tick = DispatcherTimer.Run(() =>
            {
                UpdateClock();
                // Returning true keeps the DispatcherTimer repeating.
                return true;
            }, TimeSpan.FromSeconds(1));
            // The three report calls run one after another, and each field fills when its own call
            // completes.
            _status.Text = await _report.StartupInfoAsync();
            _telemetryUrl.Text = await _report.TelemetryUrlAsync();
            _telemetryState.Text = await _report.TelemetryInfoAsync();
        };
        // Disposing the timer handle stops the ticks once the page is closed.
        Closed += () => _tick?.Dispose();
    }

    private void UpdateClock()
    {
        // Invariant culture keeps the format the same on every system locale.
        _clockLine.Text = _clock.Now.ToString("dd.MM.yyyy · HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
    }

    private async System.Threading.Tasks.Task OpenLogsAsync()
    {
        // Creating is offered too, so "no folder yet" is still an honest answer.
        try
        {
            // Creating the folder first gives the launcher an existing folder to open.
            System.IO.Directory.CreateDirectory(AppPaths.LogsFolder);
            var launcher = TopLevel.GetTopLevel(this)?.Launcher;
            // With no top level or launcher, opened is false and takes the same error path as a
            // failed launch.
            var opened = launcher is not null
                && await launcher.LaunchDirectoryInfoAsync(new System.IO.DirectoryInfo(AppPaths.LogsFolder));
            if (!opened)
            {
                // The folder path becomes the exception message, so the catch shows which folder
                // could not be opened.
                throw new System.IO.IOException(AppPaths.LogsFolder);
            }
        }
        catch (System.Exception ex)
        {
            // The error is appended after a blank line, so the startup report already shown stays
            // visible.
            _status.Text = _status.Text + System.Environment.NewLine
                + System.Environment.NewLine + "Не можам да ја отворам папката: " + ex.Message;
        }
    }
}
