/*
 * Checks one piece of text against the regex rules by passing it to PatternMatchScanner as a
 * one-element list, and flags it malicious when any value matches.
 */
namespace McpToolInspector.Cli;

internal static class ContentScanner
{
    public static ContentScanResult Scan(string content, IReadOnlyList<RegexRule> regexRules)
    {
        return new ContentScanResult(content, PatternMatchScanner.FindMatches(regexRules, [content]));
    }
}

internal sealed record ContentScanResult(string Content, IReadOnlyList<string> MatchedValues)
{
    public bool IsMalicious => MatchedValues.Count > 0;
}
