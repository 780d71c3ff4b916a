// The Events and Flight Reports tabs against the server stand-in: the network events and their
// filters, the debrief compare, the event reports and the outbox of report e-mails.
using System.Net.Http.Json;
using Bunit;
using CyvaNia.Shared;
using CyvaNiaBlazorClient.Pages;
using CyvaNiaBlazorClient.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using MudBlazor.Services;
using Xunit;

namespace CyvaNia.Tests;

/// <summary>
/// Renders the Events and FlightReports pages against the in-process app and drives them as a user
/// would, through event callbacks and button clicks on the renderer's thread. It then checks three
/// things: the listed rows, the snackbar messages, and the JS calls recorded by loose interop. The
/// outbox test also reads the outbox back over HTTP after each action, so each step proves what the
/// server stored, not only what the page showed. The constructor registers the services once and
/// renders MudPopoverProvider, so every test starts with a popover host.
/// </summary>
public class EventsReportsTests : BunitContext, IClassFixture<WebApplicationFactory<Program>>, IAsyncLifetime
{
    private readonly HttpClient _server;

    public EventsReportsTests(WebApplicationFactory<Program> factory)
    {
        _server = factory.CreateClient();
        JSInterop.Mode = JSRuntimeMode.Loose;
        Services.AddMudServices();
        Services.AddSingleton(_server);
        // Each type is registered as its own concrete scoped service, which is how the pages
        // inject them.
        foreach (var t in new[] { typeof(Utils), typeof(SetupState), typeof(FlightPlanState), typeof(MapState),
                     typeof(EventTrafficState), typeof(SetupAirports), typeof(EventReportMaker) })
            Services.AddScoped(t);
        Render<MudPopoverProvider>();
    }

    public Task InitializeAsync() => Task.CompletedTask;

    Task IAsyncLifetime.DisposeAsync() => DisposeAsync().AsTask();

    /// <summary>
    /// Messages of every snackbar shown so far in this test, oldest first.
    /// </summary>
    private IEnumerable<string> Snacks => Services.GetRequiredService<ISnackbar>().ShownSnackbars.Select(s => s.Message);

    /// <summary>
    /// Takes the third cell of each body row in the events table; MudSimpleTable tables are
    /// excluded so their rows don't mix into the list.
    /// </summary>
    private static List<string> Listed(IRenderedComponent<Events> cut) =>
        cut.FindAll(".mud-table:not(.mud-simple-table) tbody tr td:nth-child(3)").Select(td => td.TextContent.Trim()).ToList();

    // The row's n-th button, found and clicked on the renderer's thread.
    private static Task ClickIn(IRenderedComponent<IComponent> cut, string row, int n) =>
        cut.InvokeAsync(() => cut.FindAll("tr").Last(r => r.TextContent.Contains(row)).QuerySelectorAll("td:last-child button")[n].ClickAsync(new()));

    /// <summary>
    /// Fetches the outbox fresh from the server; Single throws unless exactly one entry has that
    /// title.
    /// </summary>
    private async Task<EventOutboxRow> Held(string title) =>
        (await _server.GetFromJsonAsync<List<EventOutboxRow>>("api/Events/outbox"))!.Single(o => o.Title == title);

    [Fact]
    public async Task EventsListByNetworkAndTextAndLongEndedOnesAreLeftOut()
    {
        var cut = Render<Events>();
        // Up to ten seconds, since the events load over HTTP; the expected order is the page's
        // order, and events that ended long ago are absent.
        cut.WaitForAssertion(() => Assert.Equal(["Lisbon Calling", "Heathrow Real Ops", "Porto Overload"], Listed(cut)), TimeSpan.FromSeconds(10));

        var search = cut.FindComponents<MudTextField<string>>().Single(f => f.Instance.Placeholder == "Airport (LPPT) or name");
        // Raises the field's ValueChanged as typing would, without going through the input
        // element.
        await cut.InvokeAsync(() => search.Instance.ValueChanged.InvokeAsync("LPPR"));
        Assert.Equal(["Lisbon Calling", "Porto Overload"], Listed(cut));   // a route's end, or an airport

        // The search is cleared first so that only the network filter decides the next list.
        await cut.InvokeAsync(() => search.Instance.ValueChanged.InvokeAsync(""));
        await cut.InvokeAsync(() => cut.FindAll("button").First(b => b.TextContent.Trim() == "IVAO").ClickAsync(new()));
        Assert.Equal(["Heathrow Real Ops"], Listed(cut));
    }

    [Fact]
    public async Task OnlyTheEventWithASiteDebriefOffersTheCompareWhichSaysTheSiteIsNotHere()
    {
        var cut = Render<Events>();
        // First row whose text contains the title; rows are looked up again on each call because
        // re-renders replace them.
        Func<string, AngleSharp.Dom.IElement> row = title => cut.FindAll("tr").First(r => r.TextContent.Contains(title));
        cut.WaitForAssertion(() =>
        {
            Assert.Contains(cut.FindAll("tr"), r => r.TextContent.Contains("Lisbon Calling"));
            // Waiting on both rows ensures the list has loaded before any row is inspected.
            Assert.Contains("Compare my flight", row("Porto Overload").TextContent);
        }, TimeSpan.FromSeconds(10));
        Assert.DoesNotContain("Compare", row("Lisbon Calling").TextContent);

        // The compare button is the row's last button.
        await cut.InvokeAsync(() => row("Porto Overload").QuerySelectorAll("button").Last().ClickAsync(new()));
        Assert.Contains(Snacks, m => m.StartsWith("The debrief site can't be reached here"));
    }

    [Fact]
    public async Task FlightReportsListTheReportsAndOpenOne()
    {
        var cut = Render<FlightReports>();
        // The report buttons only appear once the recordings have loaded.
        cut.WaitForAssertion(() => Assert.Contains(cut.FindAll("button"), b => b.TextContent.Trim() == "Report LPPR"), TimeSpan.FromSeconds(10));
        await cut.InvokeAsync(() => cut.FindAll("button").First(b => b.TextContent.Trim() == "Report LPPR").ClickAsync(new()));

        // The indexer returns the calls made under that identifier; Single requires that the page
        // opened exactly one window.
        var url = (string)JSInterop.Invocations["open"].Single().Arguments[0]!;
        Assert.Equal("api/Events/recordings/rec-porto/report/LPPR", url);
        // The same relative address served by the app must return the report, whose text names the
        // pilot count.
        Assert.Contains("42 pilots", await _server.GetStringAsync(url));
    }

    [Fact]
    public async Task TheOutboxKeepsAContactOpensTheMailThenMarksSentSkipsAndOptsOut()
    {
        // The opt-out asks for confirmation in a MudBlazor dialog, which needs this provider to be
        // rendered.
        var dialogs = Render<MudDialogProvider>();
        var cut = Render<FlightReports>();
        // The count in the heading shows all three outbox entries loaded.
        cut.WaitForAssertion(() => Assert.Contains("Outbox (3)", cut.Markup), TimeSpan.FromSeconds(10));

        IRenderedComponent<MudTextField<string>> director = null!;           // the first row's, once drawn
        // Assigned inside the retried lambda, so it holds the first text field once the first row
        // exists.
        cut.WaitForAssertion(() => director = cut.FindComponents<MudTextField<string>>().First(), TimeSpan.FromSeconds(10));
        // The contact is given as a name followed by an address in angle brackets.
        await cut.InvokeAsync(() => director.Instance.ValueChanged.InvokeAsync("Director <dir@portugal-vacc.example>"));
        await ClickIn(cut, "Porto Overload", 0);                                  // keep the contacts
        Assert.Contains("Portugal vACC: contacts kept.", Snacks);
        // The server keeps only the address part of the contact, as the first e-mail.
        Assert.Equal("dir@portugal-vacc.example", (await Held("Porto Overload")).Email1);

        await ClickIn(cut, "Porto Overload", 1);                                  // the mail draft
        // The first argument is the compose link with the recipient and subject encoded into it;
        // the third is the body.
        var mail = JSInterop.Invocations["sfmOpenMailWithBody"].Single().Arguments;
        Assert.StartsWith("https://mail.google.com/mail/?view=cm&fs=1&to=events%40portugal-vacc.example&su=Porto%20Overload", (string)mail[0]!);
        // The body lists each report as its airport followed by the report's link.
        Assert.Contains("LPPR: https://reports.example/vatsim-porto-overload-lppr.html", (string)mail[2]!);

        await ClickIn(cut, "Porto Overload", 2);                                  // mark sent
        Assert.Contains("Porto Overload: marked sent.", Snacks);
        var sent = await Held("Porto Overload");
        // Marking sent sets the flag and stamps the send time.
        Assert.True(sent.Sent && sent.LastSentUtc != null);

        await ClickIn(cut, "Lisbon Night Ops", 2);                                // skip
        var skipped = await Held("Lisbon Night Ops");
        // Skipping sets the flag but leaves the send time empty, which is what tells it apart from
        // a send.
        Assert.True(skipped.Sent && skipped.LastSentUtc == null);

        // Not awaited yet: the click's handler only finishes once the dialog is answered.
        var optOut = ClickIn(cut, "Faro Sunset", 3);                              // opt out: it asks first
        dialogs.WaitForAssertion(() => Assert.Contains(dialogs.FindAll("button"), b => b.TextContent.Trim() == "Yes, no more reports"));
        await dialogs.InvokeAsync(() => dialogs.FindAll("button").First(b => b.TextContent.Trim() == "Yes, no more reports").ClickAsync(new()));
        // Awaited after the dialog closes, so the snackbar and the server update have happened.
        await optOut;
        Assert.Contains("IVAO Portugal: no more reports.", Snacks);
        // An opt-out also leaves the entry marked sent.
        Assert.True((await Held("Faro Sunset")).Sent);
    }
}
