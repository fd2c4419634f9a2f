/*
 * Builds a staff edit sheet whose dialog result is the saved account id, or null on cancel. The
 * constructor lays out the fields in a DockPanel with scrolling fields between a caption and a
 * button row. It fills the fields from the entry, or uses defaults for a new account. After the
 * sheet joins the visual tree, ShowKeysAsync loads the key count through StaffAdmin. The key
 * buttons and the save button (or F12) pass the work to StaffAdmin, and every save goes through
 * the _busy guard.
 */
using Avalonia.Controls;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Avalonia.Dialogs;
using ZalmeVex.Core.Ports;
using ZalmeVex.Till;

namespace ZalmeVex.Avalonia.Admin;

/// Edits one staff account: name, PIN, supervisor right, discount limit and login keys.
/// Imported accounts are read-only apart from the discount limit.
public sealed class StaffEditDialog : Dialog<object>
{
    readonly StaffAdmin _staff;
    readonly StaffEntry? _entry;
    readonly long _byUserId;
    /// <summary>
    /// True for a new account (null entry) or a local one. It decides which fields are enabled, the
    /// cancel caption and which save path SaveAsync takes.
    /// </summary>
    readonly bool _editable;
    readonly TextBox _name, _pin;
    readonly CheckBox _supervisor;
    readonly NumericUpDown _discount;
    readonly TextBlock _keysLabel;
    readonly Tap _keyButton, _removeKeysButton, _show;
    readonly Tap _save;
    /// <summary>
    /// Blocks SaveAsync from running twice while a save is still awaiting, for example a click
    /// followed by F12. It is reset in finally even when the save fails.
    /// </summary>
    bool _busy;

    public StaffEditDialog(StaffAdmin staff, StaffEntry? entry, long byUserId) : base(width: 560)
    {
        _staff = staff;
        _entry = entry;
        _byUserId = byUserId;
        _editable = entry == null || entry.IsLocal;
        _name = Box();
        _pin = Box();
        _supervisor = new CheckBox { Content = "Супервизор (влез во Администрација)", FontSize = 16 };
        // The 0 to 99 range and step of 5 apply only to the spinner. SaveAsync clamps the value
        // again because Value can be null.
        _discount = new NumericUpDown { Minimum = 0, Maximum = 99, Increment = 5, FormatString = "0", FontSize = 18, Width = 160, Height = 46,
            HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Left };
        _keysLabel = new TextBlock
        {
            FontSize = 15,
            Foreground = ZalmeVex.Avalonia.Controls.Ui.Muted,
            TextWrapping = global::Avalonia.Media.TextWrapping.Wrap,
        };
        _keyButton = new Tap("Додели клуч / картичка", null, TapKind.Default, null, 15) { Height = 52 };
        _removeKeysButton = new Tap("Отстрани клучеви", null, TapKind.Danger, null, 15) { Height = 52 };
        _show = new Tap("Прикажи", null, TapKind.Default, null, 14) { Width = 104, Height = 44, Margin = new global::Avalonia.Thickness(8, 0, 0, 0) };
        _save = new Tap("Зачувај", "F12", TapKind.Ok, null, 17) { Width = 190, Height = 58 };
        var caption = Caption(entry == null ? "Нов корисник" : entry.DisplayName, 19);
        caption.Margin = new global::Avalonia.Thickness(0, 0, 0, 6);
        // The PIN is masked and MaxLength caps it at four characters.
        _pin.PasswordChar = '*';
        _pin.MaxLength = 4;
        _pin.Width = 160;
        _pin.HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Left;
        var pinRow = new StackPanel { Orientation = global::Avalonia.Layout.Orientation.Horizontal };
        pinRow.Children.Add(_pin);
        pinRow.Children.Add(_show);
        // Hold-to-reveal. A press clears the mask character so the PIN shows, and a release
        // re-masks it. Tunnel routing lets these handlers run before the Tap itself handles the
        // pointer events.
        _show.AddHandler(global::Avalonia.Input.InputElement.PointerPressedEvent, (_, _) => _pin.PasswordChar = '\0',
            global::Avalonia.Interactivity.RoutingStrategies.Tunnel);
        _show.AddHandler(global::Avalonia.Input.InputElement.PointerReleasedEvent, (_, _) => _pin.PasswordChar = '*',
            global::Avalonia.Interactivity.RoutingStrategies.Tunnel);
        // Re-masks the PIN if the pointer capture is lost without a release, so the PIN does not
        // stay visible.
        _show.PointerCaptureLost += (_, _) => _pin.PasswordChar = '*';
        var keyRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,8,*"),
            Margin = new global::Avalonia.Thickness(0, 6, 0, 0),
        };
        keyRow.Children.Add(_keyButton);
        // The remove button sits in column 2 and the key button stays in the default column 0,
        // with the 8-unit column 1 as the gap.
        Grid.SetColumn(_removeKeysButton, 2);
        keyRow.Children.Add(_removeKeysButton);
        _keyButton.Click += async (_, _) => await AssignKeyAsync();
        _removeKeysButton.Click += async (_, _) => await RemoveKeysAsync();
        var fields = new StackPanel { Spacing = 6 };
        fields.Children.Add(Label("Име"));
        fields.Children.Add(_name);
        fields.Children.Add(Label("ПИН (4 цифри)"));
        fields.Children.Add(pinRow);
        _supervisor.Margin = new global::Avalonia.Thickness(0, 14, 0, 0);
        fields.Children.Add(_supervisor);
        fields.Children.Add(Label("Попуст без супервизор до (%)"));
        var discountRow = new StackPanel { Orientation = global::Avalonia.Layout.Orientation.Horizontal, Spacing = 12 };
        discountRow.Children.Add(_discount);
        discountRow.Children.Add(new TextBlock { Text = "над тоа — ПИН на супервизор; 0 = секогаш",
            FontSize = 14, Foreground = ZalmeVex.Avalonia.Controls.Ui.Muted, VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center });
        fields.Children.Add(discountRow);
        _keysLabel.Margin = new global::Avalonia.Thickness(0, 18, 0, 0);
        fields.Children.Add(_keysLabel);
        fields.Children.Add(keyRow);
        fields.Children.Add(new TextBlock
        {
            Text = StaffAdmin.OriginText(_editable),
            FontSize = 14, Foreground = ZalmeVex.Avalonia.Controls.Ui.Muted, TextWrapping = global::Avalonia.Media.TextWrapping.Wrap,
            Margin = new global::Avalonia.Thickness(0, 12, 0, 0),
        });
        var cancel = new Tap(_editable ? "Откажи" : "Затвори", "Esc", TapKind.Default, null, 17) { Width = 170, Height = 58 };
        // Closing with null means cancel, whichever caption the button shows.
        cancel.Click += (_, _) => Close(null);
        _save.Click += async (_, _) => await SaveAsync();
        // Retired accounts get no save button. SaveAsync and OnKey both check IsVisible, so F12
        // cannot save them either.
        _save.IsVisible = entry == null || !entry.IsRetired;
        var buttons = new StackPanel { Orientation = global::Avalonia.Layout.Orientation.Horizontal, Spacing = 10,
            HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Right,
            Margin = new global::Avalonia.Thickness(0, 14, 0, 0) };
        buttons.Children.Add(_save);
        buttons.Children.Add(cancel);
        // An edit sheet must fit the screen, fields above buttons.
        var layout = new DockPanel { MaxHeight = (MainWindow.Current?.Bounds.Height ?? 768) - 80 };
        DockPanel.SetDock(caption, Dock.Top);
        DockPanel.SetDock(buttons, Dock.Bottom);
        layout.Children.Add(caption);
        layout.Children.Add(buttons);
        // Added last, so the DockPanel fills the space left between the caption and the buttons
        // with the scrolling fields.
        layout.Children.Add(new ScrollViewer { Content = fields });
        Child = layout;
        if (entry != null)
        {
            _name.Text = entry.DisplayName;
            _pin.Text = entry.Pin;
            _supervisor.IsChecked = entry.IsSupervisor;
            _discount.Value = entry.DiscountLimit;
        }
        else _discount.Value = 10;
        // An imported account is read-only here.
        foreach (var field in new Control[] { _name, _pin, _supervisor })
            field.IsEnabled = _editable;
        // The key count is loaded only once the sheet is attached. Focus is posted to the
        // dispatcher so it happens after the current layout pass.
        AttachedToVisualTree += async (_, _) =>
        {
            await ShowKeysAsync();
            if (_editable) global::Avalonia.Threading.Dispatcher.UIThread.Post(() => _name.Focus());
        };
    }

    static TextBox Box() => new() { FontSize = 18, Height = 46, VerticalContentAlignment = global::Avalonia.Layout.VerticalAlignment.Center };
    static TextBlock Label(string text) => new()
    {
        Text = text, FontSize = 14, Foreground = ZalmeVex.Avalonia.Controls.Ui.Muted,
        Margin = new global::Avalonia.Thickness(0, 8, 0, 0),
    };

    /// <summary>
    /// Hides all key controls when StaffAdmin has no key store. A new account must be saved first
    /// because key calls need its id. Otherwise assigning is blocked for retired accounts, and
    /// removing is allowed only when at least one key exists. This runs on attach and again after
    /// each successful assign or remove.
    /// </summary>
    async Task ShowKeysAsync()
    {
        var configured = _staff.Keys != null;
        _keysLabel.IsVisible = _keyButton.IsVisible = _removeKeysButton.IsVisible = configured;
        if (!configured) return;
        if (_entry == null)
        {
            _keysLabel.Text = "Клуч / картичка — прво зачувајте го корисникот.";
            _keyButton.Enabled = _removeKeysButton.Enabled = false;
            return;
        }

        var count = await _staff.CountKeysAsync(_entry.Id);
        _keysLabel.Text = StaffAdmin.KeysText(count);
        _keyButton.Enabled = !_entry.IsRetired;
        _removeKeysButton.Enabled = count > 0;
    }

    async Task AssignKeyAsync()
    {
        // Repeats the state set by ShowKeysAsync and makes sure there is an id to assign the key
        // to.
        if (!_keyButton.Enabled || _entry == null) return;
        var name = _name.Text ?? string.Empty;
        // The enrol dialog returns null when cancelled, and then nothing is assigned.
        var token = await DialogLayer.Current.ShowAsync(new StaffKeyEnrolDialog(StaffAdmin.EnrolCaption(name)));
        if (token == null) return;
        if (await _staff.AssignKeyAsync(this, _entry.Id, name, token, _byUserId)) await ShowKeysAsync();
    }

    async Task RemoveKeysAsync()
    {
        if (!_removeKeysButton.Enabled || _entry == null) return;
        // The list of keys is refreshed only when StaffAdmin reports success.
        if (await _staff.RemoveKeysAsync(this, _entry.Id, _name.Text ?? string.Empty)) await ShowKeysAsync();
    }

    async Task SaveAsync()
    {
        if (!_save.IsVisible || _busy) return;
        _busy = true;
        try
        {
            // A null value becomes 0 and anything outside the range is pulled back, so 120 becomes
            // 99.
            var limit = Math.Clamp(_discount.Value ?? 0, 0, 99);
            // An imported account saves only its discount limit.
            if (!_editable && _entry != null)
            {
                // The sheet closes only when the call returns a long id. Any other result leaves
                // it open.
                if (await _staff.SaveDiscountLimitAsync(this, _entry.Id, limit) is long savedId) Close(savedId);
                return;
            }

            // The fourth argument is true whenever the limit is above 0, so a limit of 0 gives
            // false.
            var draft = new StaffDraft(_name.Text ?? string.Empty, _pin.Text ?? string.Empty,
                _supervisor.IsChecked == true, limit > 0) { DiscountLimit = limit };
            // A null result leaves the sheet open with its fields as typed.
            if (await _staff.SaveAsync(this, _entry?.Id, draft) is not long id) return;
            // Saved is told about the draft before the sheet closes with the new or existing id.
            _staff.Saved(this, draft);
            Close(id);
        }
        finally { _busy = false; }
    }

    public override bool OnKey(global::Avalonia.Input.Key key,
        global::Avalonia.Input.KeyModifiers modifiers = global::Avalonia.Input.KeyModifiers.None)
    {
        // F12 is handled only while saving is allowed. The save task is not awaited, and true
        // marks the key as handled.
        if (key == global::Avalonia.Input.Key.F12 && _save.IsVisible) { _ = SaveAsync(); return true; }
        return base.OnKey(key, modifiers);
    }
}
