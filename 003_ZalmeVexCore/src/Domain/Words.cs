namespace ZalmeVex.Core.Domain;

/// <summary>
/// Согласование числительных с существительным.
/// </summary>
public static class Words
{
    /// <summary>«1 ошибка» для единицы, иначе число и форма <paramref name="many"/>.</summary>
    public static string Count(long count, string one, string many) => count == 1 ? "1 " + one : $"{count} {many}";
}
