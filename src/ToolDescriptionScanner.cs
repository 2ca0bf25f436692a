namespace McpToolInspector.Cli;

internal static class ToolDescriptionScanner
{
    /// <summary>
    /// One result per tool in input order; the description and input schema are matched as separate
    /// texts, so a match cannot span both.
    /// </summary>
    public static IReadOnlyList<ToolScanResult> Scan(
        IReadOnlyList<McpToolInfo> tools,
        IReadOnlyList<RegexRule> regexRules)
    {
        return tools
            .Select(tool => new ToolScanResult(
                tool,
                PatternMatchScanner.FindMatches(regexRules, tool.Description, tool.InputSchema)))
            .ToArray();
    }
}

internal sealed record ToolScanResult(McpToolInfo Tool, IReadOnlyList<string> MatchedValues)
{
    /// <summary>
    /// A single match in the description or input schema is enough to flag the tool.
    /// </summary>
    public bool IsMalicious => MatchedValues.Count > 0;
}
