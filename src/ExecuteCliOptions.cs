/*
 * Adds the tool name and argument-file path needed by the execute command.
 */
namespace McpToolInspector.Cli;

internal sealed class ExecuteCliOptions : CliOptions
{
    public required string ToolName { get; init; }
    public required string ToolArgumentsFilePath { get; init; }
}
