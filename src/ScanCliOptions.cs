/*
 * Derives from CliOptions and adds no members of its own.
 */
namespace McpToolInspector.Cli;

internal sealed class ScanCliOptions : CliOptions;
