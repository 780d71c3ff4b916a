namespace CyvaNia.Shared;

/// <summary>
/// Represents a quick prompt/answer pair stored in the database
/// </summary>
public record QuickPromptDto(
    int Id,
    string Title,
    string Category,
    string Mode,
    string Prompt,
    string Answer,
    string ConversationId,
    int SortOrder);
