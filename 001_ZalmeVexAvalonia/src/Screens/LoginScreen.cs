/*
 * Builds a till login screen that takes a PIN or a key card. At construction it picks one of two
 * layouts: a room layout, where a table map fills the screen and the PIN card pops up beside a
 * tapped table, or a single card centred over a backdrop. Keypad taps and keyboard keys both go
 * through PressAsync, which edits a pending digit string and sends "Влез" on to TryLoginAsync;
 * card codes assembled by the key reader go to TryKeyLoginAsync. Each path either punches the work
 * clock in clock mode or logs in through LoginService and raises LoggedIn. The shared _busy flag
 * drops presses while a login or punch is awaited, and a one-shot timer closes the popup after
 * inactivity.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Core.Application;
using ZalmeVex.Core.Ports;
using ZalmeVex.Data.Stores;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Till;
using Keypad = ZalmeVex.Avalonia.Controls.Keypad;

namespace ZalmeVex.Avalonia.Screens
{
    /// <summary>
    /// The till's login screen. A cashier signs in with a PIN or a key card; when a work
    /// clock is available, the clock button switches to clock mode so a PIN or key punches
    /// it instead of logging in. On the room layout (<see cref="LoginRules.ShowsRoomAsync"/>)
    /// the room fills the screen and the PIN panel rises only once a table or the login
    /// button is tapped; otherwise a single centred card sits over the backdrop.
    /// </summary>
    public sealed class LoginScreen : Grid, IKeyed
    {
        private readonly IServiceProvider _services;
        private readonly LoginService _login;
        /// <summary>
        /// Optional service; when it is not registered the clock button stays hidden and a punch
        /// attempt ends with the refusal text.
        /// </summary>
        private readonly WorkClock? _workClock;
        /// <summary>
        /// Takes characters with their tick times and returns a finished key-card code once it has
        /// recognised one, otherwise null.
        /// </summary>
        private readonly ZalmeVex.Till.LoginKeyReader _reader = new();
        private readonly TextBlock _title;
        private readonly TextBlock _hint;
        private readonly TextBlock _pin;
        private readonly TextBlock _message;
        private readonly Border _card;
        private readonly Border _warning;
        private readonly TextBlock _warningText;
        private readonly StackPanel _cardStack;
        private readonly Tap _clockButton;
        private readonly Tap _exit;
        /// <summary>
        /// Exactly one of _backdrop and _room is set, depending on the layout chosen in the
        /// constructor; _loginButton exists only with the room.
        /// </summary>
        private readonly LoginBackdrop? _backdrop;
        private readonly LoginRoom? _room;
        private readonly Tap? _loginButton;
        /// <summary>
        /// The pending PIN, at most four characters, shown only as dots by ShowPin.
        /// </summary>
        private string _digits = string.Empty;
        /// <summary>
        /// Set while a login or punch is awaited so PressAsync ignores further keys.
        /// </summary>
        private bool _busy;
        private bool _clockMode;
        private bool _popupOpen;
        /// <summary>
        /// The table behind the open popup; it is copied to PickedTable only on a successful login
        /// and cleared by ClosePopup.
        /// </summary>
        private PickedTable? _picked;
        private IDisposable? _popupTimer;
        /// <summary>
        /// Guards StartAsync so loading runs only the first time the screen is attached.
        /// </summary>
        private bool _started;

        /// <summary>The user to log in as; the hosting window switches screens on it.</summary>
        public event Action<UserInfo>? LoggedIn;

        /// <summary>
        /// The table picked from the room when the cashier logged in; null otherwise.
        /// </summary>
        public PickedTable? PickedTable { get; private set; }

        /// <summary>Whether this login renders the room layout; tests assert the branch.</summary>
        public bool ShowsRoom => _room is not null;

        /// <summary>Resolves the login service from the container.</summary>
        public LoginScreen(IServiceProvider services)
            : this(services, services.GetRequiredService<LoginService>())
        {
        }

        /// <summary>
        /// The order of Children matters: the backdrop or room goes first, then the footer, and on
        /// the room layout the card goes last so it draws above the map.
        /// </summary>
        private LoginScreen(IServiceProvider services, LoginService login)
        {
            _services = services;
            _login = login;
            _workClock = services.GetService<WorkClock>();
            RowDefinitions = new RowDefinitions("*,Auto");
            // Runs the layout rule on a pool thread and waits for it, so the layout is fixed
            // before any control is built and cannot change for this instance.
            bool showsRoom = Task.Run(() => LoginRules.ShowsRoomAsync(services))
                .GetAwaiter().GetResult();
            if (showsRoom)
            {
                Background = Ui.Page;
                _room = new LoginRoom(services);
                // A table tap opens the popup for that table; a tap on the dimmed area closes it.
                _room.Picked += table => OpenPopup(table);
                _room.DimTapped += ClosePopup;
                Children.Add(_room);
            }
            else
            {
                _backdrop = new LoginBackdrop();
                // Spanning both rows puts the backdrop behind the footer as well.
                SetRowSpan(_backdrop, 2);
                Children.Add(_backdrop);
            }
            _title = new TextBlock
            {
                Text = "Најава",
                FontSize = 22,
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                Foreground = Ui.Ink,
            };
            _hint = new TextBlock
            {
                FontSize = 15,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Foreground = Ui.Muted,
                Text = "Внесете го вашиот ПИН",
            };
            _pin = new TextBlock
            {
                FontSize = 34,
                LetterSpacing = 10,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = Ui.Ink,
            };
            _message = new TextBlock
            {
                FontSize = 14,
                MinHeight = 22,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Foreground = Ui.Red,
            };
            _warning = new Border
            {
                Background = Ui.Brush("#FFF3CD"),
                BorderBrush = Ui.Brush("#E0C97A"),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(12, 8),
                IsVisible = false,
            };
            _warningText = new TextBlock
            {
                FontSize = 15,
                Foreground = Ui.Brush("#6B4F00"),
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
            };
            _cardStack = new StackPanel { Spacing = 10 };
            _cardStack.Children.Add(_title);
            _cardStack.Children.Add(_hint);
            // The PIN box is 62 high on the room layout and 74 otherwise, so the popup card stays
            // smaller than the centred card.
            _cardStack.Children.Add(new Border
            {
                Height = showsRoom ? 62 : 74,
                BorderBrush = Ui.Brush("#3A4450"),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 6),
                Child = _pin,
            });
            // The labels from Keypad.Pin fill a grid of three columns and four rows in their given
            // order.
            var keypad = new UniformGrid { Columns = 3, Rows = 4 };
            foreach (string key in Keypad.Pin)
            {
                // The "Влез" key is drawn as a confirm button with a smaller font; every other
                // label is a neutral key.
                var box = new Tap(key, null,
                    key == "Влез" ? TapKind.Confirm : TapKind.Neutral,
                    null, key == "Влез" ? 15 : 22)
                { Height = showsRoom ? 64 : 78, Margin = new Thickness(4) };
                // Taps go through PressAsync, so they obey the same busy and popup checks as
                // keyboard input.
                box.Click += async (_, _) => await PressAsync(key);
                keypad.Children.Add(box);
            }
            _cardStack.Children.Add(keypad);
            _cardStack.Children.Add(_message);
            if (showsRoom)
            {
                // Only the popup gets a cancel button; the centred card is never dismissed.
                var cancel = new Tap("Откажи", null, TapKind.Neutral, null, 17)
                { Height = 60, Margin = new Thickness(4, 0) };
                cancel.Click += (_, _) => ClosePopup();
                _cardStack.Children.Add(cancel);
            }
            _clockButton = new Tap("Почеток / крај на работа", null, TapKind.Outline, null, 17)
            {
                Width = 312,
                Height = 74,
                IsVisible = false
            };
            // Stays hidden until StartAsync learns whether the login screen should offer an exit.
            _exit = new Tap("Излез", null, TapKind.Neutral, null, 18)
            {
                Width = 156,
                Height = 74,
                IsVisible = false
            };

            _card = new Border
            {
                Width = 432,
                Background = Ui.White,
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(30, 22),
                BoxShadow = BoxShadows.Parse("0 10 40 0 #66000000"),
                Child = _cardStack,
            };
            _warning.Child = _warningText;
            if (showsRoom)
            {
                // The PIN panel rises per picked table: hidden until a tap on the map
                // opens it.
                _card.HorizontalAlignment = HorizontalAlignment.Left;
                _card.VerticalAlignment = VerticalAlignment.Top;
                _card.IsVisible = false;
                SetRowSpan(_card, 2);
            }
            else
            {
                var centre = new StackPanel
                {
                    Spacing = 16,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                centre.Children.Add(_card);
                // Gives the warning banner the same width as the card under which it sits.
                _warning.Width = 432;
                centre.Children.Add(_warning);
                Children.Add(centre);
            }
            // Footer: clock button left, Излез right.
            var bottom = new DockPanel
            {
                Margin = new Thickness(18),
                LastChildFill = true,
            };
            // Docking order sets the layout: the exit goes rightmost, the login button docks to
            // its left, the clock button docks left, and the last child fills what remains.
            DockPanel.SetDock(_exit, Dock.Right);
            bottom.Children.Add(_exit);
            // Closes the hosting window when the top level is a Window; otherwise the tap does
            // nothing.
            _exit.Click += (_, _) =>
                (TopLevel.GetTopLevel(this) as Window)?.Close();
            if (showsRoom)
            {
                _loginButton = new Tap("Најава", null, TapKind.Do, null, 18)
                {
                    Width = 312,
                    Height = 74,
                    Margin = new Thickness(0, 0, 14, 0),
                };
                _loginButton.Click += (_, _) => OpenPopup(null);
                DockPanel.SetDock(_loginButton, Dock.Right);
                bottom.Children.Add(_loginButton);
            }
            DockPanel.SetDock(_clockButton, Dock.Left);
            bottom.Children.Add(_clockButton);
            if (showsRoom)
            {
                _warning.Margin = new Thickness(14, 0);
                _warning.VerticalAlignment = VerticalAlignment.Center;
                // On the room layout the warning is the last footer child, so it fills the space
                // between the clock and login buttons.
                bottom.Children.Add(_warning);
            }
            else
            {
                // With LastChildFill set, this empty border takes the leftover space on the
                // centred layout.
                bottom.Children.Add(new Border());
            }
            SetRow(bottom, 1);
            Children.Add(bottom);

            // build + version footer, opposite the clock button.
            var footer = new Border
            {
                Background = Ui.Brush("#8C1F2A36"),
                Padding = new Thickness(6, 1),
                Margin = new Thickness(0, 0, 10, 2),
                CornerRadius = new CornerRadius(4),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                IsHitTestVisible = false,
                Child = new TextBlock
                {
                    Text = "верзија: " + AppBuild.Version,
                    FontSize = 12,
                    Foreground = Ui.Brush("#98A4B1"),
                }
            };
            SetRow(footer, 1);
            Children.Add(footer);
            // Last, so the card stays on top of the room.
            if (showsRoom)
            {
                Children.Add(_card);
            }
            // The clock button is offered only when a work clock service exists.
            _clockButton.IsVisible = _workClock is not null;
            _clockButton.Click += (_, _) => SetClockMode(!_clockMode);

            var trusted = services.GetService<TrustedClock>();
            // Uses the trusted clock's time when that service is registered and local time
            // otherwise.
            Festive.Watch(() => trusted?.Now ?? DateTime.Now);
            LayoutUpdated += (_, _) =>
            {
                if (_backdrop is not null)
                {
                    // Tells the backdrop where the card sits in the backdrop's own coordinates;
                    // when TranslatePoint returns null the previous rectangle is kept.
                    var translated = _card.TranslatePoint(new Point(0, 0), _backdrop);
                    if (translated is { } at)
                    {
                        _backdrop.Card = new Rect(at, _card.Bounds.Size);
                    }
                }
            };
            // Attaching can happen more than once; StartAsync's _started flag makes the later
            // calls no-ops.
            AttachedToVisualTree += async (_, _) => await StartAsync();
            // Disposing the timer keeps a pending auto-close from firing on a detached screen.
            DetachedFromVisualTree += (_, _) => _popupTimer?.Dispose();
            SizeChanged += (_, _) =>
            {
                // The popup's margin was computed for the old size, so a resize closes it rather
                // than leave it misplaced.
                if (_popupOpen) ClosePopup();
            };
        }

        private async Task StartAsync()
        {
            if (_started) return;
            _started = true;
            var settings = _services.GetService<ISettingsStore>();
            if (_backdrop is not null)
            {
                // The backdrop settings load first, then the room, then the warning and finally
                // the exit button's visibility.
                _backdrop.Animated = await LoginRules.AnimationOnAsync(settings);
                _backdrop.ShopPicture = Decode(await LoginPicture.BytesAsync(settings));
            }
            if (_room is not null)
            {
                await _room.LoadAsync();
            }
            await RefreshWarningAsync();
            _exit.IsVisible = await TillExit.LoginShowsExitAsync(_services.GetService<IDbBridge>());
        }

        /// <summary>
        /// Shows the start-of-day warning worked out from the closures, the trusted clock
        /// and the fiscal device.
        /// </summary>
        public async Task RefreshWarningAsync()
        {
            ShowWarning(await LoginRules.WarningAsync(_services.GetService<ClosureCheck>(),
                _services.GetService<TrustedClock>(),
                _services.GetService<ZalmeVex.Till.FiscalDeviceCheck>()));
        }

        /// <summary>Decodes the shop picture; null when it is missing or unreadable.</summary>
        private static Bitmap? Decode(byte[]? bytes)
        {
            // A missing picture or one the decoder rejects yields null; other exception types
            // still propagate.
            if (bytes is null) return null;
            try
            {
                return new Bitmap(new MemoryStream(bytes));
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException
                or IOException or NotSupportedException)
            {
                return null;
            }
        }

        public void ShowWarning(string? text)
        {
            _warningText.Text = text ?? string.Empty;
            // Empty or whitespace-only text hides the banner rather than show an empty box.
            _warning.IsVisible = !string.IsNullOrWhiteSpace(text);
        }

        /// <summary>Raises the PIN panel for a table; null = no table.</summary>
        private void OpenPopup(PickedTable? table)
        {
            // No-op on the centred layout, where the card is always visible.
            if (_room is null) return;
            // Closing first resets the timer, the dimming and any clock mode before the new table
            // is applied.
            ClosePopup();
            _picked = table;
            // Dims the map for the table and returns the rectangle the card is placed against, or
            // null.
            Rect? table_at = _room.Dim(table?.TableId);
            // The table hint is set after ClosePopup so it is not overwritten; SetClockMode opens
            // the popup before setting its own hint for the same reason.
            _hint.Text = table is null ? "Внесете го вашиот ПИН" : LoginRules.TableHint(table.Name);
            _digits = string.Empty;
            ShowPin();
            _card.IsVisible = true;
            // Measuring right after making the card visible gives DesiredSize before the next
            // layout pass, which PopupPlace needs.
            _card.Measure(Size.Infinity);
            _card.Margin = PopupPlace(table_at, _card.DesiredSize);
            _popupOpen = true;
            RestartPopupTimer();
        }

        /// <summary>
        /// Beside the picked table when it fits, else centred in the room; clamped
        /// on-screen.
        /// </summary>
        private Thickness PopupPlace(Rect? around, Size card)
        {
            // Only reached on the room layout, where _room is set.
            var view = _room!.Bounds;
            double x;
            double y;
            if (around is null)
            {
                x = view.Left + (view.Width - card.Width) / 2;
                y = view.Top + (view.Height - card.Height) / 2;
            }
            else
            {
                Rect at = around.Value;
                // Prefers the right of the table, then the left, then the centre; with a view
                // 0–1000 wide, a table spanning 600–700 and a card 432 wide, the right gives 1156
                // > 1000, so the left is used at 600 − 24 − 432 = 144.
                x = at.Right + 24 + card.Width <= view.Right ? at.Right + 24
                    : at.Left - 24 - card.Width >= view.Left ? at.Left - 24 - card.Width
                    : view.Left + (view.Width - card.Width) / 2;
                // Vertically centres the card on the table; a table at top 300 and height 80 with
                // a card 500 high gives 340 − 250 = 90.
                y = at.Top + at.Height / 2 - card.Height / 2;
            }
            // The lower bound wins when the card is taller than the screen, because Math.Max keeps
            // the upper limit at least as large as the lower one; the upper limit uses this
            // screen's height, not the room's.
            y = Math.Clamp(y, view.Top + 8, Math.Max(view.Top + 8, Bounds.Height - card.Height - 8));
            // A negative x from centring a card wider than the room is floored at zero.
            return new Thickness(Math.Max(0, x), y, 0, 0);
        }

        private void ClosePopup()
        {
            if (_room is null) return;
            _popupTimer?.Dispose();
            _popupOpen = false;
            _picked = null;
            _card.IsVisible = false;
            _room.Undim();
            // Leaving the popup always leaves clock mode, so the next popup starts as a plain
            // login.
            if (_clockMode) SetClockMode(false);
            _digits = string.Empty;
            ShowPin();
        }

        private void RestartPopupTimer()
        {
            _popupTimer?.Dispose();
            // A new one-shot timer starts only while the popup is open; each key press restarts it
            // through PressAsync.
            if (_popupOpen)
            {
                _popupTimer = DispatcherTimer.RunOnce(
                    ClosePopup, LoginRules.PopupTimeout);
            }
        }

        /// <summary>
        /// Entry point that opens the popup for a given table without a tap on the map.
        /// </summary>
        internal void PopupForPictures(PickedTable table)
        {
            OpenPopup(table);
        }

        /// <summary>
        /// Entry point that turns clock mode on without a button tap; on the room layout this also
        /// opens the popup.
        /// </summary>
        internal void ClockModeForPictures()
        {
            SetClockMode(true);
        }

        /// <summary>Switches clock mode; clock mode clears any partial PIN.</summary>
        private void SetClockMode(bool on)
        {
            // On the room layout clock mode needs the PIN panel, so it opens an empty popup first.
            if (on && _room is not null && !_popupOpen) OpenPopup(null);
            _clockMode = on;
            _clockButton.Kind = on ? TapKind.Do : TapKind.Outline;
            _hint.Text = on ? "За почеток или крај на работа: ПИН или клуч"
                : "Внесете го вашиот ПИН";
            _digits = string.Empty;
            ShowPin();
        }

        private async Task PunchAsync(UserInfo? user)
        {
            // Clock mode ends before the outcome is known, so every attempt leaves clock mode;
            // this runs before the message is set because ShowPin clears the message.
            SetClockMode(false);
            if (user is null || _workClock is null)
            {
                // An unknown user and a missing work clock both end with the service's refusal
                // text, or a generic wrong-PIN text when it has none.
                _message.Text = _login.RefusalText ?? "Погрешен ПИН";
                return;
            }
            Punch punch = await _workClock.PunchAsync(user);
            string text = LoginRules.Punched(user, punch);
            _message.Text = text;
            // The toast appears only when a dialog service is registered; the message line shows
            // the text either way.
            _services.GetService<ITillDialogs>()?.Toast(this, text);
            if (_room is not null) ClosePopup();
        }

        private void ShowPin()
        {
            // Also clears the message, so any key press removes the previous error.
            _pin.Text = new string('●', _digits.Length);
            _message.Text = string.Empty;
        }

        private async Task PressAsync(string key)
        {
            if (_busy) return;
            // With the popup closed on the room layout only "Влез" passes, and with no digits
            // entered TryLoginAsync then does nothing.
            if (_room is not null && !_popupOpen && key != "Влез") return;
            switch (key)
            {
                case "⌫":
                    // Removes the last digit; an empty PIN stays empty.
                    _digits = _digits.Length == 0 ? string.Empty : _digits[..^1];
                    break;
                case "Влез":
                    await TryLoginAsync();
                    return;
                default:
                    // Any other label is appended while fewer than four characters are pending;
                    // after "1234" a fifth key is ignored.
                    if (_digits.Length < 4) _digits += key;
                    break;
            }
            ShowPin();
            RestartPopupTimer();
        }

        private async Task TryLoginAsync()
        {
            // "Влез" with an empty PIN does nothing and does not set _busy.
            if (_digits.Length == 0) return;
            _busy = true;
            try
            {
                string pin = _digits;
                // The PIN is cleared before awaiting, so the dots disappear even if the login
                // fails.
                _digits = string.Empty;
                ShowPin();
                if (_clockMode)
                {
                    await PunchAsync(await _login.ConfirmUserAsync(pin));
                    return;
                }
                UserInfo? user = await _login.LoginAsync(pin);
                if (user is null)
                {
                    _message.Text = _login.RefusalText ?? "Погрешен ПИН";
                    return;
                }
                LogIn(user);
            }
            finally
            {
                // Reset in finally so a thrown service error does not leave the keypad locked.
                _busy = false;
            }
        }

        /// <summary>A key card read through the keyboard.</summary>
        private async Task TryKeyLoginAsync(string code)
        {
            _busy = true;
            try
            {
                // Card codes follow the same split as PINs: a clock punch in clock mode, a login
                // otherwise.
                if (_clockMode)
                {
                    await PunchAsync(await _login.ConfirmUserKeyAsync(code));
                    return;
                }
                UserInfo? user = await _login.LoginWithKeyAsync(code);
                if (user is null)
                {
                    _message.Text = _login.RefusalText ?? "Непознат клуч или картичка";
                    return;
                }
                LogIn(user);
            }
            finally
            {
                _busy = false;
            }
        }

        private void LogIn(UserInfo user)
        {
            // Set before raising the event so handlers can read which table was picked; it is null
            // when login came without a table.
            PickedTable = _picked;
            // Stops the auto-close so the popup is not closed while the host switches screens.
            _popupTimer?.Dispose();
            LoggedIn?.Invoke(user);
        }

        /// <summary>Keyboard input: keys type the PIN, a key-card code logs in, Escape closes the panel.</summary>
        public bool OnKey(Key key, KeyModifiers modifiers = KeyModifiers.None)
        {
            // The tick time goes to the reader along with each character.
            long now = Environment.TickCount64;
            // Digits from both rows map to '0'–'9', letters to uppercase, and Tab and Enter both
            // become '\r'; every other key feeds the reader nothing.
            char? raw = key switch
            {
                >= Key.D0 and <= Key.D9 => (char)('0' + (key - Key.D0)),
                >= Key.NumPad0 and <= Key.NumPad9 => (char)('0' + (key - Key.NumPad0)),
                >= Key.A and <= Key.Z => (char)('A' + (key - Key.A)),
                Key.Tab or Key.Enter => '\r',
                _ => null,
            };
            if (raw is char r && _reader.Feed(r, now) is { } code)
            {
                // A completed card code discards any half-typed PIN before logging in.
                _digits = string.Empty;
                ShowPin();
                _ = TryKeyLoginAsync(code);
                return true;
            }
            if (key == Key.Escape && _popupOpen)
            {
                ClosePopup();
                return true;
            }
            string? label = Keypad.FromKey(key);
            // Keys the keypad does not know, and the "," label, are not pressed; the return
            // reports them handled only if they were fed to the reader.
            if (label is null or ",") return raw is not null;
            if (_room is not null && !_popupOpen && label is not ("Влез" or "⌫"))
            {
                // Typing a digit on the room layout with no popup open raises an empty popup
                // first, so the digit is not dropped by PressAsync.
                OpenPopup(null);
            }
            _ = PressAsync(label);
            return true;
        }
    }
}
