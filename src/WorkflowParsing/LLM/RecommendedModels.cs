namespace Orion.Services.WorkflowParsing.LLM;

/// <summary>
///     Recommended OpenRouter models for workflow parsing, sorted by capability and cost.
/// </summary>
public static class RecommendedModels
{
    /// <summary>Best overall for complex workflow parsing (highest accuracy)</summary>
    public const string GPT4Turbo = "openai/gpt-4-turbo";

    /// <summary>Best reasoning capabilities (excellent at understanding complex flows)</summary>
    public const string Claude3Opus = "anthropic/claude-3-opus";

    /// <summary>Good balance of speed and quality</summary>
    public const string Claude3Sonnet = "anthropic/claude-3-sonnet";

    /// <summary>Proven reliable for structured output</summary>
    public const string GPT4 = "openai/gpt-4";

    /// <summary>Fast and efficient for simpler workflows</summary>
    public const string Claude3Haiku = "anthropic/claude-3-haiku";

    /// <summary>Native JSON mode, good for structured extraction</summary>
    public const string MistralMedium = "mistralai/mistral-medium";

    /// <summary>Fastest and cheapest (suitable for testing)</summary>
    public const string GPT35Turbo = "openai/gpt-3.5-turbo";

    /// <summary>Open source alternative with good performance</summary>
    public const string Llama370B = "meta-llama/llama-3-70b-instruct";

    /// <summary>Default model used by the system</summary>
    public const string Default = GPT4Turbo;
}
