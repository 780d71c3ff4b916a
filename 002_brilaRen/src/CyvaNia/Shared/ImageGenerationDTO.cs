/*
 * Request and response shapes for an image generation call: the request carries a prompt, a size
 * and optional model settings, and the response returns a description, ImageDataUrl, model name
 * and token counts.
 */
namespace CyvaNia.Shared;

public class ImageGenerationRequest
{
    public string Prompt { get; set; } = string.Empty;
    /// <summary>
    /// Width and Height default to 250 when the caller sets no size.
    /// </summary>
    public int Width { get; set; } = 250;
    public int Height { get; set; } = 250;
    public string? Model { get; set; }
    public string? SystemMessage { get; set; }
    public float? Temperature { get; set; }
    public int? MaxTokens { get; set; }
}

public class ImageGenerationResponse
{
    public string Description { get; set; } = string.Empty;
    public string Prompt { get; set; } = string.Empty;
    public int Width { get; set; }
    public int Height { get; set; }
    public string ImageDataUrl { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
    public TokenUsage Usage { get; set; } = new TokenUsage();
}

public class TokenUsage
{
    public int PromptTokens { get; set; }
    public int CompletionTokens { get; set; }
    public int TotalTokens { get; set; }
}
