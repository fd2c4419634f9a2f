/*
 * Copies the phone's identity, mode and flags from its parameters into the shared PhoneSession,
 * resumes the session, and then renders a Router over this assembly. The Router shows the matched
 * route, or fixed markup with a link back to the root.
 */
#pragma warning disable CS1591 // razor-compiled output: no XML docs
using Microsoft.AspNetCore.Components;
using System.Reflection;

namespace ZalmeVex.Web.Components;

public class Routes : ComponentBase
{
    [Parameter] public Guid PhoneId { get; set; }
    [Parameter] public string PhoneName { get; set; } = string.Empty;
    [Parameter] public ZalmeVex.Core.Application.PhoneMode PhoneMode { get; set; }
    [Parameter] public string Stations { get; set; } = string.Empty;
    [Parameter] public bool IsScreen { get; set; }
    [Parameter] public bool IsRemote { get; set; }
    [Inject] private PhoneSession Session { get; set; } = default!;

    protected override async Task OnParametersSetAsync()
    {
        Session.PhoneId   = PhoneId;
        Session.PhoneName = PhoneName;
        Session.PhoneMode = PhoneMode;
        Session.IsScreen = IsScreen;
        Session.IsRemote = IsRemote;
        // Stations arrives as a comma-separated list, and unparsable, empty or non-positive
        // entries are dropped. For example, "3,x,,-1,7" yields [3, 7]: "x" parses to 0, the empty
        // entry is removed by the split, and -1 fails the filter.
        Session.Stations  = Stations.Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => long.TryParse(s, out var id) ? id : 0)
                    .Where(id => id > 0).ToList();
        // Resuming comes after every session field above is assigned and repeats on each parameter
        // update.
        await Session.ResumeAsync();
    }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder) {
        __builder.OpenComponent<Microsoft.AspNetCore.Components.Routing.Router>(0);
        __builder.AddComponentParameter(1, "AppAssembly", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Assembly>(typeof(Routes).Assembly));
        // Found wraps the matched route data in a RouteView, so the page for the URL is rendered.
        __builder.AddAttribute(2, "Found", (Microsoft.AspNetCore.Components.RenderFragment<Microsoft.AspNetCore.Components.RouteData>)((routeData) => (__builder2) => {
            __builder2.OpenComponent<Microsoft.AspNetCore.Components.RouteView>(3);
            __builder2.AddComponentParameter(4, "RouteData", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.RouteData>(routeData));
            __builder2.CloseComponent();
        }
        ));
        // NotFound renders static markup for any URL without a matching route.
        __builder.AddAttribute(5, "NotFound", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.AddMarkupContent(6, "<div class=\"centre\"><p class=\"muted\">Нема таква страница.</p><a href=\"/\">Назад</a></div>");
        }
        ));
        __builder.CloseComponent();
    }
}
