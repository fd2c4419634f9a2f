using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Avalonia.Dialogs;
using ZalmeVex.Till;
using ZalmeVex.Web.Till;
using Ui = ZalmeVex.Avalonia.Controls.Ui;

namespace ZalmeVex.Avalonia.Screens;

/// <summary>
/// Blocks the screen while the master is unreachable: a dialog goes up
/// over the app's dialog layer and comes down once the master answers again.
/// Follow opens or closes the dialog, nothing else does; the pulse's own
/// state change only says "follow".
/// </summary>
public static class MasterMaskLayer
{
    private static MasterPulse? _pulse; // the screen's own one
    private static ITillDialogs _dialogs = null!;
    private static MasterMaskDialog? _mask; // up exactly while the pulse says so

    // A close question must not be answered by the pulse: while the quit
    // question is open, the mask stays up even if the master answers.
    private static bool _asking;

    /// <summary>The screen comes back – the caller redraws.</summary>
    public static event Action? Lifted;

    /// <summary>Is the dialog up right now.</summary>
    public static bool IsShown =>
        _mask != null;

    /// <summary>The screen follows its pulse – up while it is down, away when it is back.</summary>
    public static void Attach(MasterPulse pulse, ITillDialogs dialogs)
    {
        ArgumentNullException.ThrowIfNull(pulse);
        _pulse = pulse;
        _dialogs = dialogs;
        pulse.StateChanged += () => Dispatcher.UIThread.Post(Follow);
        Dispatcher.UIThread.Post(Follow); // already measurably unreachable – hold from the start
    }

    /// <summary>
    /// Swallows the unreachable message, so no further message is stacked
    /// on top of the mask; the pulse is told the master was unreachable and
    /// the screen follows it.
    /// </summary>
    public static bool Swallow(string message)
    {
        // Only this exact unreachable message is swallowed; any other text, or a call before
        // Attach, returns false and the caller shows it as usual.
        if (_pulse == null || message != "Нема врска со главната каса. Сметките се на неа — продолжете кога ќе се врати врската.")
        {
            return false;
        }
        _pulse.ReportUnreachable();
        Dispatcher.UIThread.Post(Follow);
        return true;
    }

    /// <summary>
    /// Runs on the UI thread only, through Post. Pulse events, Swallow and Attach all funnel here,
    /// so showing and hiding are decided in one place.
    /// </summary>
    private static void Follow()
    {
        if (_pulse == null)
        {
            return;
        }
        if (_pulse.Down)
        {
            Show(_pulse.LostAt);
        }
        else if (_mask != null && !_asking)
        {
            Hide();
        }
    }

    private static void Show(DateTime? lostAt)
    {
        if (_mask != null)
        {
            // A second Down reading must not stack a second dialog; it only refreshes the time
            // shown.
            _mask.SetLostAt(lostAt); // already up – only the reading moved
            return;
        }
        var layer = DialogLayer.Current; // the app's layer, whatever screen is in it
        // With no dialog layer yet, nothing is shown and _mask stays null, so the next Follow
        // tries again.
        if (layer == null)
        {
            return;
        }
        _mask = new MasterMaskDialog();
        _mask.SetLostAt(lostAt);
        _mask.QuitRequested += () => _ = QuitAsync();
        // Not awaited: the dialog stays open until Hide calls Lift, and awaiting here would hold
        // Follow for the whole outage.
        _ = layer.ShowAsync(_mask); // closed only through Lift
        Serilog.Log.Warning("The master is unreachable; the screen is blocked");
    }

    private static void Hide()
    {
        // _mask is cleared before Lift so that anything Lift or Lifted triggers already sees
        // IsShown as false.
        var mask = _mask;
        _mask = null;
        mask?.Lift();
        Serilog.Log.Information("The master answers again; the screen is unblocked");
        Lifted?.Invoke();
    }

    // Leaving the till is a decision: the question rides over the mask and
    // the desk may change their mind and stay.
    private static async Task QuitAsync()
    {
        if (_mask == null || _dialogs == null)
        {
            return;
        }
        // The finally clears the flag even when the question throws, so the mask can never stay
        // stuck up after a failed ask.
        _asking = true;
        bool confirmed;
        try
        {
            confirmed = await _dialogs.AskAsync(_mask,
                "Да се затвори касата? Сметките остануваат на главната каса.",
                "Затвори", false);
        }
        finally
        {
            _asking = false;
        }
        if (!confirmed)
        {
            // Hide is only skipped while the question is open, so a master that came back in the
            // meantime is caught here.
            Follow(); // the pulse may have cleared while the question was open
            return;
        }
        // Unblock before shutting down so Lifted subscribers and the log see the mask go away.
        Hide();
        (global::Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown();
    }
}

/// <summary>
/// The blocker for a lost master: a caption, the time since the master was
/// lost, one line of help and a quit button.
/// </summary>
public sealed class MasterMaskDialog : Dialog<string>
{
    private readonly TextBlock _since;

    /// <summary>The quit button was pressed.</summary>
    public event Action? QuitRequested;

    public MasterMaskDialog() : base(600)
    {
        _since = new TextBlock { FontSize = 16, Foreground = Ui.Ink, HorizontalAlignment = HorizontalAlignment.Center };
        var text = new StackPanel { Spacing = 12 };
        text.Children.Add(Caption("Главната каса не е достапна", 24));
        text.Children.Add(_since);
        text.Children.Add(new TextBlock
        {
            Text = "Ништо не е изгубено — сметките се на главната каса.\nОваа каса продолжува сама штом таа ќе се врати.",
            FontSize = 15,
            Foreground = Ui.Muted,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Center
        });
        var quit = new Tap("Излез")
        {
            Width = 160,
            Height = 56,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new global::Avalonia.Thickness(0, 10, 0, 0)
        };
        quit.Click += (_, _) => QuitRequested?.Invoke();
        text.Children.Add(quit);
        Child = text;
        // Fills the time line before the first reading arrives; Show sets it again right after.
        SetLostAt(null); // until the pulse says where the wait stood
    }

    public void SetLostAt(DateTime? lostAt)
    {
        _since.Text = MasterWait.MaskSince(lostAt);
    }

    /// <summary>The master answered - the mask lifts; the screen decides the rest.</summary>
    public void Lift()
    {
        Close(null);
    }

    /// <summary>
    /// A key does not move the till while the mask is up, and it does not
    /// pass either: every key is swallowed here.
    /// </summary>
    public override bool OnKey(Key key, KeyModifiers modifiers = KeyModifiers.None)
    {
        // Returning true marks every key as handled, so nothing reaches the screen underneath.
        return true;
    }
}
