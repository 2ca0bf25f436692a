/*
 * Reads a pattern file line by line into compiled, case-insensitive regex rules, skipping blank
 * and '#' comment lines. It stops with an exception on a missing file, an invalid pattern, or a
 * file that yields no patterns.
 */
using System.Text.RegularExpressions;

namespace McpToolInspector.Cli;

internal static class RegexPatternLoader
{
    public static IReadOnlyList<RegexRule> Load(string filePath)
    {
        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException($"Regex file was not found: {Path.GetFullPath(filePath)}");
        }

        var rules = new List<RegexRule>();
        var lines = File.ReadAllLines(filePath);

        for (var lineIndex = 0; lineIndex < lines.Length; lineIndex++)
        {
            // Trimming happens before the '#' check, so an indented "# note" is still skipped, but
            // a pattern cannot keep leading or trailing spaces.
            var pattern = lines[lineIndex].Trim();
            if (string.IsNullOrWhiteSpace(pattern) || pattern.StartsWith('#'))
            {
                continue;
            }

            try
            {
                rules.Add(new RegexRule(
                    pattern,
                    new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant)));
            }
            catch (ArgumentException exception)
            {
                throw new InvalidOperationException(
                    $"Invalid regex at line {lineIndex + 1} in '{Path.GetFullPath(filePath)}': {exception.Message}",
                    exception);
            }
        }

        if (rules.Count == 0)
        {
            throw new InvalidOperationException(
                $"No usable regex patterns were found in '{Path.GetFullPath(filePath)}'.");
        }

        return rules;
    }
}

internal sealed record RegexRule(string Pattern, Regex Expression);
