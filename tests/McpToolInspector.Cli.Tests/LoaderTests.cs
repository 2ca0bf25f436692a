/*
 * Checks the error messages the three file loaders give for malformed input, and that pattern
 * matching reports a match once even when its case differs. Each case writes its content to a new
 * temporary file through TestFiles and asserts only that the message contains the expected phrase.
 */
namespace McpToolInspector.Cli.Tests;

public sealed class LoaderTests
{
    [Theory]
    [InlineData("# patterns\nignore\n(unclosed\n", "Invalid regex at line 3")]
    [InlineData("# only comments\n\n   # indented comment\n", "No usable regex patterns were found")]
    public void RegexPatternLoader_RejectsUnusableFiles(string content, string expectedError)
    {
        var exception = Assert.Throws<InvalidOperationException>(() => RegexPatternLoader.Load(TestFiles.Write(content)));

        Assert.Contains(expectedError, exception.Message);
    }

    /// <summary>
    /// All cases load for tool "read". Duplicates are found regardless of case (read and READ). An
    /// entry without arguments fails even when it is not the requested tool. A "tools" value that
    /// is an object is rejected.
    /// </summary>
    [Theory]
    [InlineData("""{"tools": [{"toolName": "read", "arguments": {}}, {"toolName": "READ", "arguments": {}}]}""", "multiple entries for tool 'read'")]
    [InlineData("""{"tools": [{"toolName": "read", "arguments": {}}, {"toolName": "other"}]}""", "'other' without an 'arguments' JSON object")]
    [InlineData("""{"tools": [{"toolName": "other", "arguments": {}}]}""", "does not contain an entry for tool 'read'")]
    [InlineData("""{"tools": {}}""", "must contain a 'tools' JSON array")]
    public void ToolArgumentsLoader_RejectsBadFiles(string content, string expectedError)
    {
        var exception = Assert.Throws<InvalidOperationException>(() => ToolArgumentsLoader.Load(TestFiles.Write(content), "read"));

        Assert.Contains(expectedError, exception.Message);
    }

    /// <summary>
    /// Headers can be a name-to-value object or an array of name/value objects. A null value, an
    /// incomplete entry, a bare string in an array and a top-level string each get their own
    /// message.
    /// </summary>
    [Theory]
    [InlineData("""{"X-Team": null}""", "null value for header 'X-Team'")]
    [InlineData("""[{"name": "X-Team"}]""", "without valid 'name' and 'value' properties")]
    [InlineData("""["X-Team: blue"]""", "must contain objects with 'name' and 'value' properties")]
    [InlineData("\"X-Team: blue\"", "must contain a JSON object or array")]
    public void ExtraHeadersLoader_RejectsBadEntries(string content, string expectedError)
    {
        var exception = Assert.Throws<InvalidOperationException>(() => ExtraHeadersLoader.Load(TestFiles.Write(content)));

        Assert.Contains(expectedError, exception.Message);
    }

    [Fact]
    public void PatternMatchScanner_CountsMatchesDifferingOnlyInCaseOnce()
    {
        var regexRules = RegexPatternLoader.Load(TestFiles.Write("ignore\npassword\n"));

        // "ignore" matches "IGNORE" in the first input and "ignore" in the second, but only the
        // first spelling is kept. The whitespace-only third input adds nothing.
        var matches = PatternMatchScanner.FindMatches(regexRules, "IGNORE the Password", "then ignore it", "   ");

        Assert.Equal(["IGNORE", "Password"], matches);
    }
}

internal static class TestFiles
{
    public static string Write(string content)
    {
        // Path.GetTempFileName creates an empty file with a unique name, which is then
        // overwritten. These files are never deleted.
        var path = Path.GetTempFileName();
        File.WriteAllText(path, content);
        return path;
    }
}
