// Tools and the two New-aircraft tabs against the server stand-in: aircraft data, MobiFlight
// details, checklist sections and PDF to checklist.
using System.Net;
using System.Net.Http.Json;
using brilaRen.Shared;
using Bunit;
using CyvaNia.Shared;
using CyvaNiaBlazorClient.Pages;
using CyvaNiaBlazorClient.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using MudBlazor.Services;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;

namespace CyvaNia.Tests;

/// <summary>
/// Exercises the NewAircraft and NewAircraft2 pages and the aircraft and checklist endpoints
/// against one in-memory WebApplicationFactory host that is shared by every test in the class.
/// Component tests drive buttons by their visible text and inputs by their label through the Click,
/// Input and Set helpers, then read the results back through the same HttpClient to confirm what
/// the server stored. Pdf builds a small one-page PDF in memory for the upload test. The last two
/// tests skip the UI and post straight to the import and extract endpoints, checking the counts and
/// errors the server reports.
/// </summary>
public class ToolsAircraftTests : BunitContext, IClassFixture<WebApplicationFactory<Program>>, IAsyncLifetime
{
    private readonly HttpClient _server;

    public ToolsAircraftTests(WebApplicationFactory<Program> factory)
    {
        // CreateClient talks to the in-memory test server without a network port; registering it
        // lets the pages' injected HttpClient reach the same host.
        _server = factory.CreateClient();
        JSInterop.Mode = JSRuntimeMode.Loose;
        Services.AddMudServices();
        Services.AddSingleton(_server);
        Services.AddSingleton<SignalRFlightService>();
        // Rendered once up front so selects in every later render have a popover provider to open
        // in.
        Render<MudPopoverProvider>();
    }

    public Task InitializeAsync() => Task.CompletedTask;

    // MudBlazor's services dispose only asynchronously.
    Task IAsyncLifetime.DisposeAsync() => DisposeAsync().AsTask();

    /// <summary>
    /// Messages of all snackbars shown in this context so far, oldest first.
    /// </summary>
    private IEnumerable<string> Snacks => Services.GetRequiredService<ISnackbar>().ShownSnackbars.Select(s => s.Message);

    // Found and clicked on the renderer's own thread, so no render falls between the two; the handler
    // is awaited outside any wait, which would block its renders.
    private static Task Click(IRenderedComponent<IComponent> cut, string text)
    {
        // Waits until the button exists, since the previous click may still be rendering, and
        // matches the trimmed text exactly.
        cut.WaitForAssertion(() => Assert.Contains(cut.FindAll("button"), b => b.TextContent.Trim() == text));
        return cut.InvokeAsync(() => cut.FindAll("button").First(b => b.TextContent.Trim() == text).ClickAsync(new()));
    }

    /// <summary>
    /// T must match the field's value type, so an int field such as the takeoff weight is not found
    /// when asked for with string, and the first match wins when labels repeat.
    /// </summary>
    private static MudBaseInput<T> Input<T>(IRenderedComponent<IComponent> cut, string? label) =>
        cut.FindComponents<MudBaseInput<T>>().Select(c => c.Instance).First(i => i.Label == label);

    private static Task Set<T>(IRenderedComponent<IComponent> cut, string? label, T value) =>
        cut.InvokeAsync(() => Input<T>(cut, label).ValueChanged.InvokeAsync(value));

    /// <summary>
    /// Section names in the order the server returns them; a null body gives an empty list.
    /// </summary>
    private async Task<List<string>> Sections(string aircraft) =>
        (await _server.GetFromJsonAsync<List<ChecklistSectionDto>>("api/Checklists/sections?aircraft=" + aircraft) ?? [])
            .Select(s => s.Section).ToList();

    private Task<AircraftDto?> Held(string name) => _server.GetFromJsonAsync<AircraftDto>("api/Aircraft/" + name);

    [Fact]
    public async Task AnAircraftIsAddedAndEditedWhileCancelDropsTheEdit()
    {
        var cut = Render<NewAircraft>();
        // Confirming an empty form must be refused with a snackbar and nothing stored.
        await Click(cut, "ADD");
        await Click(cut, "Confirm");
        Assert.Contains("Aircraft Name is required.", Snacks);

        await Set(cut, "Aircraft Name (canonical)", "A350");
        await Set(cut, "Max takeoff weight (kg)", 280000);
        await Click(cut, "Confirm");
        // The form closes only after a successful save, and waiting for it keeps the API read
        // below from racing the save.
        cut.WaitForAssertion(() => Assert.Empty(cut.FindAll(".aircraft-form")));
        Assert.Contains("A350", await _server.GetFromJsonAsync<List<string>>("api/Aircraft/names") ?? []);

        await Click(cut, "EDIT");
        // EDIT loads the stored values back into the form before any change is made.
        cut.WaitForAssertion(() => Assert.Equal(280000, Input<int>(cut, "Max takeoff weight (kg)").Value));
        await Set(cut, "Max takeoff weight (kg)", 1);
        await Click(cut, "Cancel");
        // Cancel discards the unsaved weight of 1, so the server still holds 280000.
        Assert.Equal(280000, (await Held("A350"))!.MaxTakeoffWeight);

        await Click(cut, "EDIT");
        cut.WaitForAssertion(() => Assert.Equal(280000, Input<int>(cut, "Max takeoff weight (kg)").Value));
        await Set(cut, "Landing length (m)", 1800);
        await Click(cut, "Confirm");
        cut.WaitForAssertion(() => Assert.Empty(cut.FindAll(".aircraft-form")));
        // Only the landing length changed in this edit, and it reached the store.
        Assert.Equal(1800, (await Held("A350"))!.LandingLenght);
    }

    [Fact]
    public async Task FillFromAiShowsWhatTheServerHoldsOrSaysThereIsNoAi()
    {
        var cut = Render<NewAircraft>();
        await Click(cut, "ADD");
        await Set(cut, "Aircraft Name (canonical)", "B738");
        await Click(cut, "Fill from AI");
        // B738 is filled with 79000 kg while the comment reports that no AI service is present.
        cut.WaitForAssertion(() => Assert.Equal(79000, Input<int>(cut, "Max takeoff weight (kg)").Value));
        Assert.Contains("No AI service", Input<string>(cut, "Comment").Value);

        await Set(cut, "Aircraft Name (canonical)", "Unknown");
        await Click(cut, "Fill from AI");
        // A name the server cannot fill comes back as HTTP 503, which the page reports in a
        // snackbar.
        cut.WaitForAssertion(() => Assert.Contains("AI fill failed (HTTP 503)", Snacks));
    }

    [Fact]
    public async Task AMobiFlightProviderIsAddedAndRemovedInEdit()
    {
        // The provider name has to be among the server's MobiFlight source names before it can be
        // added.
        Assert.Contains("FBW A32NX", await _server.GetFromJsonAsync<List<string>>("api/Aircraft/source-names/mobiflight") ?? []);
        var cut = Render<NewAircraft>();
        await Set(cut, "Existing aircraft (for EDIT)", "A320");
        await Click(cut, "EDIT");
        // A320 starts with exactly one MobiFlight detail row.
        cut.WaitForAssertion(() => Assert.Single(cut.FindAll(".mobi-detail-table tbody tr")));

        await Set(cut, "MobiFlight name (provider)", "FBW A32NX");
        await Click(cut, "Add provider");
        cut.WaitForAssertion(() => Assert.Contains("FBW A32NX", cut.FindAll(".mobi-detail-table tbody tr").Last().TextContent));

        // The button in the last row removes the provider just added.
        await cut.InvokeAsync(() => cut.FindAll(".mobi-detail-table tbody tr").Last().QuerySelector("button")!.ClickAsync(new()));
        cut.WaitForAssertion(() => Assert.Single(cut.FindAll(".mobi-detail-table tbody tr")));
        // The removal also reached the server, which is back to one detail.
        Assert.Single(await _server.GetFromJsonAsync<List<AircraftMobiFlightDetailDto>>("api/Aircraft/A320/mobiflight-details") ?? []);
    }

    /// <summary>
    /// Each line is drawn in 12-point Helvetica at x 40, stepping down 20 points from y 700, so the
    /// second line sits at y 680 on the same A4 page.
    /// </summary>
    private static byte[] Pdf(params string[] lines)
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        var page = builder.AddPage(PageSize.A4);
        for (int i = 0; i < lines.Length; i++)
            page.AddText(lines[i], 12, new PdfPoint(40, 700 - 20 * i), font);
        return builder.Build();
    }

    [Fact]
    public async Task APdfIsExtractedReviewedAndImportedIntoTheAircraftsSections()
    {
        var import = Render<NewAircraft2>();
        // NewAircraft2 offers no selector for editing an existing aircraft.
        Assert.DoesNotContain("Existing aircraft", import.Markup);
        await Set(import, "Aircraft (target)", "B738");
        import.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromBinary(
            Pdf("BEFORE START", "Parking brake SET"), "list.pdf", contentType: "application/pdf"));
        await Click(import, "Extract with AI");
        MudTextField<string> Review() => import.FindComponent<MudTextField<string>>().Instance;
        import.WaitForAssertion(() => Assert.Contains("Parking brake SET", Review().Value));
        // With no AI service, extraction still fills the review field with the PDF's text and
        // warns in a snackbar.
        Assert.Contains(Snacks, s => s.StartsWith("No AI service"));

        // Each reviewed line holds six tab-separated fields, the second being the section, so this
        // edit yields two rows in two sections.
        await import.InvokeAsync(() => Review().ValueChanged.InvokeAsync("B738\tBEFORE START\t1\tParking brake\tSET\tbrake\nB738\tAFTER START\t1\tFlaps\tSET\tflaps"));
        await Click(import, "Import → DB");
        import.WaitForAssertion(() => Assert.Contains(Snacks, s => s.StartsWith("Inserted 2 rows")));
        // Sections come back in the order in which they were imported.
        Assert.Equal(new[] { "BEFORE START", "AFTER START" }, await Sections("B738"));

        var card = Render<NewAircraft>();
        await Set(card, "Existing aircraft (for EDIT)", "B738");
        await Click(card, "EDIT");
        // The aircraft card in the other tab shows the imported sections on EDIT.
        card.WaitForAssertion(() => Assert.Contains("AFTER START", card.Markup));
    }

    [Fact]
    public async Task AnImportReplacesTheRowsAndSkipsShortAndRepeatedOnes()
    {
        // Seeds two rows in section A, which the next import with ReplaceExisting has to delete.
        var first = await _server.PostAsJsonAsync("api/Aircraft/import-checklist",
            new { Aircraft = "C172", Txt = "x\tA\t1\tn\ta\tk\nx\tA\t2\tm\ta\tk", ReplaceExisting = true });
        Assert.Equal(2, (await first.Content.ReadFromJsonAsync<ImportChecklistResponse>())!.Inserted);

        // Three lines with the same section and item text but numbers 1 to 3.
        string loop = string.Concat(Enumerable.Range(1, 3).Select(i => $"x\tB\t{i}\tlights\ton\tk\n"));
        var second = await _server.PostAsJsonAsync("api/Aircraft/import-checklist",
            new { Aircraft = "C172", Txt = loop + "too short\nx\tC\t1\tn\ta\tk", ReplaceExisting = true });
        var answer = await second.Content.ReadFromJsonAsync<ImportChecklistResponse>();

        Assert.Equal((2, 3, 2), (answer!.Inserted, answer.Skipped, answer.DeletedPrevious));
        Assert.Equal(new[] { "B", "C" }, await Sections("C172"));
    }

    [Fact]
    public async Task AFileThatIsNoPdfIsRefusedWithItsReason()
    {
        // Plain text bytes sent under the form field "pdf" with a .pdf file name.
        using var form = new MultipartFormDataContent { { new ByteArrayContent("not a pdf"u8.ToArray()), "pdf", "a.pdf" } };
        var answer = await _server.PostAsync("api/Aircraft/extract-checklist", form);

        // The server answers 400, and its reason names the unreadable file.
        Assert.Equal(HttpStatusCode.BadRequest, answer.StatusCode);
        Assert.Contains("could not be read", await answer.Content.ReadAsStringAsync());
    }
}
