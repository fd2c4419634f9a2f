using System.IO;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using ZalmeVex.Avalonia.Controls;
using ZalmeVex.Core.Ports;
using ZalmeVex.Till; // FloorColour(s), ITillDialogs, for the ChooseAsync shim
using ITillDialogs = ZalmeVex.Till.ITillDialogs;
using Bitmap = Avalonia.Media.Imaging.Bitmap;
using Brushes = Avalonia.Media.Brushes;
using DialogChoice = ZalmeVex.Till.DialogChoice;

namespace ZalmeVex.Avalonia.Dialogs;

/// <summary>
/// The floor-plan setup's asks, each shown on the current dialog layer.
/// </summary>
public static class FloorSetupAsk
{
    /// <summary>Free text, optionally checked before it is accepted. Null on Cancel.</summary>
    public static Task<string?> TextAsync(string title, string caption, string value = "",
        Func<string, Task<string?>>? check = null)
        => DialogLayer.Current.ShowAsync<string?>(new TextDialog(title, caption, value, check: check));

    /// <summary>A short choice list, shown through the till's dialogs; Cancel = null.</summary>
    public static Task<string?> ChooseAsync(ITillDialogs dialogs, object? owner, string caption,
        IReadOnlyList<DialogChoice> choices) => dialogs.ChooseAsync(owner, caption, choices);

    /// <summary>One option, drawn: every row a picture (a bitmap or a shape off
    /// <see cref="PictureChoiceItem"/>) with its name. Picked value, or Cancel → null.</summary>
    public static Task<string?> PictureAsync(string caption, IReadOnlyList<PictureChoiceItem> choices)
        => DialogLayer.Current.ShowAsync<string?>(new PictureChoiceDialog(caption, choices));

    /// <summary>The floor's colour as a picture pick — one swatch per shade off
    /// <see cref="FloorColours.Palette"/>, the current one ticked in its name; the
    /// picked <see cref="FloorColour"/>'s hex back, or Cancel → null.</summary>
    public static async Task<string?> FloorColourAsync(string roomName, string? current)
    {
        // Swatches are rendered before the try so that every bitmap made is known to the finally;
        // one is drawn for each palette entry, none for an empty palette.
        var swatches = FloorColours.Palette
            .Select(c => (c, img: FloorSwatch(c.Hex))).ToList();   // one bitmap per named shade
        try
        {
            var choices = new List<PictureChoiceItem>();
            // Both sides are compared in normalised form, so a stored value in another spelling
            // still ticks its shade; a null or unknown current ticks none.
            choices.AddRange(swatches.Select(s => new PictureChoiceItem(
                s.c.Hex == FloorColours.Normalise(current) ? "✓ " + s.c.Name : s.c.Name, s.c.Hex, s.img)));
            return await PictureAsync("Под на „" + roomName + "“", choices);
        }
        finally
        {
            // The swatch bitmaps are only needed while the dialog is open, so they are disposed
            // after the await, whether the pick completes, is cancelled or throws.
            foreach (var s in swatches) s.img.Dispose();
        }
    }

    /// <summary>The floor as the till draws it (<see cref="FloorPlanView.DrawFloor"/>),
    /// as a 120×84 bitmap cell.</summary>
    public static RenderTargetBitmap FloorSwatch(string? hex)
    {
        // The pixel size and the drawn Rect must stay equal, 120×84, or the floor is cropped or
        // left with an empty margin.
        var bmp = new RenderTargetBitmap(new PixelSize(120, 84));
        using (var dc = bmp.CreateDrawingContext())
            FloorPlanView.DrawFloor(dc, new Rect(0, 0, 120, 84), null, hex);
        return bmp;
    }

    /// <summary>
    /// A table's type as a picture pick. <c>(false, null)</c> on Cancel;
    /// <c>(true, type)</c> otherwise — the type null when «Без тип — само облик»
    /// is the row picked.
    /// </summary>
    public static async Task<(bool Confirmed, TableType? Type)> TableTypeAsync(string tableName,
        IReadOnlyList<TableType> types, FloorSetupPictures pictures)
    {
        // The "none" row stays first so that choosing no type differs from Cancel: it gives a
        // non-null id that does not parse as a Guid.
        var choices = new List<PictureChoiceItem>
        {
            new("Без тип — само облик", "none", null)
        };
        choices.AddRange(types.Select(t => new PictureChoiceItem(t.Name, t.Id.ToString(),
            pictures.Get(t.ImageFile), t.Shape)));   // shape-only rows draw live off the silhouette geometry
        var id = await PictureAsync("Тип на „" + tableName + "“", choices);
        if (id == null) return (false, null);
        // A non-Guid id, or a Guid no longer in types, still counts as a confirmed pick, with the
        // type null.
        return (true, Guid.TryParse(id, out var guid) ? types.FirstOrDefault(t => t.Id == guid) : null);
    }

    /// <summary>Choose a picture file (<see cref="FileChooser"/>) and read it in
    /// (null: Cancel, or a read that fell down).</summary>
    public static async Task<byte[]?> PictureFileAsync(string title)
    {
        await using var choice = await FileChooser.OpenFileAsync(title, FileKind.Pictures, FileChooser.PicturePlaces);
        if (choice == null) return null;
        // Stays null if the read fails inside SafelyAsync, so a failed read and a Cancel both come
        // back as null.
        byte[]? bytes = null;
        await FileChooser.SafelyAsync("Читањето на сликата", async () =>
            bytes = await File.ReadAllBytesAsync(choice.Path));
        return bytes;
    }
}
