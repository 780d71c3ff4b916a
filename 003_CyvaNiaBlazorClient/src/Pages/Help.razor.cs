/*
 * Fetches help content from api/help/content as rendered HTML plus its Markdown source, and lets
 * the user edit the Markdown and PUT it back. Loading runs at initialization and again on cancel.
 * Load errors go into _error, while save results are reported by snackbar.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace CyvaNiaBlazorClient.Pages;

public partial class Help : ComponentBase
{
    [Inject]
    private ISnackbar Snackbar { get; set; } = null!;

    [Inject]
    private HttpClient Http { get; set; } = null!;

    /// <summary>
    /// Rendered HTML for read mode. A null Html becomes a placeholder paragraph on load, but an
    /// empty string on save.
    /// </summary>
    private string _htmlContent = "";
    private string _editMarkdown = "";
    private bool _editing;
    private bool _saving;
    private bool _loading = true;
    private string? _error;

    protected override async Task OnInitializedAsync()
    {
        await LoadContentAsync();
    }

    private async Task LoadContentAsync()
    {
        _loading = true;
        _error = null;
        try
        {
            // If the body is JSON null, dto is null and the previous content is kept.
            var dto = await Http.GetFromJsonAsync<HelpContentDto>("api/help/content");
            if (dto != null)
            {
                _htmlContent = dto.Html ?? "<p>No help content available.</p>";
                _editMarkdown = dto.Markdown ?? "";
            }
        }
        catch (Exception ex)
        {
            _error = $"Could not load help content: {ex.Message}";
        }
        finally
        {
            _loading = false;
        }
    }

    private void StartEdit()
    {
        _editing = true;
    }

    private async Task CancelEdit()
    {
        _editing = false;
        // Refetching overwrites _editMarkdown with the server copy, which discards unsaved edits.
        await LoadContentAsync();
    }

    private async Task SaveAsync()
    {
        _saving = true;
        try
        {
            // Sent as raw text/plain rather than JSON. The reply supplies the converted HTML.
            var content = new StringContent(_editMarkdown, Encoding.UTF8, "text/plain");
            var response = await Http.PutAsync("api/help/content", content);
            if (response.IsSuccessStatusCode)
            {
                var result = await response.Content.ReadFromJsonAsync<HelpContentDto>();
                if (result != null)
                {
                    _htmlContent = result.Html ?? "";
                    _editMarkdown = result.Markdown ?? "";
                }
                _editing = false;
                Snackbar.Add("Help content updated.", MudBlazor.Severity.Success);
            }
            else
            {
                // On a non-success status, the body text is shown verbatim and edit mode stays on.
                var err = await response.Content.ReadAsStringAsync();
                Snackbar.Add($"Update failed: {err}", MudBlazor.Severity.Error);
            }
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Update failed: {ex.Message}", MudBlazor.Severity.Error);
        }
        finally
        {
            _saving = false;
        }
    }

    private record HelpContentDto(string Html, string Markdown);
}
