/*
 * Runs every regex rule over each non-blank input text and collects the distinct matched
 * substrings, returned sorted without regard to case.
 */
namespace McpToolInspector.Cli;

internal static class PatternMatchScanner
{
    public static IReadOnlyList<string> FindMatches(
        IReadOnlyList<RegexRule> regexRules,
        params string[] textValues)
    {
        // The set ignores case, so "Eval" and "eval" found in different texts count as one match,
        // and the spelling seen first is the one kept.
        var matches = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var textValue in textValues)
        {
            if (string.IsNullOrWhiteSpace(textValue))
            {
                continue;
            }

            foreach (var regexRule in regexRules)
            {
                foreach (System.Text.RegularExpressions.Match regexMatch in regexRule.Expression.Matches(textValue))
                {
                    if (!regexMatch.Success || string.IsNullOrWhiteSpace(regexMatch.Value))
                    {
                        continue;
                    }

                    matches.Add(regexMatch.Value);
                }
            }
        }

        // Sorting makes the result independent of the order of rules and texts; the array is empty
        // when nothing matched.
        return matches.OrderBy(value => value, StringComparer.OrdinalIgnoreCase).ToArray();
    }
}
