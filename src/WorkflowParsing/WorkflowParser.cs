/*
 * Turns a workflow description into a WorkflowDefinition. Text whose first non-blank characters
 * are "WORKFLOW " goes straight to WorkflowDslParser. Any other non-blank text is looked up in the
 * DSL cache under a SHA-256 key of its trimmed form. On a miss it is sent to a chat-completions
 * endpoint, and the reply is cached for the configured hours before being parsed. Model, endpoint,
 * key and cache lifetime are read from configuration on every call. Blank input, missing endpoint
 * configuration, HTTP failures, malformed replies and anything WorkflowDslParser throws all reach
 * the caller as exceptions.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Orion.Common.Workflows;
using Orion.Services.Interfaces;
using Orion.Services.WorkflowParsing.LLM;

namespace Orion.Services.WorkflowParsing;

/// <summary>
/// Parses a workflow given in the DSL or in plain words. DSL goes straight to <see cref="WorkflowDslParser"/>;
/// plain words are turned into DSL by a chat-completions model (the DSL is cached by description), then parsed.
/// </summary>
public class WorkflowParser : Interfaces.IWorkflowParser, IWorkflowParser
{
    private readonly HttpClient _httpClient;
    private readonly IWorkflowDslCache _cache;
    private readonly IConfiguration _configuration;
    private readonly ILogger<WorkflowParser> _logger;

    public WorkflowParser(HttpClient httpClient, IWorkflowDslCache cache, IConfiguration configuration, ILogger<WorkflowParser> logger)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _cache = cache ?? throw new ArgumentNullException(nameof(cache));
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// The check is ordinal and needs the trailing space: "  WORKFLOW Orders" is Dsl, while
    /// "workflow orders" and a bare "WORKFLOW" are NaturalLanguage; null or whitespace is Unknown.
    /// </summary>
    public static WorkflowInputType DetectInputType(string? input)
    {
        if (string.IsNullOrWhiteSpace(input))
            return WorkflowInputType.Unknown;

        return input.TrimStart().StartsWith("WORKFLOW ", StringComparison.Ordinal)
            ? WorkflowInputType.Dsl
            : WorkflowInputType.NaturalLanguage;
    }

    /// <summary>
    /// Both successful paths of ParseWithDetailsAsync set Definition, so the null-forgiving access
    /// holds; its exceptions pass through unchanged.
    /// </summary>
    public async Task<WorkflowDefinition> ParseAsync(string humanDescription) =>
        (await ParseWithDetailsAsync(humanDescription)).Definition!;

    /// <summary>
    /// Parses the input; for plain words the result also holds the generated DSL, the model and the
    /// tokens it used (none when the DSL came from the cache).
    /// </summary>
    public async Task<WorkflowParseResult> ParseWithDetailsAsync(string humanDescription)
    {
        var inputType = DetectInputType(humanDescription);
        if (inputType == WorkflowInputType.Unknown)
            throw new ArgumentException("A workflow description is required", nameof(humanDescription));

        if (inputType == WorkflowInputType.Dsl)
            return new WorkflowParseResult { Success = true, Definition = WorkflowDslParser.Parse(humanDescription) };

        // An empty configured model counts as unset, so RecommendedModels.Default is used.
        var model = _configuration["WorkflowParsing:LLM:Model"] is { Length: > 0 } configured ? configured : RecommendedModels.Default;
        // Trimming before hashing lets inputs that differ only in surrounding whitespace share one
        // cache entry, while any inner difference or change of case gives a new 64-hex-digit key.
        var cacheKey = "orion:workflow-dsl:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(humanDescription.Trim())));
        var result = new WorkflowParseResult { Success = true, Model = model, GeneratedDsl = await _cache.GetAsync(cacheKey) };

        if (result.GeneratedDsl == null)
        {
            (result.GeneratedDsl, result.TokensUsed) = await GenerateDslAsync(humanDescription, model);
            // Falls back to 24 hours when the setting is absent.
            var hours = _configuration.GetValue("WorkflowParsing:CacheHours", 24);
            await _cache.SetAsync(cacheKey, result.GeneratedDsl, TimeSpan.FromHours(hours));
        }

        result.Definition = WorkflowDslParser.Parse(result.GeneratedDsl);
        return result;
    }

    private async Task<(string Dsl, int Tokens)> GenerateDslAsync(string description, string model)
    {
        // TrimEnd('/') keeps a base URL given with a trailing slash from producing a double slash
        // before chat/completions.
        var baseUrl = _configuration["WorkflowParsing:LLM:BaseUrl"]
            ?? throw new InvalidOperationException("Configuration 'WorkflowParsing:LLM:BaseUrl' is required.");
        using var request = new HttpRequestMessage(HttpMethod.Post, baseUrl.TrimEnd('/') + "/chat/completions")
        {
            Content = JsonContent.Create(new
            {
                model,
                messages = new[]
                {
                    new
                    {
                        role = "system",
                        content = "Turn the user's workflow description into the workflow DSL shown in this example. " +
                                  "Answer with the DSL only, no explanation.\n" + WorkflowDslExample.OrderProcessingDsl
                    },
                    new { role = "user", content = description }
                }
            })
        };
        if (_configuration["WorkflowParsing:LLM:ApiKey"] is { Length: > 0 } apiKey)
            request.Headers.Authorization = new("Bearer", apiKey);

        using var response = await _httpClient.SendAsync(request);
        // A non-success status throws HttpRequestException here, before the body is read.
        response.EnsureSuccessStatusCode();
        using var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        // Takes the first choice's message content; a missing property or an empty choices array
        // throws, and a null content becomes an empty string.
        var dsl = body.RootElement.GetProperty("choices")[0].GetProperty("message").GetProperty("content").GetString() ?? string.Empty;
        // Replies without a usage object report 0 tokens.
        var tokens = body.RootElement.TryGetProperty("usage", out var usage) ? usage.GetProperty("total_tokens").GetInt32() : 0;

        _logger.LogInformation("Model {Model} generated workflow DSL using {Tokens} tokens", model, tokens);
        // "```dsl" is removed before "```" so its label does not survive as stray text; e.g. a
        // reply of "```dsl\nWORKFLOW X\n```" yields "WORKFLOW X".
        return (dsl.Replace("```dsl", string.Empty).Replace("```", string.Empty).Trim(), tokens);
    }
}
