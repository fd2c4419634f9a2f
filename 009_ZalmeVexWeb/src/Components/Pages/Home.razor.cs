/*
 * Serves the root route by rendering one page chosen from the injected phone session: the kitchen
 * screen for a screen, PIN login while no user is set, the dashboard when the user lands there,
 * otherwise the floor.
 */
#pragma warning disable CS1591
using Microsoft.AspNetCore.Components;

namespace ZalmeVex.Web.Components.Pages;

[Route("/")]
public class Home : ComponentBase, IDisposable
{
    [Inject] private PhoneSession Session { get; set; } = default!;

    protected override void OnInitialized() => Session.Changed += Refresh;
    /// <summary>
    /// InvokeAsync lets Changed be raised from any thread while StateHasChanged still runs on the
    /// renderer's context.
    /// </summary>
    private void Refresh() => InvokeAsync(StateHasChanged);
    /// <summary>
    /// Unsubscribing stops the session from calling back into a removed component.
    /// </summary>
    public void Dispose() => Session.Changed -= Refresh;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder) {
        if (Session.IsScreen)           { __builder.OpenComponent<KitchenScreen>(0); __builder.CloseComponent(); }
        else if (Session.User is null)  { __builder.OpenComponent<PinLogin>(1); __builder.CloseComponent(); }
        else if (Session.LandsOnDashboard) { __builder.OpenComponent<Dashboard>(2); __builder.CloseComponent(); }
        else                            { __builder.OpenComponent<Floor>(3); __builder.CloseComponent(); }
    }
}
