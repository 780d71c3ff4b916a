// A stand-in for the CyvaNia server: the routes of the Checklists tab and of its checklist dialog
// (api/checklists/*, api/ChecklistControls/*, api/failures/search, api/Camera/custom and the AI
// routes). The rows are the ones Tools imports into ChecklistStore; images, manuals, failures and
// labels come from PanelStore. No AI service is here: the AI routes say so.
using brilaRen.Shared;

namespace CyvaNiaServer;

public static class ChecklistsApi
{
    private record UpdateRequest(string Aircraft, string NameC, string Sequence, string? Keywords, string? Comments, string? NameOp, string? FileName, bool Prioritary);
    private record ItemKey(string Aircraft, string Group, string Sequence, string NameC, string? ApproachType);
    private record ItemText(int Id, bool Before, string NameC, string? Action, bool Prioritary);
    private record MergeRequest(string Aircraft, string From, string Into);
    private record OverlayRequest(string ImagePath, string? Text, float X, float Y);
    private record SearchRequest(string Aircraft, string? Tag, string? Text, string? Panel);
    private record PropagateRequest(string Aircraft, string Tag, string Panel, string? HighlightBox);
    private record SaveControlRequest(string Aircraft, string NameC, string? NameOp, string? Panel, string? FileName, string? HighlightBox);
    private record PagesRequest(string Aircraft, string BtnOp, int StartPage, int EndPage);
    private record HighlightRequest(string Aircraft, string NameC, string PdfName);

    private static bool Same(string? a, string? b) => string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);

    private static List<ChecklistItem> Of(Dictionary<string, List<ChecklistItem>> rows, string? aircraft) =>
        rows.GetValueOrDefault((aircraft ?? "").Trim()) ?? new();

    /// <summary>Runs the change on the rows of the aircraft that match; 404 when none does.</summary>
    private static IResult OnRows(ChecklistStore store, string? aircraft, Func<ChecklistItem, bool> match, Action<ChecklistItem> change) =>
        store.Change((rows, _) =>
        {
            var hit = Of(rows, aircraft).Where(match).ToList();
            hit.ForEach(change);
            return hit.Count > 0 ? Results.Ok(hit.Count) : Results.NotFound($"No such checklist item of '{aircraft}'.");
        });

    private static object PdfAnswer(byte[]? pdf, string file, string missing) => pdf == null
        ? new { found = false, message = missing }
        : new { found = true, pdfDataUrl = "data:application/pdf;base64," + Convert.ToBase64String(pdf), filePath = file };

    public static void MapChecklistsApi(this WebApplication app)
    {
        var api = app.MapGroup("/api/checklists");
        // No approachType: every row; otherwise the common rows (no type) and those of that type.
        api.MapGet("", (string aircraft, bool? priorityOnly, string? approachType, ChecklistStore s) =>
            s.Rows(aircraft).Where(r => (priorityOnly != true || r.Prioritary)
                && (approachType == null || string.IsNullOrEmpty(r.ApproachType) || Same(r.ApproachType, approachType))));
        api.MapGet("aircrafts", (ChecklistStore s) =>
            s.Change((rows, _) => rows.Where(r => r.Value.Count > 0).Select(r => r.Key).Order().ToList()));
        api.MapGet("panels/{aircraft}", (string aircraft, PanelStore p) => p.Panels(aircraft));
        api.MapGet("failures", (string aircraft, PanelStore p) => p.Failures(aircraft).Select(f => f.Failure));
        app.MapGet("/api/failures/search", (string failure, string aircraft, PanelStore p) =>
            p.Failures(aircraft).FirstOrDefault(f => Same(f.Failure, failure)) is { } f ? Results.Ok(f) : Results.NotFound());

        api.MapPost("update", (UpdateRequest r, ChecklistStore s) => OnRows(s, r.Aircraft,
            i => Same(i.NameC, r.NameC) && Same(i.Sequence, r.Sequence),
            i => (i.Keywords, i.Comments, i.NameOp, i.FileName, i.Prioritary) = (r.Keywords ?? "", r.Comments ?? "", r.NameOp ?? "", r.FileName ?? "", r.Prioritary)));
        api.MapPost("approach-type", (ItemKey k, ChecklistStore s) => OnRows(s, k.Aircraft,
            i => Same(i.Group, k.Group) && Same(i.Sequence, k.Sequence) && Same(i.NameC, k.NameC), i => i.ApproachType = k.ApproachType ?? ""));
        api.MapPost("delete-item", (ItemKey k, ChecklistStore s) => s.Change((rows, _) =>
            Of(rows, k.Aircraft).RemoveAll(i => Same(i.Group, k.Group) && Same(i.Sequence, k.Sequence) && Same(i.NameC, k.NameC)) > 0
                ? Results.Ok() : Results.NotFound("No such checklist item.")));
        api.MapPost("edit-item", (ItemText t, ChecklistStore s) => s.Change((rows, _) =>
        {
            if (rows.Values.SelectMany(l => l).FirstOrDefault(i => i.Id == t.Id) is not { } item) return Results.NotFound($"No checklist item {t.Id}.");
            (item.NameC, item.Action, item.Prioritary) = (t.NameC, t.Action ?? "", t.Prioritary);
            return Results.Ok();
        }));
        // The new item takes the number halfway to its neighbour in the section (one past the ends).
        api.MapPost("insert-item", (ItemText t, ChecklistStore s) => s.Change((rows, nextId) =>
        {
            if (rows.Values.FirstOrDefault(l => l.Any(i => i.Id == t.Id)) is not { } list) return Results.NotFound($"No checklist item {t.Id}.");
            var at = list.FindIndex(i => i.Id == t.Id);
            var next = list.Where(i => Same(i.Group, list[at].Group)).SkipWhile(i => i.Id != t.Id).Skip(1).FirstOrDefault();
            var prev = list.Where(i => Same(i.Group, list[at].Group)).TakeWhile(i => i.Id != t.Id).LastOrDefault();
            decimal Num(ChecklistItem? i, decimal or) => decimal.TryParse(i?.Sequence, System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : or;
            decimal seq = Num(list[at], 0), other = Num(t.Before ? prev : next, seq + (t.Before ? -1 : 1));
            list.Insert(t.Before ? at : at + 1, new ChecklistItem
            {
                Id = nextId(), Aircraft = list[at].Aircraft, Group = list[at].Group, Sequence = ((seq + other) / 2).ToString(System.Globalization.CultureInfo.InvariantCulture),
                NameC = t.NameC, Action = t.Action ?? "", Prioritary = t.Prioritary, Keywords = "", NameOp = "", KeywordOp = "", Comments = "", FileName = "", Panel = "",
            });
            return Results.Ok();
        }));
        // The items of the first section follow those of the second, numbered on from its last.
        api.MapPost("merge-section", (MergeRequest m, ChecklistStore s) => s.Change((rows, _) =>
        {
            var list = Of(rows, m.Aircraft);
            var moved = list.Where(i => Same(i.Group, m.From)).ToList();
            if (moved.Count == 0 || !list.Any(i => Same(i.Group, m.Into)) || Same(m.From, m.Into)) return Results.BadRequest("Both sections must be sections of this aircraft, and not the same.");
            list.RemoveAll(moved.Contains);
            var into = list.Where(i => Same(i.Group, m.Into)).ToList();
            int last = into.Select(i => int.TryParse(i.Sequence?.Split('.')[0], out var n) ? n : 0).Max();
            foreach (var i in moved) (i.Group, i.Sequence) = (into[0].Group, (++last).ToString());
            list.InsertRange(list.IndexOf(into[^1]) + 1, moved);
            return Results.Ok();
        }));

        api.MapGet("panel-image/{aircraft}/{panel}", (string aircraft, string panel, PanelStore p) =>
            p.PathOf(aircraft, panel) is { } path ? Results.Ok(new { imageDataUrl = p.Image(path), path }) : Results.NotFound($"No image of panel '{panel}' for '{aircraft}'."));
        api.MapGet("panel-image-highlighted", (string aircraft, string panel, string box, PanelStore p) =>
            p.PathOf(aircraft, panel) is { } path ? Results.Ok(new { imageDataUrl = p.Image(path, box), path }) : Results.NotFound($"No image of panel '{panel}' for '{aircraft}'."));
        api.MapPost("overlay-text", (OverlayRequest r, PanelStore p) =>
        {
            if (p.Image(r.ImagePath) == null || string.IsNullOrWhiteSpace(r.Text)) return Results.NotFound("No such panel image, or no text.");
            var box = p.AddLabel(r.ImagePath, r.Text.Trim(), r.X, r.Y);
            return Results.Ok(new { imageDataUrl = p.Image(r.ImagePath), highlightBox = box });
        });
        api.MapPost("overlay-undo", (OverlayRequest r, PanelStore p) =>
        {
            if (p.Image(r.ImagePath) == null) return Results.NotFound("No such panel image.");
            p.UndoLabel(r.ImagePath);
            return Results.Ok(new { imageDataUrl = p.Image(r.ImagePath), highlightBox = "" });
        });
        // No vision service here: a control is found where its text was written on a panel image.
        api.MapPost("panel-search", (SearchRequest r, PanelStore p) =>
            p.Find(r.Aircraft ?? "", r.Tag ?? r.Text ?? "", r.Panel) is { } hit
                ? Results.Ok(new { found = true, panel = hit.Panel, path = hit.Path, imageDataUrl = p.Image(hit.Path, hit.Box), highlightBox = hit.Box })
                : Results.Ok(new { found = false }));
        api.MapPost("propagate", (PropagateRequest r, ChecklistStore s) => s.Change((rows, _) =>
        {
            var hit = Of(rows, r.Aircraft).Where(i => (i.NameOp ?? "").Contains(r.Tag.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
            hit.ForEach(i => (i.FileName, i.HighlightBox) = (r.Panel + ".png", r.HighlightBox ?? ""));
            return new { success = true, rowsUpdated = hit.Count };
        }));
        api.MapPost("extract-pdf-pages", (PagesRequest r, PanelStore p) => PdfAnswer(p.Pages(r.Aircraft, r.BtnOp, r.StartPage, r.EndPage),
            $"{r.Aircraft}/{r.BtnOp}.pdf", $"No pages {r.StartPage}-{r.EndPage} of a {r.BtnOp}.pdf for '{r.Aircraft}' here."));
        api.MapPost("highlight-pdf", (HighlightRequest r, PanelStore p) =>
            PdfAnswer(p.PageWith(r.Aircraft, r.PdfName, r.NameC) is int n ? p.Pages(r.Aircraft, r.PdfName, n, n) : null,
                $"{r.Aircraft}/{r.PdfName}.pdf", $"'{r.NameC}' is not in a {r.PdfName}.pdf of '{r.Aircraft}' here."));

        // The checklist's controls: each item name of the aircraft's rows, with where it was placed.
        var controls = app.MapGroup("/api/ChecklistControls");
        controls.MapGet("items", (string aircraft, ChecklistStore s) => s.Rows(aircraft).GroupBy(i => i.NameC ?? "", StringComparer.OrdinalIgnoreCase)
            .Select(g => new
            {
                nameC = g.Key, nameOp = g.Select(i => i.NameOp).FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? "",
                fileName = g.Select(i => i.FileName).FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? "",
                highlightBox = g.Select(i => i.HighlightBox).FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? "",
                kind = "", zone = "", rows = g.Count(),
            }));
        controls.MapPost("save-item", (SaveControlRequest r, ChecklistStore s) => OnRows(s, r.Aircraft, i => Same(i.NameC, r.NameC),
            i => (i.NameOp, i.FileName, i.HighlightBox) = (r.NameOp ?? "", string.IsNullOrWhiteSpace(r.Panel) ? r.FileName ?? "" : r.Panel + ".png", r.HighlightBox ?? "")));

        foreach (var route in new[] { "/api/ChecklistControls/generate", "/api/ChecklistControls/generate-panel", "/api/chat/generate-image",
                     "/api/Aircraft/generate-phase-rules", "/api/checklist-explain" })
            app.MapPost(route, () => Results.Json(new { error = "There is no AI service here." }, statusCode: 503));

        // No simulator camera here: the slot asked for is kept in the simulator state.
        app.MapPost("/api/Camera/custom/{slot:int}", (int slot, SimulatorState sim) => sim.Values["CameraCustom"] = slot);
    }
}
