/*
 * Declares an immutable positional record that pairs a latitude and longitude with shape, colour,
 * size and text fields.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.WebAssembly.Http;
using brilaRen.Shared;
using Microsoft.JSInterop;
using MudBlazor;
using MudBlazor.Services;
using Newtonsoft.Json;
using CyvaNiaBlazorClient;
using CyvaNiaBlazorClient.Services;

namespace CyvaNiaBlazorClient.Services
{
    /// <summary>
    /// Record equality compares all eight values, so to change one, make a copy with a
    /// with-expression.
    /// </summary>
    public sealed record SymbolMarker(
        double Lat,
        double Lon,
        string Shape,
        string Color,
        double Size,
        string Label,
        string Title,
        string Name);
}
