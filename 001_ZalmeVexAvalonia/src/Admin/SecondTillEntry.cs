/*
 * Opens, from the admin menu entry registered as "secondTill", the dialog that shows the till code
 * for the other till. It resolves the phone service, pairing, phone store and settings store from
 * the container, bundles them with the dialog helper into a PhonesAdmin, and passes that with the
 * current user to the dialog. GetRequiredService throws if any of them is not registered.
 */
using Microsoft.Extensions.DependencyInjection;
using ZalmeVex.Avalonia.Dialogs;
using ZalmeVex.Avalonia.Screens;
using ZalmeVex.Core.Application;
using ZalmeVex.Till;

namespace ZalmeVex.Avalonia.Admin;

/// <summary>Другата каса — admin only.</summary>
public static class SecondTillEntry
{
    [AdminEntry("secondTill")]
    public static Task OpenAsync(AdminContext context)
    {
        System.IServiceProvider services = context.Services;
        PhonesAdmin admin = new(services.GetRequiredService<PhoneService>(), services.GetRequiredService<PhonePairing>(),
            services.GetRequiredService<IPhoneStore>(), services.GetRequiredService<Core.Ports.ISettingsStore>(), context.Dialogs);
        return DialogLayer.Current.ShowAsync<string>(new PhonesTillCodeDialog(admin, context.User));
    }
}
