/*
 * Runs a chat page. On load it fetches prompt categories and saved quick prompts from the server.
 * The user can filter prompts by category, load a saved prompt and its stored answer into the
 * transcript, add categories, and send messages. A send must pass a feature check and a license
 * quota, then posts the text with this page's conversation id, mode and category. The reply or an
 * error is appended to the shared Messages list. IsBusy blocks overlapping sends and is cleared in
 * finally, which also re-renders the view.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using CyvaNia.Shared;
using CyvaNiaBlazorClient.Services;


namespace CyvaNiaBlazorClient.Pages
{
    [Route("/chat")]
    public partial class Chat : ComponentBase, IDisposable
    {
        [Inject] private ISnackbar Snackbar { get; set; } = default!;
        [Inject] private LicenseService License { get; set; } = default!;
        [Inject] private IFeatureGate FeatureGate { get; set; } = default!;

        /// <summary>
        /// Created once per component instance as a 32-character hex GUID without dashes ("N"
        /// format), so every send from this page instance shares one conversation id.
        /// </summary>
        private string ConversationId = Guid.NewGuid().ToString("N");
        private string UserText = "";
        private string Mode = "auto";

        [Inject] private HttpClient Http { get; set; } = default!;

        private string Category
        {
            get => _category;
            // Assigning the current value does nothing, so prompts reload only on a real change;
            // the reload is started without awaiting, so the setter returns before the new prompts
            // arrive.
            set
            {
                if (_category == value) return;
                _category = value;
                _ = OnCategoryChangedAsync();
            }
        }

        private string _category = "";
        private List<string> Categories = new();
        private List<QuickPromptDto> AllPrompts = new();
        private QuickPromptDto? SelectedPrompt;
        private string NewCategoryName = "";
        private bool IsBusy = false;
        /// <summary>
        /// Transcript shown by the page as (role, text) pairs; the roles used here are "You" and
        /// "AI".
        /// </summary>
        private List<(string role, string text)> Messages = new();
        private string? url;
        protected override async Task OnInitializedAsync()
        {
            // A null response body becomes an empty list, so these collections never hold null.
            Categories = await Http.GetFromJsonAsync<List<string>>("api/chat/categories") ?? [];
            AllPrompts = await Http.GetFromJsonAsync<List<QuickPromptDto>>("api/chat/getall") ?? [];
        }

        private async Task OnCategoryChangedAsync()
        {
            // A blank or whitespace category fetches all prompts; otherwise the category is
            // URL-escaped, e.g. "A&B" becomes "A%26B".
            var query = string.IsNullOrWhiteSpace(Category)
                ? "api/chat/getall"
                : "api/chat/getall?category=" + Uri.EscapeDataString(Category);
            AllPrompts = await Http.GetFromJsonAsync<List<QuickPromptDto>>(query) ?? [];
            // The selection is cleared because the old prompt may not be in the new list.
            SelectedPrompt = null;
            StateHasChanged();
        }
        private void OnPromptRowClicked(TableRowClickEventArgs<QuickPromptDto> args)
        {
            SelectedPrompt = args.Item;
            if (SelectedPrompt != null)
            {
                UserText = SelectedPrompt.Prompt;
                // A saved prompt with no mode falls back to "auto".
                Mode = SelectedPrompt.Mode ?? "auto";

                // Show the previous Q&A
                Messages.Clear();
                Messages.Add(("You", SelectedPrompt.Prompt));
                if (!string.IsNullOrWhiteSpace(SelectedPrompt.Answer))
                {
                    Messages.Add(("AI", SelectedPrompt.Answer));
                }
            }
        }

        private async Task AddCategory()
        {
            // Null input is treated as empty, and a name that is blank after trimming posts
            // nothing.
            var name = (NewCategoryName ?? "").Trim();
            if (string.IsNullOrEmpty(name)) return;

            await Http.PostAsJsonAsync("api/chat/addcategory", new { Category = name });
            // The list is fetched again from the server instead of being appended locally, so it
            // shows what the server stored.
            Categories = await Http.GetFromJsonAsync<List<string>>("api/chat/categories") ?? new();
            NewCategoryName = "";
            StateHasChanged();
        }

        private async Task Send()
        {
            // Stops a second send while one is still running.
            if (IsBusy) return;

            var txt = (UserText ?? "").Trim();
            if (string.IsNullOrEmpty(txt)) return;

            // Premium check
            if (!FeatureGate.IsEnabled(Feature.Chat))
            {
                return;
            }
            // Quota is consumed only after the text and feature checks pass, so empty input costs
            // nothing.
            var ok = await License.ConsumeQuotaAsync(Feature.Chat);
            if (!ok)
            {
                Snackbar.Add("Trial: Chat limit reached for this trial — a subscription removes the limit.", Severity.Warning);
                return;
            }

            // The user's message is shown and the input cleared before the request, so it stays in
            // the transcript even if the request fails.
            Messages.Add(("You", txt));
            UserText = "";
            IsBusy = true;

            try
            {
                // One 60-second token covers both the post and the body read.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));

                var payload = new ChatSendRequest(ConversationId, txt, Mode, Category);

                HttpResponseMessage resp;
                try
                {
                    // A timeout during the post is reported as a timeout; a cancellation during
                    // the body read reaches the general catch instead.
                    resp = await Http.PostAsJsonAsync("api/chat/send", payload, cts.Token);
                }
                catch (TaskCanceledException)
                {
                    Messages.Add(("AI", "Request timed out (60s)."));
                    return;
                }

                var json = await resp.Content.ReadAsStringAsync(cts.Token);

                if (!resp.IsSuccessStatusCode)
                {
                    // A non-success status shows its number and the raw body, e.g. "Request failed
                    // (500): ...".
                    Messages.Add(("AI", $"Request failed ({(int)resp.StatusCode}): {json}"));
                    return;
                }

                // Case-insensitive matching lets camelCase JSON bind to the response properties.
                var r = System.Text.Json.JsonSerializer.Deserialize<ChatSendResponse>(
                    json,
                    new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true }
                );

                // A null result or null text shows a placeholder.
                Messages.Add(("AI", r?.AssistantText ?? "(empty response)"));
            }
            catch (Exception ex)
            {
                Messages.Add(("AI", "UI error: " + ex.GetType().Name + ": " + ex.Message));
            }
            finally
            {
                // Runs on every exit from the try, including the timeout and failure returns, so
                // the busy flag is reset and the UI refreshed.
                IsBusy = false;
                StateHasChanged();
            }
        }

            public void Dispose()
        {
        }
    }
}
