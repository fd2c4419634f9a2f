    /*
     * A modal picker that lets the user pick a plugged-in USB stick or a fixed place, walk through
     * its folders and return paths. In Open mode it returns the selected files, in Folder mode the
     * current folder, and in Save mode the current folder joined with a typed name. Once on screen
     * it lists the places; tapping a place mounts a stick if needed and lists that folder on a
     * background thread, and tapping a file updates the selection. The location (_place, _root,
     * _folder), _selected and the _faces row map are shared by all steps, and _version makes stale
     * listings drop their results. Every button and row action runs through Guard, which shows
     * failures in the status line.
     */
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Avalonia;
    using Avalonia.Collections;
    using Avalonia.Controls;
    using Avalonia.Controls.Shapes;
    using Avalonia.Input;
    using Avalonia.Layout;
    using Avalonia.Media;
    using Avalonia.Media.Imaging;
    using ZalmeVex.Avalonia.Controls;
    using ZalmeVex.Avalonia.Screens;

namespace ZalmeVex.Avalonia.Dialogs
{
    public sealed class FileChooserDialog : Dialog<string[]>
    {
        /// <summary>
        /// Fixed height of every list row, whether it is a stick, a place, a folder or a file.
        /// </summary>
        private const double RowHeight = 56;
        /// <summary>
        /// Background painted on rows whose path is in _selected; every other row is reset to
        /// transparent.
        /// </summary>
        private static readonly IBrush Chosen = Ui.Brush("#DCEBFA");
        private static readonly Geometry FolderShape = Geometry.Parse("M1,5 L9,5 L11,8 L23,8 L23,21 L1,21 Z");
        private static readonly Geometry FileShape = Geometry.Parse("M4,1 L15,1 L21,7 L21,23 L4,23 Z M15,1 L15,7 L21,7");
        private static readonly Geometry StickShape = Geometry.Parse("M8,1 L16,1 L16,7 L8,7 Z M5,7 L19,7 L19,23 L5,23 Z");

        private readonly FileChooserRequest _request;
        private readonly ZalmeVex.Till.UsbSticks _sticks;
        private readonly IReadOnlyList<ZalmeVex.Till.FilePlace> _places;
        private readonly StackPanel _rows;
        private readonly ScrollViewer _scroll;
        private readonly TextBlock _trail;
        private readonly TextBlock _status;
        private readonly TextBox? _name;
        private readonly Tap _back;
        private readonly Tap _refresh;
        private readonly Tap _primary;
        private readonly Image? _preview;
        private readonly TextBlock? _previewText;
        /// <summary>
        /// Kept in tap order: the last entry is the one previewed, and Open returns the paths in
        /// this order.
        /// </summary>
        private readonly List<string> _selected = new();
        /// <summary>
        /// Maps each row key to its background border so the selection can be repainted without
        /// rebuilding the list. Keys are a stick's device, "place:" plus a path, or an entry's
        /// path.
        /// </summary>
        private readonly Dictionary<string, Border> _faces = new();
        private ZalmeVex.Till.FilePlace? _place;
        /// <summary>
        /// _root is the folder the opened place starts at, and Back never climbs above it. _folder
        /// being null means the places list is on screen.
        /// </summary>
        private string? _root;
        private string? _folder;
        /// <summary>
        /// Raised at the start of each listing; a listing whose await ends after a newer one has
        /// started finds a different value and drops its rows.
        /// </summary>
        private int _version;
        /// <summary>
        /// True while a stick is being mounted; it blocks Enter, Back, Choose and opening another
        /// place.
        /// </summary>
        private bool _busy;

        /// <summary>
        /// Open mode for pictures gets 980 so there is room for the preview, and every other case
        /// gets 860. The width is capped at the main window's width less 40, or 1326 with no
        /// window. For example, an 800-wide window gives 760.
        /// </summary>
        private static double WidthFor(FileChooserRequest r)
        {
            var m = (r.Mode == FileChooserMode.Open && r.Kind.IsPictures ? 980.0 : 860.0);
            var w = MainWindow.Current;
            return Math.Min(m, (w != null ? w.Bounds.Width : 1366) - 40);
        }

        public FileChooserDialog(FileChooserRequest request, ZalmeVex.Till.UsbSticks sticks, IReadOnlyList<ZalmeVex.Till.FilePlace> places)
            : base(WidthFor(request))
        {
            _request = request;
            _sticks = sticks;
            _places = places;
            _trail = Ui.Text(string.Empty, 15, Ui.Muted);
            _trail.TextTrimming = TextTrimming.CharacterEllipsis;
            _status = Ui.Text(string.Empty, 14, Ui.Muted);
            _status.TextWrapping = TextWrapping.Wrap;
            _rows = new StackPanel { Spacing = 2 };
            _scroll = new ScrollViewer { Content = _rows, Height = BillListFrame.FitHeight(560) - 220 };
            _back = new Tap("Назад", "⌫", TapKind.Secondary) { Width = 150, Height = 52 };
            // Each button goes through Guard so an exception becomes a status message instead of
            // escaping the click handler.
            _back.Click += (_, _) => Guard(BackAsync);
            _refresh = new Tap("Освежи", null, TapKind.Secondary) { Width = 150, Height = 52 };
            _refresh.Click += (_, _) => Guard(ShowAsync);
            _primary = new Tap(request.Mode switch { FileChooserMode.Save => "Зачувај", FileChooserMode.Folder => "Избери ја папката", _ => "Отвори" },
                "Enter", TapKind.Primary) { Width = 220, Height = 56 };
            _primary.Click += (_, _) => Guard(ChooseAsync);
            var cancel = new Tap("Откажи", "Esc", TapKind.Ghost) { Width = 160, Height = 56 };
            // Cancel closes with null, not with an empty array.
            cancel.Click += (_, _) => Close(null);

            var top = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            var tools = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { _back, _refresh } };
            DockPanel.SetDock(tools, Dock.Right);
            top.Children.Add(tools);
            top.Children.Add(new StackPanel { Children = { Caption(request.Title, 20), _trail } });
            var bottom = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 10, 0, 0), Children = { cancel, _primary } };
            // Bottom-docked children stack upward in the order they are added: the buttons sit
            // lowest, the status goes above them, and the Save name box goes above the status.
            var layout = new DockPanel();
            DockPanel.SetDock(top, Dock.Top);
            DockPanel.SetDock(bottom, Dock.Bottom);
            DockPanel.SetDock(_status, Dock.Bottom);
            layout.Children.Add(top);
            layout.Children.Add(bottom);
            layout.Children.Add(_status);
            if (request.Mode == FileChooserMode.Save)
            {
                // The name to save under, starting from the suggested one.
                _name = new TextBox { Text = request.SuggestedName ?? string.Empty, FontSize = 17, Height = 46, Margin = new Thickness(0, 8, 0, 0) };
                DockPanel.SetDock(_name, Dock.Bottom);
                layout.Children.Add(_name);
            }
            if (request.Mode == FileChooserMode.Open && request.Kind.IsPictures)
            {
                // The chosen picture is shown beside the list.
                _preview = new Image { Width = 220, Height = 220, Stretch = Stretch.Uniform };
                _previewText = Ui.Text(string.Empty, 14, Ui.Muted);
                _previewText.TextWrapping = TextWrapping.Wrap;
                var side = new StackPanel { Width = 230, Margin = new Thickness(12, 0, 0, 0), Spacing = 8, Children = { _preview, _previewText } };
                DockPanel.SetDock(side, Dock.Right);
                layout.Children.Add(side);
            }
            // Added last so it fills whatever space the docked parts leave.
            layout.Children.Add(new Border { BorderBrush = Ui.Line, BorderThickness = new Thickness(1), Child = _scroll });
            Child = layout;
            // The places are listed once the dialog is on screen.
            AttachedToVisualTree += (_, _) => global::Avalonia.Threading.Dispatcher.UIThread.Post(() => Guard(ShowAsync));
        }

        /// <summary>
        /// Null-forgiving: this is null while the places list is shown.
        /// </summary>
        public string Folder => _folder!;

        public override bool OnKey(Key key, KeyModifiers modifiers = KeyModifiers.None)
        {
            // Enter is reported as handled even when ChooseAsync then finds the primary button
            // disabled.
            if (key == Key.Enter && !_busy) { Guard(ChooseAsync); return true; }
            return base.OnKey(key, modifiers);
        }

        /// <summary>
        /// An InvalidOperationException is treated as an expected message: it is shown as is and
        /// not logged. Any other exception is logged and shown with a prefix. Both paths clear
        /// _busy so a failed mount does not lock the dialog.
        /// </summary>
        private async Task Guard(Func<Task> work)
        {
            try { await work(); }
            catch (Exception ex) { if (!(ex is InvalidOperationException)) Serilog.Log.Error(ex, "The till's file picker"); _busy = false; Say(ex is InvalidOperationException ? ex.Message : "Грешка: " + ex.Message, true); }
        }

        private void Say(string text, bool bad = false) { _status.Text = text; _status.Foreground = bad ? Ui.Red : Ui.Muted; }

        /// <summary>
        /// Used by Refresh: with no folder open it lists the places again, otherwise it reads the
        /// current folder again.
        /// </summary>
        private async Task ShowAsync()
        {
            if (_folder == null) await ShowPlacesAsync();
            else await ShowFolderAsync(_folder);
        }

        private async Task ShowPlacesAsync()
        {
            // Resets the location and the selection before the await, so Back and the primary
            // button are disabled while sticks are being listed.
            var version = ++_version;
            _place = null; _root = null; _folder = null;
            _selected.Clear();
            ShowPreview(null);
            _trail.Text = "Каде е датотеката?";
            if (_request.Mode != FileChooserMode.Open) _trail.Text = _request.Mode == FileChooserMode.Folder ? "Изберете USB или папка" : "Каде да се зачува?";
            Say("Се бараат USB…");
            UpdateButtons();
            IReadOnlyList<ZalmeVex.Till.UsbStick> sticks;
            string? problem = null;
            // A failed stick listing still lets the fixed places show; its message is reported
            // only after the rows are built.
            try { sticks = await _sticks.ListAsync(); }
            catch (InvalidOperationException ex) { sticks = Array.Empty<ZalmeVex.Till.UsbStick>(); problem = ex.Message; }
            // Another listing started while the sticks were being read, so these rows would be
            // stale.
            if (version != _version) return;
            Clear();
            foreach (var stick in sticks)
            {
                var place = new ZalmeVex.Till.FilePlace(stick.Name, stick.MountPoint, stick);
                // The detail text depends on whether the stick already has a mount point.
                AddRow(stick.Device, StickShape, Ui.Blue, stick.Title, stick.MountPoint == null ? "приклучено" : "отворено",
                    () => Guard(() => OpenPlaceAsync(place)));
            }
            // The hint replaces only the stick rows; the fixed places are still listed below it.
            if (sticks.Count == 0) AddHint("Нема приклучено USB. Приклучете го и допрете „Освежи“.");
            foreach (var place in _places)
                AddRow("place:" + place.Path, FolderShape, Ui.Brush("#E0A030"), place.Title, string.Empty,
                    () => Guard(() => OpenPlaceAsync(place)));
            if (problem != null) Say(problem, true);
            else Say(sticks.Count > 0 ? "Допрете го USB-то за да се отвори." : string.Empty);
            UpdateButtons();
        }

        /// <summary>
        /// A stick is mounted first, and its folder is whatever MountAsync returns. A fixed place
        /// uses its Path directly. _busy is cleared in finally, so a failed mount lets the
        /// exception reach Guard with the dialog still usable.
        /// </summary>
        private async Task OpenPlaceAsync(ZalmeVex.Till.FilePlace place)
        {
            if (_busy) return;
            var folder = place.Path;
            if (place.Stick is { } stick)
            {
                _busy = true; Say("Се отвора USB-то…");
                try { folder = (await _sticks.MountAsync(stick))!; }
                finally { _busy = false; }
            }
            // A missing folder leaves the current view unchanged and shows an error.
            if (folder == null || !System.IO.Directory.Exists(folder)) { Say("Папката не е достапна.", true); return; }
            // The place's folder becomes the root, so Back from here returns to the places list.
            _place = place; _root = folder;
            await ShowFolderAsync(folder);
        }

        private async Task ShowFolderAsync(string folder)
        {
            // _folder is set before the listing, so if reading fails, Refresh retries this same
            // folder.
            var version = ++_version;
            _folder = folder;
            _selected.Clear();
            ShowPreview(null);
            _trail.Text = ZalmeVex.Till.FileBrowsing.Trail(_place?.Title ?? string.Empty, _root ?? folder, folder);
            Say("Се чита…");
            UpdateButtons();
            var extensions = _request.Kind.Extensions;
            var foldersOnly = _request.Mode == FileChooserMode.Folder;
            IReadOnlyList<ZalmeVex.Till.FileEntry> entries;
            try
            {
                // Runs on a worker thread with the kind's extension filter; Folder mode asks for
                // folders only.
                entries = await Task.Run(() => ZalmeVex.Till.FileBrowsing.List(folder, extensions.ToArray(), foldersOnly));
            }
            catch (InvalidOperationException ex)
            {
                // Only the listing that is still current clears the rows and reports the error.
                if (version == _version) { Clear(); Say(ex.Message, true); }
                return;
            }
            if (version != _version) return;
            Clear();
            foreach (var entry in entries)
            {
                // Folder rows descend into the folder, and file rows go to TouchFileAsync. Both
                // use the entry path as the row key, which is what TouchFileAsync's repaint relies
                // on.
                if (entry.IsFolder)
                    AddRow(entry.Path, FolderShape, Ui.Brush("#E0A030"), entry.Name, entry.Modified.ToString("d.M.yyyy"),
                        () => Guard(() => ShowFolderAsync(entry.Path)));
                else
                    AddRow(entry.Path, FileShape, Ui.Muted, entry.Name, Size(entry.Size) + "   " + entry.Modified.ToString("d.M.yyyy HH:mm"),
                        () => Guard(() => TouchFileAsync(entry)));
            }
            // The hint wording depends on the mode; in Open mode it names the kind and its
            // extensions.
            if (entries.Count == 0)
                AddHint(_request.Mode == FileChooserMode.Folder ? "Во оваа папка нема други папки."
                    : _request.Mode == FileChooserMode.Open ? $"Во оваа папка нема {_request.Kind.Name.ToLowerInvariant()} ({string.Join(", ", extensions)})."
                    : "Папката е празна.");
            // When 1000 or more entries come back, the status says only the first 1000 are shown.
            Say(entries.Count >= 1000 ? "Прикажани се првите 1000." : string.Empty);
            // A newly listed folder always starts scrolled to the top.
            _scroll.Offset = default;
            UpdateButtons();
        }

        /// <summary>
        /// Save mode copies the file name into the name box and selects nothing. Open with Multiple
        /// toggles the file. Any other mode keeps one selection, and tapping the already selected
        /// file chooses it at once. Afterwards every row is repainted and the last selected file is
        /// previewed.
        /// </summary>
        private async Task TouchFileAsync(ZalmeVex.Till.FileEntry entry)
        {
            switch (_request.Mode)
            {
                case FileChooserMode.Save:
                    if (_name != null) _name.Text = entry.Name;   // пишувај над постоечко име
                    return;
                case FileChooserMode.Open when _request.Multiple:
                    // Remove fails when the path is absent, so the path is added instead. Selected
                    // [a]: tap b gives [a, b], then tap a gives [b].
                    if (!_selected.Remove(entry.Path)) _selected.Add(entry.Path);
                    break;
                default:
                    if (_selected.Count == 1 && _selected[0] == entry.Path) { await ChooseAsync(); return; }
                    _selected.Clear(); _selected.Add(entry.Path);
                    break;
            }
            // Every row is repainted, not just the tapped one, so a row dropped from a single
            // selection loses its highlight.
            foreach (var (path, face) in _faces) face.Background = _selected.Contains(path) ? Chosen : Brushes.Transparent;
            ShowPreview(_selected.Count > 0 ? _selected[^1] : null);
            Say(_request.Multiple && _selected.Count > 1 ? $"Избрани: {_selected.Count}" : string.Empty);
            UpdateButtons();
        }

        private async Task BackAsync()
        {
            if (_busy || _folder == null) return;
            // Up gives the parent while it stays inside _root; otherwise Back leaves for the
            // places list.
            if (_root != null && ZalmeVex.Till.FileBrowsing.Up(_folder, _root) is { } parent)
                await ShowFolderAsync(parent);
            else
                await ShowPlacesAsync();
        }

        private async Task ChooseAsync()
        {
            // Checking the primary button makes Enter obey the same rule as the button.
            if (_busy || !_primary.Enabled) return;
            switch (_request.Mode)
            {
                case FileChooserMode.Open:
                    Close(_selected.ToArray());
                    return;
                case FileChooserMode.Folder:
                    Close(new[] { _folder! });
                    return;
                default:
                    // SaveName takes the typed text and the kind's first extension (empty if there
                    // is none). It returns either a name or an error message.
                    var (name, error) = ZalmeVex.Till.FileBrowsing.SaveName(_name?.Text, _request.Kind.Extensions.FirstOrDefault() ?? string.Empty);
                    if (name == null) { Say(error!, true); return; }
                    var path = System.IO.Path.Combine(_folder!, name);
                    // A name that matches a folder is refused outright.
                    if (System.IO.Directory.Exists(path)) { Say("Тоа име го носи папка. Изберете друго име.", true); return; }
                    // An existing file is replaced only if the confirmation returns "yes". With no
                    // dialog layer present, the file is replaced without asking.
                    if (System.IO.File.Exists(path) && DialogLayer.Current is { } host
                        && await host.ShowAsync(new MessageDialog("„" + name + "“ веќе постои. Да се замени?", "Замени", false)) != "yes") return;
                    Close(new[] { path });
                    return;
            }
        }

        /// <summary>
        /// Back needs an open folder. In Open mode the primary button needs at least one selected
        /// file; in the other modes it needs an open folder.
        /// </summary>
        private void UpdateButtons()
        {
            _back.Enabled = _folder != null;
            _primary.Enabled = _request.Mode == FileChooserMode.Open ? _selected.Count > 0 : _folder != null;
        }

        /// <summary>
        /// Rows and faces are cleared together, so _faces only ever holds rows that are shown.
        /// </summary>
        private void Clear() { _rows.Children.Clear(); _faces.Clear(); }

        /// <summary>
        /// The file icon is filled white and drawn with the colour as its outline, while folder and
        /// stick icons are filled with the colour. The detail is docked right and the name fills
        /// the rest with an ellipsis. A repeated key replaces the earlier border in _faces.
        /// </summary>
        private void AddRow(string key, Geometry shape, IBrush colour, string name, string detail, Func<Task> touched)
        {
            var icon = new global::Avalonia.Controls.Shapes.Path { Data = shape, Fill = shape == FileShape ? Ui.White : colour, Stroke = colour, StrokeThickness = 1.5, Stretch = Stretch.Uniform, Width = 26, Height = 26, Margin = new Thickness(12, 0, 14, 0), VerticalAlignment = VerticalAlignment.Center };
            var info = Ui.Text(detail, 14, Ui.Muted, FontWeight.Normal);
            info.Margin = new Thickness(10, 0, 14, 0);
            var nameText = Ui.Text(name, 17, Ui.Ink, FontWeight.SemiBold);
            nameText.TextTrimming = TextTrimming.CharacterEllipsis;
            var face = new DockPanel();
            DockPanel.SetDock(icon, Dock.Left);
            DockPanel.SetDock(info, Dock.Right);
            face.Children.Add(icon);
            face.Children.Add(info);
            face.Children.Add(nameText);
            var border = new Border { Child = face, Background = Brushes.Transparent, CornerRadius = new CornerRadius(5) };
            var row = new Tap(border, TapKind.Plain, null) { Height = RowHeight, HorizontalAlignment = HorizontalAlignment.Stretch };
            row.Click += async (_, _) => await touched();
            _faces[key] = border;
            _rows.Children.Add(row);
        }

        /// <summary>
        /// Hints go into the list but not into _faces, so the repaint never touches them.
        /// </summary>
        private void AddHint(string text) { var t = Ui.Text(text, 16, Ui.Muted, FontWeight.Normal); t.TextWrapping = TextWrapping.Wrap; t.Margin = new Thickness(6, 14, 6, 6); _rows.Children.Add(t); }

        /// <summary>
        /// From 1 MiB up it shows one decimal in MB, from 1024 up whole KB, and below that plain
        /// bytes. For example, 1_572_864 gives 1.5 MB, 2048 gives 2 KB and 500 gives 500 B.
        /// </summary>
        private static string Size(long bytes) => bytes >= 1_048_576 ? (bytes / 1_048_576.0).ToString("0.0") + " МБ"
            : bytes >= 1024 ? (bytes / 1024.0).ToString("0") + " КБ" : bytes + " Б";

        /// <summary>
        /// Does nothing without a preview pane. The old bitmap is disposed before the next load.
        /// The new picture is decoded to 220 wide on a worker thread.
        /// </summary>
        private async void ShowPreview(string? path)
        {
            if (_preview == null || _previewText == null) return;
            var old = _preview.Source as IDisposable;
            _preview.Source = null;
            old?.Dispose();
            _previewText.Text = path == null ? "Допрете слика за да ја видите." : System.IO.Path.GetFileName(path);
            if (path == null) return;
            try
            {
                var bitmap = await Task.Run(() => { using var stream = System.IO.File.OpenRead(path); return Bitmap.DecodeToWidth(stream, 220, BitmapInterpolationMode.HighQuality); });
                // A slow decode for a file that is no longer the last selected one is thrown away,
                // so an older picture never replaces a newer choice.
                if (_selected.Count > 0 && _selected[^1] == path) _preview.Source = bitmap; else bitmap.Dispose();
            }
            catch (Exception ex)
            {
                Serilog.Log.Debug(ex, "No preview for {Path}", path);
                // A file that fails to decode is logged at debug level. The note is added only if
                // that file is still the last selected one.
                if (_selected.Count > 0 && _selected[^1] == path) _previewText.Text = System.IO.Path.GetFileName(path) + "\n(не е слика што касата може да ја прикаже)";
            }
        }

    }
}
