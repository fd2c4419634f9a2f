using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Http;
using ZalmeVex.Core.Application;

namespace ZalmeVex.Web.Components;

/// <summary>
/// The root document: the styles, the interactive <see cref="Routes"/> with the device the gate
/// recognised, the reconnect notice, blazor.web.js and the phone's two scripts.
/// </summary>
public partial class App
{
    /// <summary>The request the document is rendered for; the gate put the device in its Items.</summary>
    [CascadingParameter] private HttpContext? HttpContext { get; set; }

    private PhoneDevice? Device => HttpContext?.Items[PhoneGate.Item] as PhoneDevice;
    private bool IsRemote => HttpContext?.Items["nsox_remote"] is true;
    /// <summary>The device's stations as the comma-separated list <see cref="Routes"/> parses.</summary>
    private string Stations => string.Join(",", Device?.Stations ?? []);
    private static string Styles => PhonePages.Style + PhoneStyles.App + PhoneStyles.Kitchen;
}
