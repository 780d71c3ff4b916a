// The Checklists tab and its checklist dialog against the server stand-in, on rows imported the
// way Tools imports them.
using System.Net;
using System.Net.Http.Json;
using brilaRen.Shared;
using Bunit;
using CyvaNiaBlazorClient.Components;
using CyvaNiaBlazorClient.Pages;
using CyvaNiaBlazorClient.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using MudBlazor.Services;
using Xunit;

namespace CyvaNia.Tests;

public class ChecklistsTests : BunitContext, IClassFixture<WebApplicationFactory<Program>>, IAsyncLifetime
{
    /// <summary>
    /// The factory's client, also registered as the page's HttpClient, so Rows reads what the page
    /// wrote.
    /// </summary>
    private readonly HttpClient _server;

    public ChecklistsTests(WebApplicationFactory<Program> factory)
    {
        _server = factory.CreateClient();
        // Loose mode gives JS calls with no setup a default result instead of an error; confirm is
        // set to true so deletes go ahead unless a test sets it otherwise.
        JSInterop.Mode = JSRuntimeMode.Loose;
        JSInterop.Setup<bool>("confirm", _ => true).SetResult(true);
        Services.AddMudServices();
        Services.AddSingleton(_server);
        // Each type is registered as itself, so the page and its components share one instance of
        // each.
        foreach (var t in new[] { typeof(ChecklistState), typeof(FlightPlanState), typeof(SignalRFlightService), typeof(ChecklistProgressState),
                     typeof(ChecklistHardwareInputState), typeof(ChecklistCommandLight), typeof(AircraftDataState) })
            Services.AddSingleton(t);
        Services.AddSingleton<IFeatureGate, FeatureGate>();
        Services.AddSingleton<Microsoft.Extensions.Configuration.IConfiguration>(new Microsoft.Extensions.Configuration.ConfigurationBuilder().Build());
        // MudBlazor's selects and menus need a popover provider in the render tree before the page
        // is rendered.
        Render<MudPopoverProvider>();
    }

    public Task InitializeAsync() => Task.CompletedTask;

    /// <summary>
    /// xUnit's DisposeAsync is implemented explicitly and forwards to the bUnit context's ValueTask
    /// DisposeAsync, so the renderer is disposed after each test.
    /// </summary>
    Task IAsyncLifetime.DisposeAsync() => DisposeAsync().AsTask();

    /// <summary>
    /// The messages of the snackbars shown so far; a test can assert on them after the page refuses
    /// an action.
    /// </summary>
    private IEnumerable<string> Snacks => Services.GetRequiredService<ISnackbar>().ShownSnackbars.Select(s => s.Message);

    // Found and clicked in one dispatch on the renderer's thread, so no render falls between the two; the
    // handler (which may wait on a dialog) is not awaited, and the test's own waits follow it.
    private static Task Click(IRenderedComponent<IComponent> cut, string text)
    {
        // The wait covers buttons that appear only after an async render; the match is on trimmed
        // text, so only a button whose text is exactly the given label is clicked.
        cut.WaitForAssertion(() => Assert.Contains(cut.FindAll("button"), b => b.TextContent.Trim() == text));
        return cut.InvokeAsync(() => { _ = cut.FindAll("button").First(b => b.TextContent.Trim() == text).ClickAsync(new()); });
    }

    private static async Task Set<T>(IRenderedComponent<IComponent> cut, string? label, T value)
    {
        MudBaseInput<T>? input = null;
        // The input is found by its Label and its value type T, so the same label on a select and
        // a text field does not clash; raising ValueChanged acts as a user's change without typing
        // into the DOM.
        cut.WaitForAssertion(() => Assert.NotNull(input = cut.FindComponents<MudBaseInput<T>>().Select(c => c.Instance).FirstOrDefault(i => i.Label == label)));
        await cut.InvokeAsync(() => input!.ValueChanged.InvokeAsync(value));
    }

    private static Task RowButton(IRenderedComponent<IComponent> cut, Func<IReadOnlyList<AngleSharp.Dom.IElement>, AngleSharp.Dom.IElement> row, int button)
    {
        // Waits until the chosen row has more than button buttons, so the index is valid; for
        // example, r => r[^1] picks the last row.
        cut.WaitForAssertion(() => Assert.True(row(cut.FindAll("tbody tr")).QuerySelectorAll("button").Length > button));
        return cut.InvokeAsync(() => { _ = row(cut.FindAll("tbody tr")).QuerySelectorAll("button")[button].ClickAsync(new()); });
    }

    /// <summary>
    /// Boxes are indexed across the whole page in render order; in the tests, box 0 is a grid
    /// filter and box 1 sets the first row's priority (Held checks r[0].Prioritary).
    /// </summary>
    private static Task Tick(IRenderedComponent<IComponent> cut, int box, bool value = true) =>
        cut.InvokeAsync(() => cut.FindComponents<MudCheckBox<bool>>()[box].Instance.ValueChanged.InvokeAsync(value));

    /// <summary>
    /// The names of every item in every ChecklistItem table, in order: what the grid shows after
    /// its filters.
    /// </summary>
    private static List<string> Names(IRenderedComponent<IComponent> cut) =>
        cut.FindComponents<MudTable<ChecklistItem>>().SelectMany(t => t.Instance.Items!).Select(i => i.NameC).ToList();

    /// <summary>
    /// A null body becomes an empty list, so the checks in Held can index it without a null test.
    /// </summary>
    private async Task<List<ChecklistItem>> Rows(string aircraft) =>
        await _server.GetFromJsonAsync<List<ChecklistItem>>("api/checklists?aircraft=" + aircraft) ?? [];

    /// <summary>Waits (up to 5 s) until the aircraft's rows on the server pass the check.</summary>
    private async Task Held(string aircraft, Func<List<ChecklistItem>, bool> check)
    {
        // 50 tries of 100 ms make the 5 s; the last assert runs the check once more, so a timeout
        // fails on the newest rows.
        for (int i = 0; i < 50 && !check(await Rows(aircraft)); i++) await Task.Delay(100);
        Assert.True(check(await Rows(aircraft)));
    }

    /// <summary>Imports the rows through Tools' route, then opens the tab on the aircraft.</summary>
    private async Task<IRenderedComponent<IComponent>> Open(string aircraft, params string[] rows)
    {
        // Each row becomes one tab-separated line led by the aircraft: "PRE-FLIGHT|1|BATTERY
        // 1|ON|PWR|BAT 1" on A320 gives "A320\tPRE-FLIGHT\t1\tBATTERY 1\tON\tPWR\tBAT 1".
        var txt = string.Join("\n", rows.Select(r => aircraft + "\t" + r.Replace('|', '\t')));
        (await _server.PostAsJsonAsync("api/Aircraft/import-checklist", new { Aircraft = aircraft, Txt = txt, ReplaceExisting = true })).EnsureSuccessStatusCode();
        // As when the tab is opened again: the aircraft list is held, so only the pick loads.
        Services.GetRequiredService<ChecklistState>().Aircrafts = [aircraft];
        // Cast to IComponent so the shared helpers take both the page and the dialog provider.
        var cut = (IRenderedComponent<IComponent>)Render<Checklists>();
        // Picking the aircraft loads its rows; the wait holds until the grid shows them.
        await Set(cut, "Aircraft", aircraft);
        cut.WaitForAssertion(() => Assert.NotEmpty(Names(cut)));
        return cut;
    }

    /// <summary>
    /// Four rows, three in PRE-FLIGHT with sequences 1 to 3 and FLAPS alone in BEFORE TAXI; the
    /// third field is the name the grid shows.
    /// </summary>
    private static readonly string[] Sample =
    [
        "PRE-FLIGHT|1|BATTERY 1|ON|PWR|BAT 1", "PRE-FLIGHT|2|APU MASTER SW|ON|APU|APU MASTER",
        "PRE-FLIGHT|3|APU START|ON|APU|APU START", "BEFORE TAXI|1|FLAPS|SET|FLT|FLAPS",
    ];

    [Fact]
    public async Task AnAircraftsPanelsAndGroupsLoadAndTheGridFiltersByTextPriorityAndApproach()
    {
        var cut = await Open("A320", Sample);
        // The panel picker is filled asynchronously, so OVERHEAD is waited for before the sections
        // are read.
        cut.WaitForAssertion(() => Assert.Contains("OVERHEAD", cut.FindComponents<MudSelectItem<string>>().Select(i => i.Instance.Value)));
        Assert.Equal(["PRE-FLIGHT", "BEFORE TAXI"], cut.FindComponents<MudExpansionPanel>().Select(p => p.Instance.Text));

        // "apu" matches case-insensitively; a filter of only spaces shows all four rows again.
        await Set(cut, "FilterGrid", "apu");
        cut.WaitForAssertion(() => Assert.Equal(["APU MASTER SW", "APU START"], Names(cut)));
        await Set(cut, "FilterGrid", "  ");
        cut.WaitForAssertion(() => Assert.Equal(4, Names(cut).Count));

        // The priority is confirmed on the server before box 0 limits the grid to BATTERY 1, the
        // only priority row.
        await Tick(cut, 1);
        await Held("A320", r => r[0].Prioritary);
        await Tick(cut, 0);
        cut.WaitForAssertion(() => Assert.Equal(["BATTERY 1"], Names(cut)));
        await Tick(cut, 0, false);

        await Set(cut, "Approach items", "all");
        // With "all", one unlabelled select per row appears; the last one, FLAPS at r[3], is set
        // to FPA.
        cut.WaitForAssertion(() => Assert.Equal(4, cut.FindComponents<MudSelect<string>>().Count(s => s.Instance.Label == null)));
        await cut.InvokeAsync(() => cut.FindComponents<MudSelect<string>>().Last(s => s.Instance.Label == null).Instance.ValueChanged.InvokeAsync("FPA"));
        await Held("A320", r => r[3].ApproachType == "FPA");
        await Set(cut, "Approach items", "LOC/GS");
        cut.WaitForAssertion(() => Assert.DoesNotContain("FLAPS", Names(cut)));
        await Set(cut, "Approach items", "FPA");
        cut.WaitForAssertion(() => Assert.Contains("FLAPS", Names(cut)));
    }

    [Fact]
    public async Task AnItemIsEditedInsertedAndDeletedAfterTheConfirm()
    {
        var cut = await Open("B738", Sample);
        var dialog = Render<MudDialogProvider>();
        // Button 0 of the second row opens the edit dialog on APU MASTER SW.
        await RowButton(cut, r => r[1], 0);
        await Set(dialog, "Name (what to check)", "APU MASTER SWITCH");
        await Click(dialog, "Save");
        await Held("B738", r => r[1].NameC == "APU MASTER SWITCH");
        cut.WaitForAssertion(() => Assert.Contains("APU MASTER SWITCH", Names(cut)));

        await RowButton(cut, r => r[0], 1);
        await Set(dialog, "Name (what to check)", "EXT PWR");
        await Click(dialog, "Insert");
        // The inserted row lands after the first, with sequence "1.5" between 1 and 2, and is
        // saved as priority.
        await Held("B738", r => r[1] is { Sequence: "1.5", NameC: "EXT PWR", Prioritary: true });
        cut.WaitForAssertion(() => Assert.Contains("EXT PWR", Names(cut)));

        // The confirm naming FLAPS answers false, so deleting the last row is refused. Deleting
        // row 0 (BATTERY 1) goes ahead, which leaves the four names checked below.
        JSInterop.Setup<bool>("confirm", i => i.Arguments[0]!.ToString()!.Contains("FLAPS")).SetResult(false);
        await RowButton(cut, r => r[^1], 2);
        await RowButton(cut, r => r[0], 2);
        await Held("B738", r => string.Join(",", r.Select(i => i.NameC)) == "EXT PWR,APU MASTER SWITCH,APU START,FLAPS");
    }

    [Fact]
    public async Task AClickedRowIsUpdatedFromTheFormAndAnEmptyNameIsRefused()
    {
        var cut = await Open("C172", Sample);
        // Clicking the third row (APU START) loads it into the form; an empty name makes Upd Table
        // refuse with the snackbar checked next.
        cut.FindAll("tbody tr")[2].Click();
        await Set(cut, "keyword", "APU PWR");
        await Set(cut, "name / tag", "");
        await Click(cut, "Upd Table");
        cut.WaitForAssertion(() => Assert.Contains("Aircraft, Name, and Sequence are required", Snacks));
        await Set(cut, "name / tag", "anything");
        await Click(cut, "Upd Table");
        await Held("C172", r => r[2].Keywords == "APU PWR");
    }

    [Fact]
    public async Task ASectionIsMovedIntoAnother()
    {
        var cut = await Open("E190", Sample);
        await Set(cut, "Move section", "BEFORE TAXI");
        await Set(cut, "into section", "PRE-FLIGHT");
        await Click(cut, "Move");
        cut.WaitForAssertion(() => Assert.Equal(["PRE-FLIGHT"], cut.FindComponents<MudExpansionPanel>().Select(p => p.Instance.Text)));
        // FLAPS takes sequence "4", after the three PRE-FLIGHT rows it joined.
        Assert.Equal("4", (await Rows("E190"))[3].Sequence);
    }

    [Fact]
    public async Task ALabelIsWrittenOnThePanelAndUndoneAndASavedControlIsHighlightedFromItsRow()
    {
        var cut = await Open("A320", Sample);
        await Set(cut, "Select Panel", "OVERHEAD");
        cut.WaitForAssertion(() => Assert.StartsWith("data:image/svg+xml", cut.Find("#panelOverlayImg").GetAttribute("src")));
        string blank = cut.Find("#panelOverlayImg").GetAttribute("src")!;
        // APU START has no saved box on the fresh panel, so picking it only shows the not-found
        // snackbar.
        await Set(cut, "Checklist controls (0 / 4 done)", "APU START");
        cut.WaitForAssertion(() => Assert.Contains("not found on this panel", string.Join(" ", Snacks)));

        var page = (Checklists)cut.Instance;
        // A double-click at (200, 100) writes a label, which changes the overlay; Undo last
        // restores the blank image.
        await cut.InvokeAsync(() => page.OnImageDoubleClicked(200, 100));
        cut.WaitForAssertion(() => Assert.NotEqual(blank, cut.Find("#panelOverlayImg").GetAttribute("src")));
        await Click(cut, "Undo last");
        cut.WaitForAssertion(() => Assert.Equal(blank, cut.Find("#panelOverlayImg").GetAttribute("src")));

        await cut.InvokeAsync(() => page.OnImageDoubleClicked(200, 100));
        await Click(cut, "Save");
        // The saved box is centred on the click: 200 − 116/2 = 142 and 100 − 28/2 = 86.
        await Held("A320", r => r[2] is { FileName: "OVERHEAD.png", HighlightBox: "142,86,116,28" });

        // Picking the aircraft again reloads the rows from the server, so the grid shows the saved
        // file name.
        await Set(cut, "Aircraft", "A320");
        cut.WaitForAssertion(() => Assert.Contains("OVERHEAD.png", cut.FindAll("tbody tr")[2].TextContent));
        cut.FindAll("tbody tr")[2].Click();
        cut.WaitForAssertion(() => Assert.Contains("<rect x=\"142\" y=\"86\"", Svg(cut.Find("#panelOverlayImg").GetAttribute("src")!)));
    }

    [Fact]
    public async Task AFailureOpensItsQrhPages()
    {
        var cut = await Open("A320", Sample);
        await Set(cut, "Failures", "ENG 1 + APU FIRE");
        cut.WaitForAssertion(() => Assert.StartsWith("data:application/pdf;base64,", cut.Find(".pdf-viewer-content iframe").GetAttribute("src")));
        var pdf = Convert.FromBase64String(cut.Find(".pdf-viewer-content iframe").GetAttribute("src")!.Split(',')[1]);
        using var document = UglyToad.PdfPig.PdfDocument.Open(pdf);
        // Page 1's words start with "ENG 1 FIRE" (10 characters) and page 2's with "APU FIRE" (8),
        // one page per part of the failure.
        Assert.Equal(["ENG 1 FIRE", "APU FIRE"], document.GetPages().Select(p => string.Join(" ", p.GetWords().Select(w => w.Text))[..(p.Number == 1 ? 10 : 8)]));
    }

    [Fact]
    public async Task TheAiAndPremiumButtonsShowTheGatesAnswer()
    {
        var cut = await Open("A320", Sample);
        // With the FeatureGate and an empty configuration, none of these buttons is rendered.
        Assert.DoesNotContain("Find Control", cut.Markup);
        Assert.DoesNotContain("Generate Rules for Phases", cut.Markup);
        Assert.DoesNotContain("AI: list the controls", cut.Markup);
    }

    [Fact]
    public async Task ASectionsMustItemsRunInTheChecklistDialogAndAreTickedOneByOne()
    {
        var cut = await Open("A320", Sample);
        var dialogs = Render<MudDialogProvider>();
        // Boxes 1 and 3 mark two rows as Must, so the dialog lists two rows.
        foreach (int row in new[] { 1, 3 })
            await Tick(cut, row);
        await Click(cut, "Run the Must items");
        dialogs.WaitForAssertion(() => Assert.Equal(2, dialogs.FindAll(".sfm-checklist-dialog tbody tr").Count));
        IReadOnlyList<IRenderedComponent<MudCheckBox<bool>>> Boxes() => dialogs.FindComponents<MudCheckBox<bool>>();
        // The second box stays disabled until the first is ticked, and Confirm stays disabled
        // until both are.
        Assert.True(Boxes()[1].Instance.Disabled);

        await dialogs.InvokeAsync(() => Boxes()[0].Instance.ValueChanged.InvokeAsync(true));
        dialogs.WaitForAssertion(() => Assert.False(Boxes()[1].Instance.Disabled));
        Assert.True(dialogs.FindAll("button").First(b => b.TextContent.Trim() == "Confirm").HasAttribute("disabled"));
        await dialogs.InvokeAsync(() => Boxes()[1].Instance.ValueChanged.InvokeAsync(true));
        await Click(dialogs, "Confirm");
        dialogs.WaitForAssertion(() => Assert.Empty(dialogs.FindAll(".sfm-checklist-dialog")));
        // Confirming closes the dialog and has speakCaptain announce the section as complete.
        Assert.Contains(JSInterop.Invocations["speakCaptain"], i => (string)i.Arguments[0]! == "PRE-FLIGHT checklist complete");
    }

    [Fact]
    public async Task RowsWithoutASequenceCanBeTickedAndConfirmed()
    {
        var cut = await Open("A321", "PRE-FLIGHT||BATTERY 1|ON|PWR|BAT 1", "PRE-FLIGHT||APU START|ON|APU|APU START");
        var dialogs = Render<MudDialogProvider>();
        foreach (int row in new[] { 1, 2 })
            await Tick(cut, row);
        await Click(cut, "Run the Must items");
        dialogs.WaitForAssertion(() => Assert.Equal(2, dialogs.FindAll(".sfm-checklist-dialog tbody tr").Count));

        await dialogs.InvokeAsync(() => dialogs.FindComponents<MudCheckBox<bool>>()[0].Instance.ValueChanged.InvokeAsync(true));
        // Here, with no sequences, ticking only the first box already enables Confirm.
        dialogs.WaitForAssertion(() => Assert.False(dialogs.FindAll("button").First(b => b.TextContent.Trim() == "Confirm").HasAttribute("disabled")));
    }

    /// <summary>
    /// Decodes the base64 part after the data URL's comma into the SVG text.
    /// </summary>
    private static string Svg(string dataUrl) => System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(dataUrl.Split(',')[1]));
}
