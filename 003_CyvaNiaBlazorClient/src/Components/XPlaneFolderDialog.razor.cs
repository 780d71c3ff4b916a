/*
 * Shows a modal folder browser that walks directories through the server's
 * api/XPlaneNavdata/browse endpoint and returns the chosen path as the dialog result.
 * OnInitializedAsync opens StartFolder, and each click on a listed folder or on the up button
 * calls OpenAsync, which replaces _listing with the server's answer. _listing drives the render.
 * Its Path labels the header, and an empty Path marks the drive level, where the up and confirm
 * buttons are disabled and entries keep their full names with a drive icon. Cancel ends the dialog
 * as canceled, while confirm closes it with _listing.Path as the result data.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using CyvaNia.Shared;
using System.Net.Http.Json;

namespace CyvaNiaBlazorClient.Components;

/// <summary>
/// Folder picker dialog for the native X-Plane nav data directory.
/// Backed by GET api/XPlaneNavdata/browse: the server lists the folders
/// of a path (the drives for an empty path) and the X-Plane data files
/// found in it.
/// 
/// Usage:
///   var result = await Dialog.ShowAsync&lt;XPlaneFolderDialog&gt;("X-Plane folder");
///   if (result.Canceled) return;
///   var folder = (string)result.Data!;
/// </summary>
public class XPlaneFolderDialog : ComponentBase
{
    /// <summary>
    /// SVG path markup used as the icons of the up button and of the list items.
    /// </summary>
    private const string UpIcon =
        "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M4 12l1.41 1.41L11 7.83V20h2V7.83l5.58 5.59L20 12l-8-8-8 8z\"/>";
    private const string DriveIcon =
        "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M2 20h20v-4H2v4zm2-3h2v2H4v-2zM2 4v4h20V4H2zm4 3H4V5h2v2zm-4 7h20v-4H2v4zm2-3h2v2H4v-2z\"/>";
    private const string FolderIcon =
        "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M10 4H4c-1.1 0-1.99.9-1.99 2L2 18c0 1.1.9 2 2 2h16c1.1 0 2-.9 2-2V8c0-1.1-.9-2-2-2h-8l-2-2z\"/>";

    [Inject] private HttpClient Http { get; set; } = null!;
    /// <summary>
    /// Cascaded by MudBlazor's dialog host. Calling Cancel or Close on it ends the dialog and hands
    /// the outcome back to the caller that awaited ShowAsync.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;

    /// <summary>Optional starting point; empty = drive list.</summary>
    [Parameter] public string StartFolder { get; set; } = "";

    /// <summary>
    /// Replaced by each OpenAsync call, and every part of the render reads from it.
    /// </summary>
    private XPlaneFolderListing _listing = new();
    /// <summary>
    /// Set while a browse request is running. During that time the folder list is replaced by a
    /// progress bar.
    /// </summary>
    private bool _loading;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddComponentParameter(1, "Style", "background-color: white; color: #333;");
        builder.AddComponentParameter(2, "TitleContent", (RenderFragment)(title =>
        {
            title.OpenComponent<MudText>(3);
            title.AddComponentParameter(4, "Typo", Typo.h6);
            title.AddComponentParameter(5, "ChildContent", (RenderFragment)(text => text.AddContent(6, "Choose the X-Plane folder")));
            title.CloseComponent();
        }));
        builder.AddComponentParameter(7, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudStack>(8);
            content.AddComponentParameter(9, "Spacing", 1);
            content.AddComponentParameter(10, "Style", "width: 560px;");
            content.AddComponentParameter(11, "ChildContent", (RenderFragment)(stack =>
            {
                // current path with the "up" button
                stack.OpenElement(12, "div");
                stack.AddAttribute(13, "class", "d-flex align-center gap-1");
                stack.OpenComponent<MudIconButton>(14);
                stack.AddComponentParameter(15, "Icon", UpIcon);
                stack.AddComponentParameter(16, "Size", Size.Small);
                // Disabled when Path is empty, which is the drive list.
                stack.AddComponentParameter(17, "Disabled", _listing.Path == "");
                stack.AddComponentParameter(18, "Title", "Up");
                stack.AddComponentParameter(19, "OnClick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenAsync(_listing.Parent)));
                stack.CloseComponent();
                stack.OpenComponent<MudText>(21);
                stack.AddComponentParameter(22, "Typo", Typo.body2);
                stack.AddComponentParameter(23, "Style", "font-family: monospace; word-break: break-all;");
                stack.AddComponentParameter(24, "ChildContent",
                    (RenderFragment)(text => text.AddContent(25, _listing.Path == "" ? "This PC" : _listing.Path)));
                stack.CloseComponent();
                stack.CloseElement();

                // The success alert names the X-Plane data files the server found in the current
                // folder.
                if (_listing.XPlaneFiles.Count > 0)
                {
                    stack.OpenComponent<MudAlert>(26);
                    stack.AddComponentParameter(27, "Severity", Severity.Success);
                    stack.AddComponentParameter(28, "Dense", true);
                    stack.AddComponentParameter(29, "ChildContent", (RenderFragment)(alert =>
                    {
                        alert.AddContent(30, "X-Plane data here: ");
                        alert.AddContent(31, string.Join(", ", _listing.XPlaneFiles));
                    }));
                    stack.CloseComponent();
                }

                // Request or server errors appear as a warning above the list. The list still
                // renders whatever folders the listing holds.
                if (_listing.Error != "")
                {
                    stack.OpenComponent<MudAlert>(32);
                    stack.AddComponentParameter(33, "Severity", Severity.Warning);
                    stack.AddComponentParameter(34, "Dense", true);
                    stack.AddComponentParameter(35, "ChildContent", (RenderFragment)(alert => alert.AddContent(36, _listing.Error)));
                    stack.CloseComponent();
                }

                // folder list
                stack.OpenComponent<MudPaper>(37);
                stack.AddComponentParameter(38, "Outlined", true);
                stack.AddComponentParameter(39, "Style", "height: 340px; overflow-y: auto;");
                stack.AddComponentParameter(40, "ChildContent", (RenderFragment)(paper =>
                {
                    // While loading, only the progress bar is drawn and the list is skipped.
                    if (_loading)
                    {
                        paper.OpenComponent<MudProgressLinear>(41);
                        paper.AddComponentParameter(42, "Indeterminate", true);
                        paper.CloseComponent();
                        return;
                    }

                    paper.OpenComponent<MudList<string>>(43);
                    paper.AddComponentParameter(44, "Dense", true);
                    paper.AddComponentParameter(45, "ChildContent", (RenderFragment)(list =>
                    {
                        // Each entry opens its own full path, and Name only shortens what is
                        // displayed.
                        foreach (var folder in _listing.Folders)
                        {
                            list.OpenComponent<MudListItem<string>>(46);
                            // Entries at the drive level get the drive icon, and entries anywhere
                            // deeper get the folder icon.
                            list.AddComponentParameter(47, "Icon", _listing.Path == "" ? DriveIcon : FolderIcon);
                            list.AddComponentParameter(48, "OnClick",
                                EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenAsync(folder)));
                            list.AddComponentParameter(49, "ChildContent", (RenderFragment)(item => item.AddContent(50, Name(folder))));
                            list.CloseComponent();
                        }
                    }));
                    paper.CloseComponent();
                }));
                stack.CloseComponent();

                stack.OpenComponent<MudText>(52);
                stack.AddComponentParameter(53, "Typo", Typo.caption);
                stack.AddComponentParameter(54, "Style", "color:#6b6b6b;");
                stack.AddComponentParameter(55, "ChildContent", (RenderFragment)(hint => hint.AddMarkupContent(56,
                    "The X-Plane 12 folder itself, its Custom Data, or a copy of them (user_fix.dat, earth_fix.dat, earth_nav.dat, earth_awy.dat, CIFP\\).")));
                stack.CloseComponent();
            }));
            content.CloseComponent();
        }));
        builder.AddComponentParameter(57, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MudButton>(58);
            actions.AddComponentParameter(59, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Cancel()));
            actions.AddComponentParameter(60, "ChildContent", (RenderFragment)(text => text.AddContent(61, "Cancel")));
            actions.CloseComponent();
            actions.OpenComponent<MudButton>(63);
            actions.AddComponentParameter(64, "Color", Color.Primary);
            actions.AddComponentParameter(65, "Variant", Variant.Filled);
            // The drive level cannot be chosen, so confirming always returns a non-empty path,
            // which is the one shown in the header.
            actions.AddComponentParameter(66, "Disabled", _listing.Path == "");
            actions.AddComponentParameter(67, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => MudDialog.Close(DialogResult.Ok(_listing.Path))));
            actions.AddComponentParameter(68, "ChildContent", (RenderFragment)(text => text.AddContent(69, "Use this folder")));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Loads StartFolder when the dialog opens, and an empty value loads the drive list.
    /// </summary>
    protected override Task OnInitializedAsync() => OpenAsync(StartFolder);

    private async Task OpenAsync(string path)
    {
        // Set before the first await, so the render Blazor performs when the call yields already
        // shows the progress bar.
        _loading = true;
        try
        {
            // The path is URL-escaped, and a null path is sent as empty, which asks for the
            // drives.
            var listing = await Http.GetFromJsonAsync<XPlaneFolderListing>(
                "api/XPlaneNavdata/browse?path=" + Uri.EscapeDataString(path ?? ""));
            // a bad typed path errors on the server; fall back to the drive list
            if (listing != null && listing.Error != "" && path != "" && _listing.Path == "" && _listing.Folders.Count == 0)
                listing = await Http.GetFromJsonAsync<XPlaneFolderListing>("api/XPlaneNavdata/browse?path=");
            // A null response body leaves a fresh, empty listing.
            _listing = listing ?? new XPlaneFolderListing();
        }
        catch (Exception ex)
        {
            // A failed request produces a fresh listing holding the requested path and the
            // exception message, so the header and the warning show where and why it failed.
            _listing = new XPlaneFolderListing { Path = path ?? "", Error = ex.Message };
        }
        finally
        {
            // Cleared in every case. No StateHasChanged is needed here, because Blazor re-renders
            // when the initialisation task or the click handler completes.
            _loading = false;
        }
    }

    /// <summary>Last path segment, for display.</summary>
    private string Name(string full)
        => _listing.Path == "" ? full
            : Path.GetFileName(full.TrimEnd('\\', '/'));
}
