// The Help, Upgrade and Chat tabs as the program joins them, rendered against the server stand-in.
using System.Net.Http.Json;
using AngleSharp.Dom;
using Bunit;
using CyvaNiaBlazorClient.Pages;
using CyvaNiaBlazorClient.Services;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using MudBlazor.Services;
using Xunit;

namespace CyvaNia.Tests;

/// <summary>
/// xUnit creates one WebApplicationFactory for the class and passes it to each test, while every
/// test is a new bUnit context; whatever the server keeps in memory lives on across this class's
/// tests.
/// </summary>
public class HelpUpgradeChatTests : BunitContext, IClassFixture<WebApplicationFactory<Program>>, IAsyncLifetime
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Built by the factory, so its requests reach the in-memory server; registered as the
    /// container's HttpClient so the pages and the tests' own requests share the same server state.
    /// </summary>
    private readonly HttpClient _server;

    public HelpUpgradeChatTests(WebApplicationFactory<Program> factory)
    {
        _server = factory.CreateClient();
        // Loose mode answers unplanned JS interop calls with default values instead of failing,
        // and bUnit still records each call, which the licence test reads back.
        JSInterop.Mode = JSRuntimeMode.Loose;
        Services.AddMudServices();
        Services.AddSingleton(_server);
        Services.AddSingleton<IFeatureGate, FeatureGate>();
        Services.AddScoped<LicenseService>();
    }

    // Found and clicked on the renderer's own thread, so no render falls between the two.
    private static Task Click<T>(IRenderedComponent<T> cut, string text) where T : Microsoft.AspNetCore.Components.IComponent
    {
        cut.WaitForAssertion(() => Assert.Contains(cut.FindAll("button"), b => b.TextContent.Contains(text)), Wait);
        // The returned task ends only when the click handler's task does, so awaiting Click lets
        // the handler's server calls finish first.
        return cut.InvokeAsync(() => cut.FindAll("button").First(b => b.TextContent.Contains(text)).ClickAsync(new()));
    }

    private static IElement Field<T>(IRenderedComponent<T> cut, string label) where T : Microsoft.AspNetCore.Components.IComponent
    {
        IElement field = null!;
        // Capturing inside the assertion returns the element from the last, successful attempt;
        // until a control matches, First throws and the wait retries.
        cut.WaitForAssertion(() => field = cut.FindAll(".mud-input-control").First(c => c.TextContent.Contains(label)).QuerySelector("input, textarea")!, Wait);
        return field;
    }

    // MudBlazor's popover services only dispose asynchronously.
    public Task InitializeAsync() => Task.CompletedTask;
    Task IAsyncLifetime.DisposeAsync() => DisposeAsync().AsTask();

    private IEnumerable<string> Snacks => Services.GetRequiredService<ISnackbar>().ShownSnackbars.Select(s => s.Message);

    [Fact]
    public async Task HelpShowsTheContentAndKeepsAnUpdateAcrossAReload()
    {
        var help = Render<Help>();
        help.WaitForAssertion(() => Assert.NotEmpty(help.FindAll(".help-html h1")), Wait);
        // The PDF link's href is fetched straight from the server; "%PDF" is the signature every
        // PDF file starts with.
        Assert.StartsWith("%PDF", await _server.GetStringAsync(help.Find("a[href$='.pdf']").GetAttribute("href")));

        await Click(help, "Edit");
        // An input holds its text in the value attribute and a textarea holds it as text, so both
        // are tried.
        Assert.Contains("# ", Field(help, "Markdown").GetAttribute("value") ?? Field(help, "Markdown").TextContent);
        Field(help, "Markdown").Input("# Typed title\n\n**bold** text");
        await Click(help, "Update");
        help.WaitForAssertion(() => Assert.Equal("Typed title", help.Find(".help-html h1").TextContent), Wait);

        // A separate render fetches the help again, so the bold text there shows the update was
        // stored on the server, not only in the first component.
        var reloaded = Render<Help>();
        reloaded.WaitForAssertion(() => Assert.Contains("<strong>bold</strong>", reloaded.Find(".help-html").InnerHtml), Wait);
    }

    [Fact]
    public async Task HelpCancelDropsTheEdit()
    {
        var help = Render<Help>();
        help.WaitForAssertion(() => Assert.NotEmpty(help.FindAll(".help-html h1")), Wait);

        await Click(help, "Edit");
        Field(help, "Markdown").Input("# Dropped");
        await Click(help, "Cancel");
        help.WaitForAssertion(() => Assert.NotEmpty(help.FindAll(".help-html h1")), Wait);
        await Click(help, "Edit");

        // Reopening the editor reloads the markdown, so any "Dropped" here would mean the
        // cancelled text was kept.
        Assert.DoesNotContain("Dropped", help.Markup);
    }

    [Fact]
    public async Task UpgradeShowsFreeAndTheRefusalsOfTrialAndActivation()
    {
        var upgrade = Render<Upgrade>();
        Assert.Contains("Current tier: Free", upgrade.Markup);
        Assert.Equal("/workspace?tab=moving-map", upgrade.FindAll("a").Single(a => a.TextContent.Contains("Back to app")).GetAttribute("href"));

        await Click(upgrade, "Start 15-day trial");
        upgrade.WaitForAssertion(() => Assert.Contains("Could not start trial.", Snacks), Wait);
        Field(upgrade, "License key").Change("abcd-1234");
        await Click(upgrade, "Activate");
        upgrade.WaitForAssertion(() => Assert.Contains("Activation failed.", Snacks), Wait);

        Assert.False(Services.GetRequiredService<LicenseService>().MockMode);
        Assert.Contains("Current tier: Free", upgrade.Markup);
    }

    [Fact]
    public void DeactivateClearsTheStoredLicence()
    {
        Services.GetRequiredService<LicenseService>().Deactivate();

        // The first argument of each recorded localStorage.removeItem call is the key that was
        // removed.
        var removed = JSInterop.Invocations.Where(i => i.Identifier == "localStorage.removeItem").Select(i => (string?)i.Arguments[0]);
        Assert.Contains("sfm.license.token", removed);
        Assert.Contains("sfm.license.expiresAt", removed);
    }

    [Fact]
    public async Task ChatListsPromptsAddsACategoryAndLoadsARowWhileTheGateHidesSend()
    {
        Render<MudPopoverProvider>();
        var chat = Render<Chat>();
        chat.WaitForAssertion(() => Assert.NotEmpty(chat.FindAll("tbody tr")), Wait);
        Assert.DoesNotContain(chat.FindAll("button"), b => b.TextContent.Contains("Send"));

        var before = await _server.GetFromJsonAsync<List<string>>("api/chat/categories");
        // Add is clicked before and after the name is typed; the second click submits "Tower", and
        // the cleared field marks that the add is done.
        await Click(chat, "Add");
        Field(chat, "New Category").Change("Tower");
        await Click(chat, "Add");
        chat.WaitForAssertion(() => Assert.Empty(Field(chat, "New Category").GetAttribute("value") ?? ""), Wait);
        // Equality with the earlier list plus "Tower" shows exactly one category was added, and at
        // the end.
        Assert.Equal([.. before!, "Tower"], await _server.GetFromJsonAsync<List<string>>("api/chat/categories"));

        var row = await _server.GetFromJsonAsync<List<CyvaNia.Shared.QuickPromptDto>>("api/chat/getall");
        chat.FindAll("tbody tr")[0].Click();
        // The first server row must be the first table row; with no timeout given, this wait uses
        // BusyMachine's module-wide default.
        chat.WaitForAssertion(() => Assert.Equal(row![0].Prompt, Field(chat, "Question").GetAttribute("value") ?? Field(chat, "Question").TextContent));
        Assert.Contains(row![0].Answer, chat.Find(".chat-bottom-half").TextContent);
    }
}
