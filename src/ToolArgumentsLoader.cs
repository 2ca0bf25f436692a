/*
 * Reads a JSON file shaped as { "tools": [ { "toolName", "arguments" } ] } and returns a copy of
 * the arguments for one tool, matched by name without regard to case. Every entry is validated
 * before its name is compared, so a malformed entry anywhere in the array fails the load even when
 * it belongs to another tool. A missing file, invalid JSON, no matching entry, or more than one
 * matching entry each raise an exception that carries the full file path.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace McpToolInspector.Cli;

internal static class ToolArgumentsLoader
{
    public static ToolExecutionRequest Load(string filePath, string toolName)
    {
        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException($"Tool arguments file was not found: {Path.GetFullPath(filePath)}");
        }

        var fileContent = File.ReadAllText(filePath);
        JsonNode? rootNode;
        try
        {
            rootNode = JsonNode.Parse(fileContent);
        }
        catch (JsonException exception)
        {
            throw new InvalidOperationException(
                $"Tool arguments file '{Path.GetFullPath(filePath)}' does not contain valid JSON: {exception.Message}",
                exception);
        }

        if (rootNode is not JsonObject rootObject)
        {
            throw new InvalidOperationException(
                $"Tool arguments file '{Path.GetFullPath(filePath)}' must contain a JSON object.");
        }

        if (rootObject["tools"] is not JsonArray toolsArray)
        {
            throw new InvalidOperationException(
                $"Tool arguments file '{Path.GetFullPath(filePath)}' must contain a 'tools' JSON array.");
        }

        ToolExecutionRequest? matchedTool = null;
        foreach (var toolNode in toolsArray)
        {
            if (toolNode is not JsonObject toolObject)
            {
                throw new InvalidOperationException(
                    $"Tool arguments file '{Path.GetFullPath(filePath)}' must contain tool entries as JSON objects.");
            }

            // GetValue<string> throws if toolName is present but is not a JSON string, for example
            // a number; a missing or null toolName gives null and is caught by the blank check
            // below.
            var configuredToolName = toolObject["toolName"]?.GetValue<string>();
            if (string.IsNullOrWhiteSpace(configuredToolName))
            {
                throw new InvalidOperationException(
                    $"Tool arguments file '{Path.GetFullPath(filePath)}' contains a tool entry without a valid 'toolName'.");
            }

            if (toolObject["arguments"] is not JsonObject argumentsObject)
            {
                throw new InvalidOperationException(
                    $"Tool arguments file '{Path.GetFullPath(filePath)}' contains a tool entry for '{configuredToolName}' without an 'arguments' JSON object.");
            }

            if (!string.Equals(configuredToolName, toolName, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Duplicates are found without regard to case, so entries "Search" and "search" both
            // match a request for "SEARCH" and make the load fail.
            if (matchedTool is not null)
            {
                throw new InvalidOperationException(
                    $"Tool arguments file '{Path.GetFullPath(filePath)}' contains multiple entries for tool '{toolName}'.");
            }

            // The file's spelling of the name is kept rather than the caller's. DeepClone detaches
            // the arguments from the parsed tree, so the returned object has no parent and can be
            // changed or attached elsewhere.
            matchedTool = new ToolExecutionRequest(
                configuredToolName,
                (JsonObject)argumentsObject.DeepClone());
        }

        if (matchedTool is null)
        {
            throw new InvalidOperationException(
                $"Tool arguments file '{Path.GetFullPath(filePath)}' does not contain an entry for tool '{toolName}'.");
        }

        return matchedTool;
    }
}

internal sealed record ToolExecutionRequest(string ToolName, JsonObject Arguments);
