using ZalmeVex.Core.Application;
using ZalmeVex.Core.Ports;
using ZalmeVex.Web;

namespace ZalmeVex.Till;

/// <summary>
/// The phones page's work: a pairing code with the link a phone, scanner, screen or second till
/// opens on this till's network address, the paired devices, revoking one and a phone's mode.
/// </summary>
public sealed class PhonesAdmin(PhoneService phones, PhonePairing pairing, IPhoneStore store, ISettingsStore settings, ITillDialogs dialogs)
{
    /// <summary>A host name the phones reach the till by instead of its network address (empty: the address).</summary>
    public const string HostKey = "phone.host";

    /// <summary>A new code and the link that carries it; null when the phone server does not run here.</summary>
    public (string Code, string Link)? NewCode(UserInfo user, DeviceKind kind)
    {
        if (!phones.IsRunning || phones.Address is not { } address) return null;
        var code = pairing.NewCode(user.Id, kind, null, false);
        var host = settings.GetAsync(HostKey).GetAwaiter().GetResult() is { Length: > 0 } named ? named : LanAddress.Best()?.ToString() ?? address.Host;
        return (code, $"https://{host}:{address.Port}/pair?t={Uri.EscapeDataString(code)}");
    }

    /// <summary>The devices paired and not revoked.</summary>
    public async Task<IReadOnlyList<PhoneDevice>> DevicesAsync() =>
        [.. (await store.GetAllAsync().ConfigureAwait(false)).Where(d => d.RevokedAt is null)];

    /// <summary>Revokes a device once confirmed; true when it was.</summary>
    public async Task<bool> RevokeAsync(object owner, PhoneDevice device, UserInfo user)
    {
        if (!await dialogs.AskAsync(owner, $"„{device.Name}“ повеќе нема да може да работи со касата. Да се откачи?", "Откачи", danger: true)
                .ConfigureAwait(false))
            return false;
        await store.RevokeAsync(device.Id, user.Id, DateTime.Now).ConfigureAwait(false);
        return true;
    }

    public Task SetModeAsync(PhoneDevice device, PhoneMode mode) => store.SetModeAsync(device.Id, mode);
}
