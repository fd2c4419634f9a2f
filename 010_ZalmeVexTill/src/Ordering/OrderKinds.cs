using ZalmeVex.Core.Domain.Documents;

namespace ZalmeVex.Till;

/// <summary>What the waiter chose on leaving a table with an unsent round.</summary>
public enum UnsentChoice
{
    /// <summary>Nothing waits, or the unsent lines were dropped: the sale is left.</summary>
    Leave,

    /// <summary>The question was closed: the sale stays on screen.</summary>
    Dismissed,

    /// <summary>The round is sent (and the sale is left).</summary>
    PayOnlyConfirmed,
}

/// <summary>The kind of sale a bill is on screen: a table's order, a quick sale, or a void.</summary>
public enum DocumentCatalog
{
    QuickSale,
    TableOrder,
    Void,
}

/// <summary>The kind of sale of a bill, as the screens tell them apart.</summary>
public static class DocumentCatalogs
{
    extension(Document document)
    {
        /// <summary>A table's order, a void or a quick sale.</summary>
        public DocumentCatalog DocumentType => document.Kind == DocumentKind.Void ? DocumentCatalog.Void
            : document.TableId is not null ? DocumentCatalog.TableOrder : DocumentCatalog.QuickSale;
    }
}

/// <summary>The texts of the keyboard sale.</summary>
public static class OrderKeyboardEntry
{
    /// <summary>What is said when neither a code, a barcode nor a name finds a product.</summary>
    public static string NotFound(string search) => $"Нема артикл „{search.Trim()}“ (ни шифра, ни баркод, ни име).";
}
