/*
 * Reads optional extra HTTP header pairs from a JSON file. The file may hold either an object
 * whose properties map names to values, or an array of objects with "name" and "value" properties.
 * A blank path yields an empty list. A missing file, invalid JSON, a top-level JSON null or
 * scalar, or a malformed entry makes it throw with the file's full path in the message. Headers
 * keep file order and duplicates are not merged.
 */
using System.Text.Json.Nodes;

namespace McpToolInspector.Cli;

internal static class ExtraHeadersLoader
{
    public static IReadOnlyList<ExtraHeader> Load(string? filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return [];
        }

        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException($"Extra headers file was not found: {Path.GetFullPath(filePath)}");
        }

        // An empty file fails in JsonNode.Parse and is reported as invalid JSON.
        var jsonText = File.ReadAllText(filePath);
        JsonNode? jsonNode;
        try
        {
            jsonNode = JsonNode.Parse(jsonText);
        }
        catch (System.Text.Json.JsonException ex)
        {
            throw new InvalidOperationException(
                $"Extra headers file '{Path.GetFullPath(filePath)}' does not contain valid JSON: {ex.Message}",
                ex);
        }

        // A file holding just the JSON literal null parses to a null node and falls into the error
        // arm.
        return jsonNode switch
        {
            JsonObject jsonObject => LoadFromObject(jsonObject, filePath),
            JsonArray jsonArray => LoadFromArray(jsonArray, filePath),
            _ => throw new InvalidOperationException(
                $"Extra headers file '{Path.GetFullPath(filePath)}' must contain a JSON object or array.")
        };
    }

    private static IReadOnlyList<ExtraHeader> LoadFromObject(JsonObject jsonObject, string filePath)
    {
        var headers = new List<ExtraHeader>();

        // A blank key or a JSON null value is rejected. Any other value is stored as the node's
        // ToString text, so numbers and nested objects are taken as header text rather than
        // refused.
        foreach (var pair in jsonObject)
        {
            if (string.IsNullOrWhiteSpace(pair.Key))
            {
                throw new InvalidOperationException(
                    $"Extra headers file '{Path.GetFullPath(filePath)}' contains an empty header name.");
            }

            if (pair.Value is null)
            {
                throw new InvalidOperationException(
                    $"Extra headers file '{Path.GetFullPath(filePath)}' contains a null value for header '{pair.Key}'.");
            }

            headers.Add(new ExtraHeader(pair.Key, pair.Value.ToString()));
        }

        return headers;
    }

    private static IReadOnlyList<ExtraHeader> LoadFromArray(JsonArray jsonArray, string filePath)
    {
        var headers = new List<ExtraHeader>();

        foreach (var item in jsonArray)
        {
            // Each array item must be an object. Strings or numbers directly in the array are
            // rejected.
            if (item is not JsonObject entry)
            {
                throw new InvalidOperationException(
                    $"Extra headers file '{Path.GetFullPath(filePath)}' must contain objects with 'name' and 'value' properties.");
            }

            // GetValue<string> requires JSON strings, so a numeric "name" or "value" throws from
            // the JSON library instead of reaching the check below.
            var name = entry["name"]?.GetValue<string>();
            var value = entry["value"]?.GetValue<string>();

            // An empty string value is allowed, but a blank name or a missing value is not.
            if (string.IsNullOrWhiteSpace(name) || value is null)
            {
                throw new InvalidOperationException(
                    $"Extra headers file '{Path.GetFullPath(filePath)}' contains a header entry without valid 'name' and 'value' properties.");
            }

            headers.Add(new ExtraHeader(name, value));
        }

        return headers;
    }
}

internal sealed record ExtraHeader(string Name, string Value);
