/*
 * Talks to an MCP server over HTTP with JSON-RPC 2.0 messages, either to list its tools or to call
 * one tool. Each public call first sends an initialize request and reads the Mcp-Session-Id
 * response header. It then sends the initialized notification and finally the real request,
 * carrying that session id. SendRequestAsync posts the payload, logs the request and response
 * through the optional logger, and accepts either a plain JSON body or a server-sent event stream
 * before unwrapping the JSON-RPC result object. The parse helpers turn that result into tool
 * descriptions or flat text, and nothing is kept between calls except the injected HttpClient,
 * extra headers and logger.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace McpToolInspector.Cli;

internal sealed class McpHttpClient
{
    /// <summary>
    /// These options serve both the wire bodies and the log output, so request bodies are sent
    /// indented as well as logged that way.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    private readonly HttpClient _httpClient;
    private readonly IReadOnlyList<ExtraHeader> _extraHeaders;
    private readonly FileLogger? _logger;

    public McpHttpClient(HttpClient httpClient, IReadOnlyList<ExtraHeader>? extraHeaders = null, FileLogger? logger = null)
    {
        _httpClient = httpClient;
        // A null list becomes empty so that ApplyHeaders can loop over it without a null check.
        _extraHeaders = extraHeaders ?? [];
        _logger = logger;
    }

    public async Task<IReadOnlyList<McpToolInfo>> GetToolsAsync(Uri endpoint, CancellationToken cancellationToken)
    {
        // A fresh session is negotiated on every call; no session id is cached between
        // GetToolsAsync or ExecuteToolAsync calls.
        var sessionId = await InitializeSessionAsync(endpoint, cancellationToken);
        var envelope = await SendRequestAsync(endpoint, "tools/list", null, sessionId, cancellationToken);
        return ParseTools(envelope.Payload);
    }

    public async Task<McpToolExecutionResult> ExecuteToolAsync(Uri endpoint, string toolName, JsonObject arguments, CancellationToken cancellationToken)
    {
        var sessionId = await InitializeSessionAsync(endpoint, cancellationToken);
        // The arguments are deep-cloned because a System.Text.Json node that already has a parent
        // cannot be attached to a second one; cloning also leaves the caller's object unchanged.
        var parameters = new JsonObject
        {
            ["name"] = toolName,
            ["arguments"] = arguments.DeepClone()
        };

        var envelope = await SendRequestAsync(endpoint, "tools/call", parameters, sessionId, cancellationToken);
        return ParseToolExecutionResult(toolName, envelope.Payload);
    }

    private async Task<string?> InitializeSessionAsync(Uri endpoint, CancellationToken cancellationToken)
    {
        // No session exists yet, so this request goes out without an Mcp-Session-Id header.
        var initializeEnvelope = await SendRequestAsync(endpoint, "initialize", new JsonObject
        {
            ["protocolVersion"] = "2024-11-05",
            ["capabilities"] = new JsonObject(),
            ["clientInfo"] = new JsonObject
            {
                ["name"] = "MCP-Protect",
                ["version"] = "1.0.0"
            }
        }, sessionId: null, cancellationToken);

        // This may be null when the server sends no Mcp-Session-Id header; the later requests then
        // go out without that header.
        var sessionId = initializeEnvelope.SessionId;
        // The notification is sent between the initialize reply and the real request, following
        // the MCP handshake order.
        await TrySendNotificationAsync(endpoint, "notifications/initialized", null, sessionId, cancellationToken);
        return sessionId;
    }

    private async Task<McpResponseEnvelope> SendRequestAsync(Uri endpoint, string method, JsonNode? parameters, string? sessionId, CancellationToken cancellationToken)
    {
        var payload = BuildPayload(method, parameters, includeId: true);
        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
        {
            Content = BuildContent(payload)
        };
        ApplyHeaders(request, sessionId, _extraHeaders);
        _logger?.LogSection("MCP REQUEST",
            $"Method: {method}{Environment.NewLine}" +
            $"Endpoint: {endpoint}{Environment.NewLine}" +
            $"Headers: {FormatHeaders(request.Headers, sessionId)}{Environment.NewLine}" +
            $"Body:{Environment.NewLine}{payload.ToJsonString(JsonOptions)}");

        using var response = await _httpClient.SendAsync(request, cancellationToken);
        // ReadAsStringAsync buffers the whole body, so an event-stream response is only parsed
        // after the server ends the stream.
        var responseBody = await response.Content.ReadAsStringAsync(cancellationToken);
        _logger?.LogSection("MCP RESPONSE",
            $"Method: {method}{Environment.NewLine}" +
            $"Status: {(int)response.StatusCode} {response.StatusCode}{Environment.NewLine}" +
            $"Content-Type: {response.Content.Headers.ContentType?.MediaType ?? "(none)"}{Environment.NewLine}" +
            $"Body:{Environment.NewLine}{responseBody}");

        // The status is checked after logging so that error responses still have their status and
        // body written to the log.
        response.EnsureSuccessStatusCode();
        if (string.IsNullOrWhiteSpace(responseBody))
        {
            throw new InvalidOperationException($"The MCP server returned an empty response for '{method}'.");
        }

        var responseObject = ParseResponseObject(method, response.Content.Headers.ContentType?.MediaType, responseBody);
        // A JSON-RPC error object takes precedence over any result, and a missing error message
        // falls back to a generic text.
        if (responseObject["error"] is JsonObject error)
        {
            var message = error["message"]?.GetValue<string>() ?? "Unknown MCP error.";
            throw new InvalidOperationException($"The MCP server returned an error for '{method}': {message}");
        }

        if (responseObject["result"] is not JsonObject result)
        {
            throw new InvalidOperationException($"The MCP server did not include a result for '{method}'.");
        }

        // Only the first header value is used, and an absent header yields a null session id.
        response.Headers.TryGetValues("Mcp-Session-Id", out var sessionHeaders);
        return new McpResponseEnvelope(result, sessionHeaders?.FirstOrDefault());
    }

    private static JsonObject ParseResponseObject(string method, string? mediaType, string responseBody)
    {
        // The media type is compared ignoring case; any other or missing content type is parsed as
        // plain JSON.
        if (string.Equals(mediaType, "text/event-stream", StringComparison.OrdinalIgnoreCase))
        {
            return ParseServerSentEventResponse(method, responseBody);
        }

        return ParseJsonObject(method, responseBody);
    }

    private static JsonObject ParseServerSentEventResponse(string method, string responseBody)
    {
        // Events are separated by blank lines, and CRLF is normalised first so that the split on
        // two newlines works for both line endings.
        var frames = responseBody
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Split("\n\n", StringSplitOptions.RemoveEmptyEntries);

        foreach (var frame in frames)
        {
            // For example, a frame holding the lines event: message and data: {"result":{}} yields
            // the single data line {"result":{}}; event: and id: lines are dropped.
            var dataLines = frame
                .Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Where(line => line.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                .Select(line => line["data:".Length..].TrimStart())
                .ToArray();

            if (dataLines.Length == 0)
            {
                continue;
            }

            // Several data lines from one event are joined with newlines, which JSON parsing
            // treats as whitespace.
            var jsonPayload = string.Join(Environment.NewLine, dataLines);
            try
            {
                // The first frame whose data parses as a JSON object is returned whatever it
                // contains; frames that fail to parse are skipped through the catch.
                return ParseJsonObject(method, jsonPayload);
            }
            catch (InvalidOperationException)
            {
                // Ignore SSE notifications or control frames that do not contain a JSON-RPC payload.
            }
        }

        // This is reached for an empty stream or when no frame holds a JSON object.
        throw new InvalidOperationException($"The MCP server returned an event stream for '{method}', but no JSON-RPC payload was found.");
    }

    /// <summary>
    /// JSON syntax errors and non-object roots such as arrays or literals are both turned into
    /// InvalidOperationException, which the event-stream loop relies on to skip frames.
    /// </summary>
    private static JsonObject ParseJsonObject(string method, string responseBody)
    {
        JsonNode? parsed;
        try
        {
            parsed = JsonNode.Parse(responseBody);
        }
        catch (JsonException ex)
        {
            throw new InvalidOperationException($"The MCP server returned invalid JSON for '{method}': {ex.Message}", ex);
        }

        if (parsed is not JsonObject obj)
        {
            throw new InvalidOperationException($"The MCP server returned an unexpected payload for '{method}'.");
        }

        return obj;
    }

    /// <summary>
    /// This mirrors SendRequestAsync but sends a message without an id, never checks the status
    /// code and never parses the body; exceptions from the HTTP send itself still propagate.
    /// </summary>
    private async Task TrySendNotificationAsync(Uri endpoint, string method, JsonNode? parameters, string? sessionId, CancellationToken cancellationToken)
    {
        var payload = BuildPayload(method, parameters, includeId: false);
        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
        {
            Content = BuildContent(payload)
        };
        ApplyHeaders(request, sessionId, _extraHeaders);
        _logger?.LogSection("MCP REQUEST",
            $"Method: {method}{Environment.NewLine}" +
            $"Endpoint: {endpoint}{Environment.NewLine}" +
            $"Headers: {FormatHeaders(request.Headers, sessionId)}{Environment.NewLine}" +
            $"Body:{Environment.NewLine}{payload.ToJsonString(JsonOptions)}");

        using var response = await _httpClient.SendAsync(request, cancellationToken);
        var responseBody = await response.Content.ReadAsStringAsync(cancellationToken);
        _logger?.LogSection("MCP RESPONSE",
            $"Method: {method}{Environment.NewLine}" +
            $"Status: {(int)response.StatusCode} {response.StatusCode}{Environment.NewLine}" +
            $"Content-Type: {response.Content.Headers.ContentType?.MediaType ?? "(none)"}{Environment.NewLine}" +
            $"Body:{Environment.NewLine}{responseBody}");
        // Some MCP servers do not require or expose notification responses. Ignore those failures because they are non-fatal.
    }

    /// <summary>
    /// Requests get a random 32-character hex id from Guid format N, while notifications carry no
    /// id, which is how JSON-RPC tells the two apart. The params member is left out entirely when
    /// parameters is null.
    /// </summary>
    private static JsonObject BuildPayload(string method, JsonNode? parameters, bool includeId)
    {
        var payload = new JsonObject
        {
            ["jsonrpc"] = "2.0",
            ["method"] = method
        };

        if (parameters is not null)
        {
            payload["params"] = parameters;
        }

        if (includeId)
        {
            payload["id"] = Guid.NewGuid().ToString("N");
        }

        return payload;
    }

    private static StringContent BuildContent(JsonObject payload)
    {
        return new StringContent(payload.ToJsonString(JsonOptions), Encoding.UTF8, "application/json");
    }

    private static void ApplyHeaders(HttpRequestMessage request, string? sessionId, IReadOnlyList<ExtraHeader> extraHeaders)
    {
        // Both media types are advertised so that the server may answer with either JSON or an
        // event stream, matching the two branches of ParseResponseObject.
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream"));

        if (!string.IsNullOrWhiteSpace(sessionId))
        {
            request.Headers.Add("Mcp-Session-Id", sessionId);
        }

        foreach (var extraHeader in extraHeaders)
        {
            // Extra headers are added without validation, so nonstandard names and values pass
            // through as given.
            request.Headers.TryAddWithoutValidation(extraHeader.Name, extraHeader.Value);
        }
    }


    private static string FormatHeaders(HttpRequestHeaders headers, string? sessionId)
    {
        // Values of sensitive headers are replaced by *** before logging, and a header with
        // several values has them joined by commas.
        var values = headers
            .Select(static header => $"{header.Key}: {(IsSensitiveHeader(header.Key) ? "***" : string.Join(", ", header.Value))}")
            .ToList();

        // The session id is appended only when it is not already among the request headers;
        // normally ApplyHeaders has already added it there.
        if (!string.IsNullOrWhiteSpace(sessionId) && values.All(value => !value.StartsWith("Mcp-Session-Id:", StringComparison.OrdinalIgnoreCase)))
        {
            values.Add($"Mcp-Session-Id: {sessionId}");
        }

        return values.Count == 0 ? "(none)" : string.Join(Environment.NewLine, values);
    }

    /// <summary>
    /// The key, token and secret checks match substrings case-insensitively, so names such as
    /// X-Api-Key or X-Auth-Token are masked too.
    /// </summary>
    private static bool IsSensitiveHeader(string name)
    {
        return name.Equals("Authorization", StringComparison.OrdinalIgnoreCase)
            || name.Equals("Proxy-Authorization", StringComparison.OrdinalIgnoreCase)
            || name.Equals("Cookie", StringComparison.OrdinalIgnoreCase)
            || name.Contains("key", StringComparison.OrdinalIgnoreCase)
            || name.Contains("token", StringComparison.OrdinalIgnoreCase)
            || name.Contains("secret", StringComparison.OrdinalIgnoreCase);
    }


    private static IReadOnlyList<McpToolInfo> ParseTools(JsonObject payload)
    {
        // A result without a tools array yields an empty list rather than an error.
        if (payload["tools"] is not JsonArray toolsArray)
        {
            return Array.Empty<McpToolInfo>();
        }

        var tools = new List<McpToolInfo>();
        foreach (var node in toolsArray)
        {
            if (node is not JsonObject obj)
            {
                continue;
            }

            var name = obj["name"]?.GetValue<string>();
            // Entries that are not objects or have a blank name are skipped without any error.
            if (string.IsNullOrWhiteSpace(name))
            {
                continue;
            }

            var description = obj["description"]?.GetValue<string>();
            // The input schema is kept as indented JSON text, or null when the tool has none.
            var schema = obj["inputSchema"]?.ToJsonString(JsonOptions);
            tools.Add(new McpToolInfo(
                name,
                string.IsNullOrWhiteSpace(description) ? "(no description provided)" : description,
                schema));
        }

        return tools;
    }

    private static McpToolExecutionResult ParseToolExecutionResult(string toolName, JsonObject payload)
    {
        // When content is missing or empty, the whole result object is returned as JSON text
        // instead.
        if (payload["content"] is not JsonArray contentArray || contentArray.Count == 0)
        {
            return new McpToolExecutionResult(toolName, payload.ToJsonString(JsonOptions));
        }

        var lines = new List<string>();
        foreach (var contentNode in contentArray)
        {
            if (contentNode is not JsonObject obj)
            {
                continue;
            }

            // For example, content holding a text item "hi" and an image item gives "hi" followed
            // by the image object serialised as JSON, one per line.
            if (obj["text"] is { } textNode)
            {
                var text = textNode.GetValue<string>();
                if (!string.IsNullOrWhiteSpace(text))
                {
                    lines.Add(text);
                    continue;
                }
            }

            // Non-text items, and text items whose text is blank, are serialised whole.
            lines.Add(obj.ToJsonString(JsonOptions));
        }

        // This only happens when no content entry was a JSON object.
        if (lines.Count == 0)
        {
            lines.Add(payload.ToJsonString(JsonOptions));
        }

        return new McpToolExecutionResult(toolName, string.Join(Environment.NewLine, lines));
    }

    /// <summary>
    /// Carries the unwrapped result object together with the session id taken from the response
    /// header.
    /// </summary>
    private sealed record McpResponseEnvelope(JsonObject Payload, string? SessionId);
}

/// <summary>
/// When built by ParseTools, Description is never blank and InputSchema is null if the tool
/// declared no schema.
/// </summary>
internal sealed record McpToolInfo(string Name, string Description, string? InputSchema);
