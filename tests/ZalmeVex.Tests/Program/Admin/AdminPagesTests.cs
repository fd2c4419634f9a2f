using Avalonia;
using Avalonia.Headless.XUnit;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using ZalmeVex.Avalonia.Admin;

namespace ZalmeVex.Tests.Program.Admin;

public sealed class AdminPagesTests
{
    [AvaloniaFact]
    public void ProductsPictureMaker_ShrinksAPictureToTheButtonSizeKeepingItsShape()
    {
        using var wide = new WriteableBitmap(new PixelSize(1024, 512), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul);
        using var file = new MemoryStream();
        wide.Save(file);

        using var button = new Bitmap(new MemoryStream(ProductsPictureMaker.FromBytes(file.ToArray())));

        Assert.Equal(new PixelSize(256, 128), button.PixelSize);
        Assert.ThrowsAny<Exception>(() => ProductsPictureMaker.FromBytes([1, 2, 3]));
    }
}
