/*
 * Builds a dialog that edits how one till button looks, either a group or a product button, by
 * picking a colour from a fixed palette or none, and a picture or none. Every change goes through
 * TryAsync, which calls the IButtonLookEditor and then RefreshAsync. RefreshAsync reloads the
 * stored look, rebuilds the preview tile and enables or disables the controls by CanEdit. The
 * first refresh happens when the dialog is attached to the visual tree. Until then the title and
 * preview are empty. A chosen picture file is read and converted by ProductsPictureMaker.FromBytes
 * before it is handed to the editor.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Avalonia.Admin;
using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Ports;
using ZalmeVex.Data;
using ZalmeVex.Till;
using Serilog;

namespace ZalmeVex.Avalonia.Dialogs;

/// <summary>
/// Дијалог за изгледот на копче: боја и слика.
/// </summary>
public sealed class ButtonLookDialog : Dialog<string>
{
    /// <summary>
    /// Each of the twelve entries becomes one swatch, in this order. Clicking a swatch stores that
    /// exact string as the button's colour.
    /// </summary>
    public static readonly string[] Palette =
    {
        "#1565C0", "#2E7D32", "#C62828", "#F09614", "#6A1B9A",
        "#00796B", "#795548", "#54606E", "#C2185B", "#F9A825",
        "#00ACC1", "#212121",
    };

    private readonly IButtonLookEditor _look;
    private readonly ITillDialogs _dialogs;
    private readonly ButtonKind _kind;
    private readonly long _id;
    /// <summary>
    /// Used only for the price line of the product preview. Group buttons ignore it.
    /// </summary>
    private readonly decimal _price;
    /// <summary>
    /// Shown in the preview when the stored look has no colour of its own. If both are null, Colour
    /// falls back to Ui.Blue.
    /// </summary>
    private readonly string? _fallbackColor;

    private readonly TextBlock _title;
    private readonly TextBlock _note;
    private readonly Border _preview;
    private readonly WrapPanel _swatches;
    private readonly Tap _clearColour;
    private readonly Tap _picture;
    private readonly Tap _clearPicture;

    public ButtonLookDialog(IButtonLookEditor look, ITillDialogs dialogs, ButtonKind kind,
        long id, decimal price = 0m, string? fallbackColor = null)
        : base(width: 580)
    {
        _look = look;
        _dialogs = dialogs;
        _kind = kind;
        _id = id;
        _price = price;
        _fallbackColor = fallbackColor;

        _title = new TextBlock { FontSize = 19, FontWeight = FontWeight.Bold, Foreground = Ui.Ink, TextTrimming = TextTrimming.CharacterEllipsis };
        _note = new TextBlock { FontSize = 14, Foreground = Ui.Muted, TextWrapping = TextWrapping.Wrap, MinHeight = 36 };
        _preview = new Border { Height = 160, Background = Ui.Page, CornerRadius = new CornerRadius(4) };

        _swatches = new WrapPanel();
        foreach (string html in Palette)
        {
            // The swatch has no content. Its background brush is the palette colour itself.
            Tap swatch = new((Control?)null, TapKind.Palette, Ui.Brush(html))
            {
                Width = 76,
                Height = 48,
                Margin = new Thickness(0, 0, 8, 8),
            };
            // foreach gives each iteration its own html, so every swatch's handler keeps its own
            // colour rather than the last one.
            swatch.Click += async (_, _) => await TryAsync(() => _look.SetColorAsync(_kind, id, html));
            _swatches.Children.Add(swatch);
        }

        _clearColour = new("Без боја", null, TapKind.Secondary, null, 15) { Width = 200, Height = 52 };
        _clearColour.HorizontalAlignment = HorizontalAlignment.Left;
        // Passing null removes the stored colour. The preview then falls back to _fallbackColor or
        // blue.
        _clearColour.Click += async (_, _) => await TryAsync(() => _look.SetColorAsync(_kind, id, null));

        _picture = new("Избери слика …", null, TapKind.Primary, null, 15) { Width = 260, Height = 52 };
        _picture.Click += async (_, _) => await ChoosePictureAsync();

        _clearPicture = new("Без слика", null, TapKind.Secondary, null, 15) { Width = 200, Height = 52 };
        _clearPicture.Click += async (_, _) => await TryAsync(() => _look.ClearPictureAsync(_kind, id));

        Tap close = new("Затвори", "Esc", TapKind.Secondary, null, 16) { Width = 180, Height = 56, HorizontalAlignment = HorizontalAlignment.Right };
        // Closes without passing a result value.
        close.Click += (_, _) => Close();

        StackPanel pictureButtons = new() { Orientation = Orientation.Horizontal, Spacing = 12 };
        pictureButtons.Children.Add(_picture);
        pictureButtons.Children.Add(_clearPicture);

        StackPanel stack = new() { Spacing = 8 };
        stack.Children.Add(_title);
        stack.Children.Add(_preview);
        stack.Children.Add(Label("Боја"));
        stack.Children.Add(_swatches);
        stack.Children.Add(_clearColour);
        stack.Children.Add(Label("Слика"));
        stack.Children.Add(pictureButtons);
        stack.Children.Add(_note);
        stack.Children.Add(close);

        Child = stack;
        AttachedToVisualTree += async (_, _) => await RefreshAsync();
    }

    private static TextBlock Label(string text) => new()
    {
        Text = text, FontSize = 14, FontWeight = FontWeight.Bold, Foreground = Ui.Muted,
        Margin = new Thickness(0, 6, 0, 0),
    };

    private async Task RefreshAsync()
    {
        // A null look means the button no longer exists. Every editing control is disabled and the
        // title stays empty.
        ButtonLook? look = await _look.GetAsync(_kind, _id);
        if (look is null)
        {
            _note.Text = "Копчето не постои.";
            SetEditable(false);
            return;
        }

        _title.Text = look.Title;
        ImageStore images = new(AppPaths.ImagesFolder);
        // The picture is looked up in the images folder by kind and id, so group and product ids
        // are read from separate sources.
        Bitmap? picture = _kind == ButtonKind.Group ? images.ForGroup(_id) : images.ForProduct(_id);
        // Example: look.Color null with _fallbackColor "#2E7D32" gives that green. Both null gives
        // Ui.Blue through Colour.
        IBrush colour = Colour(look.Color ?? _fallbackColor);

        _preview.Child = _kind == ButtonKind.Group
            ? GroupTile(look.Title, colour, picture)
            : ProductTile(look.Title, _price, colour, picture);

        SetEditable(look.CanEdit);
        // SetEditable has just enabled this button along with the rest. This line narrows it so
        // clearing is offered only for an editable button that has a picture.
        _clearPicture.Enabled = look.CanEdit && look.HasPicture;

        // The first condition that matches picks the note: a read-only button gets the office
        // message, and a product without its own colour gets the group-colour hint. Anything else,
        // including a group without a colour, clears the note.
        _note.Text = !look.CanEdit
            ? "Изгледот на ова копче го определува Stratus — се менува во канцеларија."
            : _kind == ButtonKind.Product && look.Color is null
                ? "Без боја: копчето ја носи бојата на својата група."
                : string.Empty;
    }

    private void SetEditable(bool editable)
    {
        // Every child of _swatches is a palette Tap. OfType would skip anything else.
        foreach (Tap swatch in _swatches.Children.OfType<Tap>())
            swatch.Enabled = editable;
        _clearColour.Enabled = editable;
        _picture.Enabled = editable;
        _clearPicture.Enabled = editable;
    }

    /// <summary>
    /// Shows the caption alone on the coloured tile, or with a 44-pixel picture docked to its left
    /// when there is one.
    /// </summary>
    private static Control GroupTile(string name, IBrush colour, Bitmap? picture)
    {
        TextBlock caption = new()
        {
            Text = name, FontSize = 16, FontWeight = FontWeight.Bold, Foreground = Ui.White,
            TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        };

        Control content = caption;
        if (picture is not null)
        {
            DockPanel row = new();
            Image photo = new()
            {
                Source = picture, Width = 44, Height = 44, Margin = new Thickness(6),
            };
            DockPanel.SetDock(photo, Dock.Left);
            row.Children.Add(photo);
            // Added last and undocked, so the caption fills whatever the photo leaves.
            row.Children.Add(content);
            content = row;
        }

        return new Tap(content, TapKind.Palette, colour)
        {
            Width = 190,
            Height = 70,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
    }

    /// <summary>
    /// The colour appears only as a 6-pixel bar along the top. Add order matters in the DockPanel:
    /// the bar takes the top, the price the bottom, the optional photo sits below the bar, and the
    /// name, added last, fills the rest.
    /// </summary>
    private static Control ProductTile(string name, decimal price, IBrush colour, Bitmap? picture)
    {
        DockPanel frame = new();

        Border bar = new() { Height = 6, Background = colour };
        DockPanel.SetDock(bar, Dock.Top);
        frame.Children.Add(bar);

        TextBlock amount = new()
        {
            Text = MoneyText.Format(price), FontSize = 15, FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 10),
            Foreground = Ui.Ink,
        };
        DockPanel.SetDock(amount, Dock.Bottom);
        frame.Children.Add(amount);

        if (picture is not null)
        {
            Image photo = new() { Source = picture, Height = 58, Margin = new Thickness(0, 6, 0, 0) };
            DockPanel.SetDock(photo, Dock.Top);
            frame.Children.Add(photo);
        }

        frame.Children.Add(new TextBlock
        {
            Text = name, FontSize = 15, FontWeight = FontWeight.Bold, TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0), Foreground = Ui.Ink,
        });

        return new Tap(frame, TapKind.Product)
        {
            Width = 166, Height = 132,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        };
    }

    /// <summary>
    /// Боја од HTML запис. Празно или неразбирливо → сина, наместо исклучок.
    /// </summary>
    internal static IBrush Colour(string? html)
    {
        try
        {
            // The value is trimmed before parsing, and a whitespace-only value counts as empty.
            // Only FormatException is turned into blue; any other exception propagates.
            return string.IsNullOrWhiteSpace(html) ? Ui.Blue : Ui.Brush(html.Trim());
        }
        catch (FormatException)
        {
            return Ui.Blue;
        }
    }

    private async Task ChoosePictureAsync()
    {
        // A null choice means the picker was dismissed, and nothing changes. await using disposes
        // the choice when the method ends.
        await using FileChoice? choice = await FileChooser.OpenFileAsync(
            "Избери слика за копчето", FileKind.Pictures, FileChooser.PicturePlaces);
        if (choice is null)
            return;

        byte[] png;
        try
        {
            // Any exception from reading or converting the file is logged and reported to the
            // user. Nothing is stored in that case and no refresh runs.
            byte[] source = await File.ReadAllBytesAsync(choice.Path);
            png = ProductsPictureMaker.FromBytes(source);
        }
        catch (Exception ex)
        {
            // Корумпирана/недозволена датотека — ја пријавуваме човечки, не со исклучок.
            Log.Warning(ex, "Button picture {Path} not taken", choice.Path);
            await _dialogs.InformAsync(this, "Датотеката не е слика што касата може да ја прикаже.");
            return;
        }

        // Only a successfully converted byte array reaches the editor. A rejection by the editor
        // is reported through TryAsync.
        await TryAsync(() => _look.SetPictureAsync(_kind, _id, png));
    }

    /// <summary>
    /// Промена што уредувачот ја одбива се кажува со човечка реченица, не со исклучок.
    /// </summary>
    private async Task TryAsync(Func<Task> change)
    {
        try
        {
            // Only InvalidOperationException is turned into a message to the user. Any other
            // exception escapes, and the refresh below is then skipped.
            await change();
        }
        catch (InvalidOperationException ex)
        {
            await _dialogs.InformAsync(this, ex.Message);
        }

        // The refresh runs after both a success and a rejected change, so the preview and the
        // enabled states always match what is stored.
        await RefreshAsync();
    }
}
