using ZalmeVex.Core.Domain;

namespace ZalmeVex.Core.Ports;

/// <summary>
/// Katalog draft-i: jastven create/update kontrakt za artikli.
/// Cisto data (bez zivot-ciklus logika).
/// VatGroup + VatRate se nosat kako podatok.
/// </summary>
public sealed record CatalogDraft(
    string Code,
    string Name,
    string ShortName,
    long? GroupId,
    string Uom,
    Money Price,
    VatGroup VatGroup,
    Percent VatRate,
    bool MadeInMk = false,
    string? ButtonColor = null);
