using ZalmeVex.Core.Ports;
using ZalmeVex.Data;

namespace ZalmeVex.Till;

/// <summary>
/// The shop's picture behind the login: stored in the settings (Base64), so every till has it,
/// else a login.* file in the branding folder.
/// </summary>
public static class LoginPicture
{
    /// <summary>The setting that holds the picture.</summary>
    public const string Key = "branding.login_picture";

    private static readonly string[] Names = ["login.png", "login.jpg", "login.jpeg", "login.bmp"];

    /// <summary>The picture's bytes; null when there is none or it cannot be read.</summary>
    public static async Task<byte[]?> BytesAsync(ISettingsStore? settings)
    {
        try
        {
            if (settings is not null && await settings.GetAsync(Key).ConfigureAwait(false) is { Length: > 0 } stored)
                return Convert.FromBase64String(stored);
            foreach (var name in Names)
            {
                var path = Path.Combine(AppPaths.BrandingFolder, name);
                if (File.Exists(path)) return await File.ReadAllBytesAsync(path).ConfigureAwait(false);
            }
        }
        catch (Exception e) when (e is FormatException or IOException or UnauthorizedAccessException)
        {
        }
        return null;
    }
}
