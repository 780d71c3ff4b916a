// A stand-in for the CyvaNia server: api/demo, the demo recorder. Sessions and their steps are kept
// in memory and exported as CSV or text.
using System.Collections.Concurrent;
using System.Text;
using brilaRen.Shared;

namespace CyvaNiaServer;

public static class DemoApi
{
    sealed record Demo(DemoSession Session, List<RecordDemoStepRequest> Steps);

    public static void MapDemoApi(this WebApplication app)
    {
        var demos = new ConcurrentDictionary<int, Demo>();
        var demo = app.MapGroup("/api/demo");
        demo.MapPost("start", (StartDemoRequest r) =>
        {
            int id = demos.Count + 1;
            var session = new DemoSession
            {
                Id = id, Name = string.IsNullOrWhiteSpace(r.Name) ? $"Demo {id}" : r.Name.Trim(),
                StartedAtUtc = DateTime.UtcNow.ToString("O"), Comments = r.Comments,
            };
            demos[id] = new Demo(session, new());
            return session;
        });
        demo.MapPost("step", (RecordDemoStepRequest r) =>
        {
            if (!demos.TryGetValue(r.DemoId, out var d)) return Results.NotFound();
            lock (d.Steps) d.Steps.Add(r);
            return Results.Ok();
        });
        demo.MapPost("{id:int}/stop", (int id, StopDemoRequest r) =>
        {
            if (!demos.TryGetValue(id, out var d)) return Results.NotFound();
            d.Session.EndedAtUtc = DateTime.UtcNow.ToString("O");
            return Results.Ok();
        });
        demo.MapGet("{id:int}/export.csv", (int id) => Export(id, "text/csv", "csv", s =>
            string.Join(",", new object?[] { s.Sequence, s.TimestampMs, s.PageName, s.ControlName, s.ControlText, s.Action, s.Narration, s.Notes }
                .Select(v => "\"" + (v?.ToString() ?? "").Replace("\"", "\"\"") + "\"")),
            "Sequence,TimestampMs,PageName,ControlName,ControlText,Action,Narration,Notes"));
        demo.MapGet("{id:int}/export.txt", (int id) => Export(id, "text/plain", "txt", s =>
            $"{TimeSpan.FromMilliseconds(s.TimestampMs):mm\\:ss\\.fff}  {s.PageName} / {s.ControlName} ({s.ControlText}): {s.Action}" +
            (string.IsNullOrEmpty(s.Narration) ? "" : " - " + s.Narration), null));

        IResult Export(int id, string type, string ext, Func<RecordDemoStepRequest, string> line, string? header)
        {
            if (!demos.TryGetValue(id, out var d)) return Results.NotFound();
            var text = new StringBuilder();
            if (header != null) text.AppendLine(header);
            lock (d.Steps)
                foreach (var s in d.Steps.OrderBy(s => s.Sequence)) text.AppendLine(line(s));
            return Results.File(Encoding.UTF8.GetBytes(text.ToString()), type, $"demo-{id}.{ext}");
        }
    }
}
