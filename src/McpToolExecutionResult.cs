/*
 * Pairs a tool name with its result text in an immutable record that compares by value.
 */
namespace McpToolInspector.Cli
{
    internal sealed record McpToolExecutionResult(string ToolName, string ResultText);
}
