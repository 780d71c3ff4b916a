// A stand-in for the CyvaNia server: the help text (api/help/content) and the chat's categories and
// saved quick prompts (api/chat/*). It keeps what the client sends in memory; no AI service can be
// had here, so api/chat/send answers that plainly.
using System.Text.Json;
using CyvaNia.Shared;
using Markdig;

namespace CyvaNiaServer;

/// <summary>
/// Starts from help.md and chat.json in the data folder named by the "DataFolder" setting.
/// </summary>
public class HelpChatStore
{
    private static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder().UseAdvancedExtensions().Build();
    private readonly object _lock = new();
    private string _markdown;
    private readonly List<string> _categories;
    private readonly List<QuickPromptDto> _prompts;

    public HelpChatStore(IConfiguration config, IWebHostEnvironment env)
    {
        string folder = NavData.DataPath(env, config);
        _markdown = File.ReadAllText(Path.Combine(folder, "help.md"));
        var chat = JsonSerializer.Deserialize<ChatData>(File.ReadAllText(Path.Combine(folder, "chat.json")), JsonSerializerOptions.Web)!;
        _categories = chat.Categories;
        _prompts = chat.Prompts;
    }

    private record ChatData(List<string> Categories, List<QuickPromptDto> Prompts);

    public object Help(string? markdown = null)
    {
        lock (_lock)
        {
            _markdown = markdown ?? _markdown;
            return new { html = Markdown.ToHtml(_markdown, Pipeline), markdown = _markdown };
        }
    }

    public List<string> Categories() { lock (_lock) return [.. _categories]; }

    public void AddCategory(string? name)
    {
        lock (_lock)
            if (!string.IsNullOrWhiteSpace(name) && !_categories.Contains(name.Trim(), StringComparer.OrdinalIgnoreCase))
                _categories.Add(name.Trim());
    }

    public List<QuickPromptDto> Prompts(string? category)
    {
        lock (_lock)
            return [.. _prompts.Where(p => string.IsNullOrWhiteSpace(category) || string.Equals(p.Category, category, StringComparison.OrdinalIgnoreCase))];
    }

    public void AddPrompt(ChatSendRequest r, string answer)
    {
        lock (_lock)
        {
            int id = _prompts.Count == 0 ? 1 : _prompts.Max(p => p.Id) + 1;
            _prompts.Add(new QuickPromptDto(id, r.UserText, r.Category, r.Mode, r.UserText, answer, r.ConversationId, id));
        }
    }
}

public static class HelpChatApi
{
    private record CategoryRequest(string? Category);

    public static void MapHelpChatApi(this WebApplication app)
    {
        app.MapGet("/api/help/content", (HelpChatStore store) => store.Help());
        app.MapPut("/api/help/content", async (HttpRequest request, HelpChatStore store) =>
            store.Help(await new StreamReader(request.Body).ReadToEndAsync()));

        app.MapGet("/api/chat/categories", (HelpChatStore store) => store.Categories());
        app.MapGet("/api/chat/getall", (string? category, HelpChatStore store) => store.Prompts(category));
        app.MapPost("/api/chat/addcategory", (CategoryRequest body, HelpChatStore store) =>
        {
            store.AddCategory(body.Category);
            return Results.Ok();
        });
        app.MapPost("/api/chat/send", (ChatSendRequest request, HelpChatStore store) =>
        {
            const string reply = "No AI service is available here: this server is a stand-in, so the question was kept but not answered.";
            store.AddPrompt(request, reply);
            return new ChatSendResponse(request.ConversationId, reply);
        });
    }
}
