using ZalmeVex.Avalonia.Dialogs;
using ZalmeVex.Avalonia.Screens;

namespace ZalmeVex.Avalonia.Admin;

/// <summary>
/// Пратките од администрацијата до страниците за стоката: артикли, брз распоред, среќен час,
/// расходување, инвентура и распродадено. Секоја отвора една страница.
/// </summary>
public static class CatalogueEntries
{
    /// <summary>Ја отвора страницата за артикли.</summary>
    [AdminEntry("products")]
    public static Task OpenProductsAsync(AdminContext context)
    {
        // Each entry builds a new page from the admin context and returns the dialog task, so the
        // caller can await its closing.
        return DialogLayer.Current.ShowAsync<string>(new ProductsPage(context));
    }

    /// <summary>Ја отвора страницата за брзиот распоред.</summary>
    [AdminEntry("quickLayout")]
    public static Task OpenQuickLayoutAsync(AdminContext context)
    {
        // The entry key in the attribute is what the admin screen looks up, so renaming it breaks
        // that link.
        return DialogLayer.Current.ShowAsync<string>(new QuickLayoutPage(context));
    }

    /// <summary>Ја отвора страницата за среќен час.</summary>
    [AdminEntry("happyHour")]
    public static Task OpenHappyHourAsync(AdminContext context)
    {
        return DialogLayer.Current.ShowAsync<string>(new HappyHourPage(context));
    }

    /// <summary>Ја отвора страницата за расходување.</summary>
    [AdminEntry("writeOff")]
    public static Task OpenWriteOffAsync(AdminContext context)
    {
        return DialogLayer.Current.ShowAsync<string>(new WriteOffPage(context));
    }

    /// <summary>Ја отвора страницата за инвентура.</summary>
    [AdminEntry("stockTake")]
    public static Task OpenStockTakeAsync(AdminContext context)
    {
        return DialogLayer.Current.ShowAsync<string>(new StockTakePage(context));
    }

    /// <summary>Ја отвора страницата за распродадено.</summary>
    [AdminEntry("soldOut")]
    public static Task OpenSoldOutAsync(AdminContext context)
    {
        // The string result of the dialog is dropped here; callers only learn that the page
        // closed.
        return DialogLayer.Current.ShowAsync<string>(new SoldOutPage(context));
    }
}
