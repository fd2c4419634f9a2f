using ZalmeVex.Core.Ports;

namespace ZalmeVex.Till;

/// <summary>One user on the staff list, with the texts of its columns.</summary>
public sealed record StaffRow(StaffEntry Entry, string Name, string Role, string Discount, string Origin);

/// <summary>
/// The staff administration: the users, their saving with the PIN rules, retiring and
/// restoring, the discount limit of imported users, and key cards where a key store is there.
/// </summary>
public sealed class StaffAdmin(IStaffEditor editor, IUserKeyStore? keys, IClock? clock, ITillDialogs dialogs)
{
    /// <summary>The key store; null when the till has none (the key column is left out).</summary>
    public IUserKeyStore? Keys => keys;

    /// <summary>The users, the retired ones too when asked.</summary>
    public async Task<IReadOnlyList<StaffRow>> ListAsync(bool includeRetired) =>
        (await editor.ListAsync(includeRetired).ConfigureAwait(false))
        .OrderBy(e => e.IsRetired).ThenBy(e => e.DisplayName, StringComparer.CurrentCultureIgnoreCase)
        .Select(e => new StaffRow(e, e.DisplayName + (e.IsRetired ? " (пензиониран)" : string.Empty),
            e.IsSupervisor ? "Супервизор" : "Келнер", e.CanDiscount || e.DiscountLimit > 0 ? $"до {e.DiscountLimit:0.##}%" : "—",
            e.IsLocal ? "Локален" : "Stratus"))
        .ToList();

    /// <summary>Where a user comes from, as the edit dialog says it.</summary>
    public static string OriginText(bool local) => local
        ? "Локален корисник: се менува тука."
        : "Корисникот доаѓа од Stratus: тука се менува само попустот.";

    /// <summary>"2 клуча / картички", or none.</summary>
    public static string KeysText(int count) => count switch
    {
        0 => "Клуч / картичка — нема",
        1 => "Клуч / картичка — 1",
        _ => $"Клучеви / картички — {count}",
    };

    /// <summary>What the enrolment dialog asks.</summary>
    public static string EnrolCaption(string name) => $"Допрете го клучот или картичката на {name} до читачот.";

    /// <summary>How many keys the user holds.</summary>
    public Task<int> CountKeysAsync(long userId) => keys?.CountForUserAsync(userId) ?? Task.FromResult(0);

    /// <summary>Gives the user a key card. True when it was stored.</summary>
    public async Task<bool> AssignKeyAsync(object owner, long userId, string name, string code, long byUserId)
    {
        if (keys is null) return false;
        var normalised = UserKeyCode.Normalise(code);
        if (normalised.Length < UserKeyCode.MinLength)
        {
            await dialogs.InformAsync(owner, "Кодот на клучот е прекраток. Обидете се пак.").ConfigureAwait(false);
            return false;
        }
        if (await keys.FindUserAsync(normalised) is { } holder && holder.Id != userId
            && !await dialogs.AskAsync(owner, $"Клучот е на {holder.DisplayName}. Да се даде на {name}?", "Дај"))
            return false;
        await keys.AssignAsync(userId, normalised, byUserId, clock?.Now ?? DateTime.Now);
        dialogs.Toast(owner, $"Клучот е даден на {name}.");
        return true;
    }

    /// <summary>Takes every key off the user, once confirmed. True when they went.</summary>
    public async Task<bool> RemoveKeysAsync(object owner, long userId, string name)
    {
        if (keys is null || !await dialogs.AskAsync(owner, $"Да се избришат сите клучеви на {name}?", "Избриши", true).ConfigureAwait(false))
            return false;
        await keys.RemoveForUserAsync(userId).ConfigureAwait(false);
        return true;
    }

    /// <summary>Retires a local user, or brings a retired one back. True when it changed.</summary>
    public async Task<bool> RetireOrRestoreAsync(object owner, StaffEntry entry, long byUserId)
    {
        if (!entry.IsLocal) return false;
        if (entry.IsRetired)
        {
            if (await editor.PinTakenAsync(entry.Pin, entry.Id))
            {
                await dialogs.InformAsync(owner, "Неговиот ПИН веќе го користи друг корисник. Сменете го пред враќање.").ConfigureAwait(false);
                return false;
            }
            await editor.RestoreAsync(entry.Id).ConfigureAwait(false);
            return true;
        }
        if (entry.Id == byUserId)
        {
            await dialogs.InformAsync(owner, "Не можете да се пензионирате себеси.").ConfigureAwait(false);
            return false;
        }
        if (!await dialogs.AskAsync(owner, $"{entry.DisplayName} повеќе нема да може да се најави. Продолжи?", "Пензионирај", true)
                .ConfigureAwait(false))
            return false;
        await editor.RetireAsync(entry.Id).ConfigureAwait(false);
        if (keys is not null) await keys.RemoveForUserAsync(entry.Id).ConfigureAwait(false);
        return true;
    }

    /// <summary>Saves a new or changed local user; its id, or null when a rule refused it (the reason is told).</summary>
    public async Task<long?> SaveAsync(object owner, long? id, StaffDraft draft)
    {
        var name = draft.DisplayName.Trim();
        var pin = draft.Pin.Trim();
        string? why = name.Length == 0 ? "Внесете име."
            : pin.Length != 4 || !pin.All(char.IsAsciiDigit) ? "ПИН-от мора да има 4 цифри."
            : await editor.PinTakenAsync(pin, id) ? "Овој ПИН веќе го користи друг корисник."
            : null;
        if (why is not null)
        {
            await dialogs.InformAsync(owner, why).ConfigureAwait(false);
            return null;
        }
        var clean = draft with { DisplayName = name, Pin = pin };
        if (id is { } existing)
        {
            await editor.UpdateAsync(existing, clean).ConfigureAwait(false);
            return existing;
        }
        return await editor.CreateAsync(clean).ConfigureAwait(false);
    }

    /// <summary>Saves only the discount limit (an imported user); the id, or null.</summary>
    public async Task<long?> SaveDiscountLimitAsync(object owner, long id, decimal limit)
    {
        await editor.SetDiscountLimitAsync(id, Math.Clamp(limit, 0, 99)).ConfigureAwait(false);
        return id;
    }

    /// <summary>Tells that the user was saved.</summary>
    public void Saved(object owner, StaffDraft draft) => dialogs.Toast(owner, $"{draft.DisplayName.Trim()} е зачуван.");
}
