/*
 * Declares two private data shapes nested in the Events page: one for recording health and one for
 * desktop liveness. Recording-health strings and lists start empty rather than null, while most
 * liveness fields are nullable so that a missing value stays distinguishable from a real one.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Plotly.Blazor;
using Plotly.Blazor.LayoutLib;
using Plotly.Blazor.Traces.ScatterLib;
using CyvaNia.Shared;
using System.Net.Http.Json;

namespace CyvaNiaBlazorClient.Pages
{
    public partial class Events : IDisposable
    {
        private sealed partial class RecordingHealthDto
        {
            public string build { get; set; } = "";
            public string lastAutoError { get; set; } = "";
            public List<string> recording { get; set; } = new();
            /// <summary>
            /// Each task is a flat string-to-string map, so any numeric or date values arrive as
            /// text.
            /// </summary>
            public List<Dictionary<string, string>> tasks { get; set; } = new();
            public string driveExportLine { get; set; } = "";
        }
        private sealed class DesktopAliveDto
        {
            public string? driveFolder { get; set; }
            public DateTime? aliveUtc { get; set; }
            public string? aliveMachine { get; set; }
            public bool? aliveAutoOn { get; set; }
            public DateTime? newestCsvUtc { get; set; }
            /// <summary>
            /// Unlike the other liveness fields this is not nullable, so when it is never set it
            /// holds DateTime.MinValue instead of null.
            /// </summary>
            public DateTime nowUtc { get; set; }
        }
    }
}
