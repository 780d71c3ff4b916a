// A stand-in for the CyvaNia server: the api/Aircraft routes that Tools calls (aircraft data,
// MobiFlight details, PDF to checklist) and api/Checklists/sections. No AI service can be had
// here: the answers say so, and give only what the stores hold or the PDF's own text.
using System.Text;
using brilaRen.Shared;
using CyvaNia.Shared;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace CyvaNiaServer;

public static class AircraftApi
{
    /// <summary>The columns of one tab-delimited checklist row, in ChecklistItem's order.</summary>
    private const string Columns = "Aircraft, Group, Sequence, Name, Action, Keywords[, NameOp, KeywordOp, Comments, FileName, Panel]";

    private record ImportRequest(string Aircraft, string Txt, bool ReplaceExisting);

    private record AiFillRequest(string Name);

    public static void MapAircraftApi(this WebApplication app)
    {
        var api = app.MapGroup("/api/Aircraft");
        api.MapGet("names", (AircraftStore store) => store.Names());
        api.MapGet("names-with-panels", (AircraftStore store) => store.NamesWithPanels());
        api.MapGet("source-names/mobiflight", (AircraftStore store) => store.MobiFlightNames);
        api.MapGet("{name}", (string name, AircraftStore store) =>
            store.Find(name) is { } a ? Results.Ok(a) : Results.NotFound($"No aircraft named '{name}'."));
        api.MapPost("", (AircraftDto aircraft, AircraftStore store) =>
            store.Add(aircraft) ? Results.Ok() : Results.Conflict($"An aircraft named '{aircraft.Name}' already exists."));
        api.MapPut("{name}", (string name, AircraftDto aircraft, AircraftStore store) =>
            store.Update(name, aircraft) ? Results.Ok() : Results.NotFound($"No aircraft named '{name}'."));

        api.MapGet("{name}/mobiflight-details", (string name, AircraftStore store) => store.Details(name));
        api.MapPost("{name}/mobiflight-details", (string name, AircraftMobiFlightDetailDto detail, AircraftStore store) =>
        {
            if (string.IsNullOrWhiteSpace(detail.CanonicalCode)) detail.CanonicalCode = name.Trim();
            store.AddDetail(detail);
            return Results.Ok();
        });
        api.MapDelete("mobiflight-details/{id:int}", (int id, AircraftStore store) =>
            store.DeleteDetail(id) ? Results.Ok() : Results.NotFound($"No MobiFlight detail {id}."));

        // No AI here: the answer holds the values this server keeps for the aircraft, and its
        // comment says so; for an aircraft it does not keep, it says there is no AI.
        api.MapPost("ai-fill", (AiFillRequest request, AircraftStore store) =>
        {
            if (store.Find(request.Name ?? "") is not { } held)
                return Results.Text($"No AI service is available here, and this server holds no data for '{request.Name}'.", statusCode: 503);
            return Results.Ok(new AircraftAiFillResponse
            {
                MaxTakeoffWeight = held.MaxTakeoffWeight, TOLength = held.TOLength, LandingLenght = held.LandingLenght,
                Flaps1 = held.Flaps1, Flaps2 = held.Flaps2, Flaps3 = held.Flaps3, Flaps4 = held.Flaps4, Flaps5 = held.Flaps5,
                MaxClimbRateFpm = held.MaxClimbRateFpm, CruiseSpeed = held.CruiseSpeed, Automation = held.Automation,
                Comment = $"No AI service is available here: these are the values this server holds for '{held.Name}'.",
            });
        });

        // The PDF's text is read for real; splitting it into rows is AI work that can't be had here.
        api.MapPost("extract-checklist", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            if (form.Files.GetFile("pdf") is not { } pdf) return Results.BadRequest("No PDF in the request.");
            var text = new StringBuilder();
            try
            {
                using var stream = new MemoryStream();
                await pdf.CopyToAsync(stream);
                using var document = PdfDocument.Open(stream.ToArray());
                foreach (var page in document.GetPages())
                    text.AppendLine(ContentOrderTextExtractor.GetText(page).Trim());
            }
            catch (Exception ex) { return Results.BadRequest($"The PDF could not be read: {ex.Message}"); }
            return Results.Ok(new ExtractChecklistResponse
            {
                Txt = text.ToString().Trim(),
                RowCount = 0,
                Warning = "No AI service is available here, so the rows were not split: the PDF's text is shown. " +
                          $"Turn it into tab-delimited rows ({Columns}) and Import.",
            });
        });

        // Rows with fewer than six tab fields are skipped, as are the repeated blocks that the
        // shared ChecklistExtractGuard cuts.
        api.MapPost("import-checklist", (ImportRequest request, ChecklistStore checklists) =>
        {
            string aircraft = (request.Aircraft ?? "").Trim();
            if (aircraft.Length == 0) return Results.BadRequest("No aircraft named.");
            var rows = new List<ChecklistItem>();
            string txt = ChecklistExtractGuard.CutLoops(request.Txt, out int skipped);
            foreach (var line in txt.Split('\n'))
            {
                var f = line.Split('\t').Select(v => v.Trim()).ToArray();
                if (f.Length < 6) { skipped++; continue; }
                string At(int i) => i < f.Length ? f[i] : "";
                rows.Add(new ChecklistItem
                {
                    Aircraft = aircraft, Group = f[1], Sequence = f[2], NameC = f[3], Action = f[4], Keywords = f[5],
                    NameOp = At(6), KeywordOp = At(7), Comments = At(8), FileName = At(9), Panel = At(10),
                });
            }
            int deleted = checklists.Import(aircraft, rows, request.ReplaceExisting);
            return Results.Ok(new ImportChecklistResponse { Inserted = rows.Count, DeletedPrevious = deleted, Skipped = skipped });
        });

        app.MapGet("/api/Checklists/sections", (string aircraft, ChecklistStore checklists) => checklists.Sections(aircraft));
    }
}
