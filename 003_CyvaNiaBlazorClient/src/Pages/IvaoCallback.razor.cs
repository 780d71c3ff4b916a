/*
 * Completes an IVAO sign-in from the browser redirect. It reads the query string, stops on an
 * error or an incomplete answer, posts code and state to the server, and on success shows a
 * snackbar and navigates to the flight plans tab. OnInitializedAsync and BuildRenderTree share one
 * piece of state, _error. While it is null the page shows a spinner; once any step sets it, the
 * page shows that message with a button back to Flight Plans.
 */
using System.Net.Http.Json;
using System.Web;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using CyvaNia.Shared;

namespace CyvaNiaBlazorClient.Pages;

/// <summary>IVAO sign-in callback at /ivao/callback. IVAO redirects the user's browser here with
/// ?state=&amp;code= after login; this page hands those to the server to complete the sign-in,
/// then returns to the flight plans tab of the workspace.</summary>
[Route("/ivao/callback")]
public class IvaoCallback : ComponentBase
{
    [Inject] public HttpClient Http { get; set; } = default!;
    [Inject] public NavigationManager Navigation { get; set; } = default!;
    [Inject] public ISnackbar Snackbar { get; set; } = default!;

    /// <summary>
    /// Null means no failure so far; any non-null message switches the rendered view from the
    /// spinner to the error alert.
    /// </summary>
    private string? _error;

    protected override async Task OnInitializedAsync()
    {
        var query = HttpUtility.ParseQueryString(new Uri(Navigation.Uri).Query);
        // An error parameter from IVAO takes priority, so code and state are not checked when it
        // is present.
        if ((query["error"] ?? "").Length > 0)
        {
            // Missing parameters interpolate as empty, and Trim drops the trailing space left when
            // only error is present.
            _error = $"IVAO did not sign you in: {query["error"]} {query["error_description"]}".Trim();
            return;
        }

        var code = query["code"] ?? "";
        var state = query["state"] ?? "";
        // The server request needs both values; an empty or absent one stops here without a
        // network call.
        if (code.Length == 0 || state.Length == 0)
        {
            _error = "The answer from IVAO is incomplete. Start the sign-in again from Flight Plans.";
            return;
        }

        try
        {
            var response = await Http.PostAsJsonAsync("api/Ivao/complete", new IvaoCompleteRequest { Code = code, State = state });
            if (!response.IsSuccessStatusCode)
            {
                // The response body is shown as the reason, exactly as received.
                _error = "The IVAO sign-in failed: " + await response.Content.ReadAsStringAsync();
                return;
            }
            var status = await response.Content.ReadFromJsonAsync<IvaoStatus>();
            // Name "Pilot" with Vid "100" gives "Pilot (100)". A blank name gives the Vid alone,
            // and a null body gives null, which leaves the " as …" part out of the message.
            var who = string.IsNullOrWhiteSpace(status?.Name) ? status?.Vid : $"{status!.Name} ({status.Vid})";
            Snackbar.Add($"Signed in to IVAO{(string.IsNullOrWhiteSpace(who) ? "" : " as " + who)}. Use \"IVAO plan\" to load your active flight plan.", Severity.Success);
            BackToFlightPlans();
        }
        catch (Exception e)
        {
            // Request and JSON read failures land here and keep the user on this page with the
            // message.
            _error = "The IVAO sign-in failed: " + e.Message;
        }
    }

    private void BackToFlightPlans() => Navigation.NavigateTo("workspace?tab=flight-plans");

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Each sequence number is a fixed literal for its call site so the renderer can match
        // elements across renders, and each must stay unique within this method.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "style", "padding: 3rem; text-align: center;");
        if (_error == null)
        {
            builder.OpenComponent<MudProgressCircular>(2);
            builder.AddComponentParameter(3, nameof(MudProgressCircular.Indeterminate), true);
            builder.AddComponentParameter(4, nameof(MudProgressCircular.Color), Color.Primary);
            builder.CloseComponent();

            builder.OpenComponent<MudText>(5);
            builder.AddComponentParameter(6, nameof(MudText.Typo), Typo.h6);
            builder.AddComponentParameter(7, nameof(MudText.Class), "mt-4");
            builder.AddComponentParameter(8, nameof(MudText.ChildContent),
                (RenderFragment)(content => content.AddContent(9, "Signing in to IVAO…")));
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<MudAlert>(10);
            builder.AddComponentParameter(11, nameof(MudAlert.Severity), Severity.Error);
            builder.AddComponentParameter(12, nameof(MudAlert.ChildContent),
                (RenderFragment)(content => content.AddContent(13, _error)));
            builder.CloseComponent();

            builder.OpenComponent<MudButton>(14);
            builder.AddComponentParameter(15, nameof(MudButton.Class), "mt-4");
            builder.AddComponentParameter(16, nameof(MudButton.Variant), Variant.Filled);
            builder.AddComponentParameter(17, nameof(MudButton.Color), Color.Primary);
            // Uses the same navigation as a successful sign-in, so the button leads where success
            // would.
            builder.AddComponentParameter(18, nameof(MudButton.OnClick),
                EventCallback.Factory.Create<MouseEventArgs>(this, BackToFlightPlans));
            builder.AddComponentParameter(19, nameof(MudButton.ChildContent),
                (RenderFragment)(content => content.AddContent(20, "Back to Flight Plans")));
            builder.CloseComponent();
        }
        builder.CloseElement();
    }
}
