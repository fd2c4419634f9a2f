    /*
     * A page for the fiscal device that shows its status, opens the cash drawer and releases an
     * open receipt; supervisors also get a button to change the device. All device work goes
     * through a FiscalDeviceDesk built from the AdminContext services. The page only shows the
     * results and adds notes to a read-only log. Buttons registered through Busy are disabled
     * together while a status check runs, and the status is checked once the page is attached.
     */
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Avalonia.Controls;
    using Avalonia.Controls.Primitives;
    using Avalonia.Input;
    using Avalonia.Layout;
    using Avalonia.Media;
    using Microsoft.Extensions.DependencyInjection;
    using ZalmeVex.Avalonia.Controls;
    using ZalmeVex.Avalonia.Screens;
    using ZalmeVex.Core.Application;
    using ZalmeVex.Core.Ports;
    using ZalmeVex.Till;
    using Avalonia.Controls.Shapes;

namespace ZalmeVex.Avalonia.Dialogs
{
    public sealed class FiscalDevicePage : PageDialog
    {
        private readonly FiscalDeviceDesk _desk;
        private readonly AdminContext _context;
        private readonly ITillDialogs _dialogs;
        private readonly UserInfo _user;
        private readonly TextBlock _state;
        private readonly TextBox _log;
        private readonly List<Tap> _busyButtons = new List<Tap>();
        private readonly Tap _unhang;

        /// <summary>
        /// Static hooks set from elsewhere. Without ChangeDevice, the change button only shows a
        /// notice, and Restart is called only after a confirmed change.
        /// </summary>
        public static Func<AdminContext, Task<bool>>? ChangeDevice { get; set; }
        public static Action? Restart { get; set; }

        public FiscalDevicePage(AdminContext context) : base("Фискален апарат", 780, 520)
        {
            _state = new TextBlock { FontSize = 16, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
            _log = new TextBox { IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, FontFamily = new FontFamily("Consolas, DejaVu Sans Mono, monospace"), FontSize = 13, Height = 110 };
            _context = context;
            var services = context.Services;
            _user = context.User;
            _dialogs = context.Dialogs;
            // The device check is optional through GetService, while the cash service and the
            // device are required, and GetRequiredService throws if either is missing.
            _desk = new FiscalDeviceDesk(services.GetRequiredService<FiscalCashService>(), services.GetRequiredService<IFiscalDevice>(), _dialogs, services.GetService<FiscalDeviceCheck>());

            var stack = new StackPanel { Spacing = 8 };
            var check = Busy(DevicesUi.Button("Провери", () => ShowStatusAsync(), TapKind.Normal, 148, 60, null));
            var status = new DockPanel();
            DockPanel.SetDock(check, Dock.Right);
            status.Children.Add(check);
            status.Children.Add(_state);
            stack.Children.Add(status);
            var drawer = DevicesUi.Button("Отвори фиока", () => OpenDrawerAsync(), TapKind.Normal, 210, 60, null);
            _unhang = DevicesUi.Button("Ослободи сметка", () => UnhangAsync(), TapKind.Warning, 210, 60, Ui.Orange);
            // Hidden until a status check reports an open receipt.
            _unhang.IsVisible = false;
            stack.Children.Add(DevicesUi.Row(12, Busy(drawer), Busy(_unhang)));
            stack.Children.Add(DevicesUi.Label("Часовник, службени пари и периодичен извештај: Администрација → „Денес“ → „Фискален апарат“.", 15));
            stack.Children.Add(_log);
            Body = new ScrollViewer { Content = stack };

            if (_user.IsSupervisor)
            {
                var change = DevicesUi.Button("Промени апарат…", () => ChangeDeviceAsync(), TapKind.Normal, 220, 56, null);
                change.HorizontalAlignment = HorizontalAlignment.Left;
                SetFooter(change);
            }
            AttachedToVisualTree += (_, _) => global::Avalonia.Threading.Dispatcher.UIThread.Post(async () => await ShowStatusAsync());
        }

        private Tap Busy(Tap tap) { _busyButtons.Add(tap); return tap; }

        /// <summary>
        /// Also shows a wait cursor while busy.
        /// </summary>
        private void SetBusy(bool busy)
        {
            foreach (var button in _busyButtons) button.Enabled = !busy;
            Cursor = busy ? new Cursor(StandardCursorType.Wait) : null;
        }

        private async Task ShowStatusAsync()
        {
            SetBusy(true);
            try
            {
                var view = await _desk.StatusAsync();
                _state.Text = view.Text;
                _state.Foreground = view.Good ? DevicesUi.GoodInk : Ui.Red;
                _unhang.IsVisible = view.ReceiptIsOpen;
            }
            finally { SetBusy(false); }
        }

        private async Task OpenDrawerAsync() => Log(await _desk.OpenDrawerAsync());

        private async Task UnhangAsync()
        {
            // SetBusy is handed to the desk so it controls the busy state itself. A null note
            // means nothing was done, and after a release the status is refreshed so the button
            // hides again.
            var note = await _desk.UnhangAsync(this, SetBusy);
            if (note == null) return;
            Log(note);
            await ShowStatusAsync();
        }

        private async Task ChangeDeviceAsync()
        {
            if (ChangeDevice == null) { await _dialogs.InformAsync(this, "„Промени апарат…“ уште не е пренесено во новата каса."); return; }
            if (!await ChangeDevice(_context)) return;
            // The restart runs only after a successful change and a confirmation from
            // RestartAfterChangeAsync.
            if (await FiscalDeviceDesk.RestartAfterChangeAsync(_dialogs, this)) Restart?.Invoke();
        }

        /// <summary>
        /// Adds the stamped message and moves the caret to the end of the log.
        /// </summary>
        private void Log(string message) { _log.Text += FiscalDeviceDesk.Stamp(message); _log.CaretIndex = _log.Text?.Length ?? 0; }
    }
}
