/*
 * Runs the command-line tool. It parses the arguments, loads the regex rules and any extra
 * headers, and builds one HTTP client, optionally routed through a proxy. It then either lists a
 * server's tools and scans their descriptions, or calls one tool and scans the text it returns.
 * Both paths print each verdict through WriteVerdict and can save their results as indented JSON.
 * The exit code is 1 for a bad command line or any exception, and 0 otherwise, even when content
 * is flagged.
 */
using System.Net;
using System.Text.Json;

namespace McpToolInspector.Cli;

internal static class Program
{
    private static readonly JsonSerializerOptions OutputJsonOptions = new()
    {
        WriteIndented = true
    };

    public static async Task<int> Main(string[] args)
    {
        // The null check covers the out value even when TryParse succeeds. On failure the message,
        // a blank line and the usage text all go to standard error.
        if (!CliOptions.TryParse(args, out var options, out var errorMessage) || options is null)
        {
            Console.Error.WriteLine(errorMessage);
            Console.Error.WriteLine();
            Console.Error.WriteLine(CliOptions.UsageText);
            return 1;
        }

        try
        {
            // The logger is created only for a non-blank path, and a using declaration on null
            // disposes nothing. It lives until Main returns, so it covers every MCP call.
            using var logger = string.IsNullOrWhiteSpace(options.LogFilePath) ? null : new FileLogger(options.LogFilePath);
            if (logger is not null)
            {
                Console.WriteLine($"Logging MCP traffic to {logger.FilePath}");
            }

            // Both files are loaded before any network call, so a bad file fails through the catch
            // block without contacting the server.
            var regexRules = RegexPatternLoader.Load(options.RegexFilePath);
            var extraHeaders = ExtraHeadersLoader.Load(options.ExtraHeadersFilePath);

            using var handler = new HttpClientHandler();
            // The proxy is set on the shared handler, so every request the MCP client sends
            // through this HttpClient goes through the proxy.
            if (options.Proxy is not null)
            {
                handler.Proxy = new WebProxy(options.Proxy.Host, options.Proxy.Port);
                handler.UseProxy = true;
            }

            using var httpClient = new HttpClient(handler);
            var mcpClient = new McpHttpClient(httpClient, extraHeaders, logger);

            // Any options object that is not an ExecuteCliOptions runs the scan.
            if (options is ExecuteCliOptions executeOptions)
            {
                await ExecuteAsync(mcpClient, executeOptions, regexRules);
            }
            else
            {
                await ScanAsync(mcpClient, options, regexRules);
            }

            // Flagged content is reported, not treated as a failure.
            return 0;
        }
        catch (Exception exception)
        {
            // Only the message is printed, not the stack trace. The tests expect an MCP error
            // reply to show up here with exit code 1.
            Console.Error.WriteLine($"Error: {exception.Message}");
            return 1;
        }
    }

    /// <summary>
    /// Fetches the tool list once and scans each description against the rules. It prints the name,
    /// the description and the verdict for each tool, then a summary such as "1 of 2 tools
    /// flagged.". The full result list is what goes to the output file.
    /// </summary>
    private static async Task ScanAsync(McpHttpClient mcpClient, CliOptions options, IReadOnlyList<RegexRule> regexRules)
    {
        var tools = await mcpClient.GetToolsAsync(options.Endpoint, CancellationToken.None);
        var results = ToolDescriptionScanner.Scan(tools, regexRules);

        foreach (var result in results)
        {
            Console.WriteLine($"Tool: {result.Tool.Name}");
            Console.WriteLine($"Description: {result.Tool.Description}");
            WriteVerdict(result.IsMalicious, result.MatchedValues);
        }

        Console.WriteLine($"{results.Count(result => result.IsMalicious)} of {results.Count} tools flagged.");
        WriteOutputFile(options.OutputFilePath, results);
    }

    /// <summary>
    /// Loads the arguments entry for the requested tool, calls that tool and scans its result text.
    /// The name it prints comes from the call result, so the tests pass ECHO and expect "echo".
    /// </summary>
    private static async Task ExecuteAsync(McpHttpClient mcpClient, ExecuteCliOptions options, IReadOnlyList<RegexRule> regexRules)
    {
        var request = ToolArgumentsLoader.Load(options.ToolArgumentsFilePath, options.ToolName);
        var result = await mcpClient.ExecuteToolAsync(options.Endpoint, request.ToolName, request.Arguments, CancellationToken.None);
        var scanResult = ContentScanner.Scan(result.ResultText, regexRules);

        Console.WriteLine($"Tool: {result.ToolName}");
        Console.WriteLine($"Result:{Environment.NewLine}{scanResult.Content}");
        WriteVerdict(scanResult.IsMalicious, scanResult.MatchedValues);
        // The anonymous object gives the output file the shape {ToolName, Result}, where Result is
        // the scan result.
        WriteOutputFile(options.OutputFilePath, new { result.ToolName, Result = scanResult });
    }

    private static void WriteVerdict(bool isMalicious, IReadOnlyList<string> matchedValues)
    {
        // Prints "Flagged: MALICIOUS" or "Flagged: clean", then one indented "Matched:" line per
        // value and a blank separator line.
        Console.WriteLine($"Flagged: {(isMalicious ? "MALICIOUS" : "clean")}");
        foreach (var matchedValue in matchedValues)
        {
            Console.WriteLine($"  Matched: {matchedValue}");
        }

        Console.WriteLine();
    }

    private static void WriteOutputFile<T>(string? outputFilePath, T results)
    {
        // A null or blank path skips writing. Otherwise the file is overwritten and its absolute
        // path is printed.
        if (string.IsNullOrWhiteSpace(outputFilePath))
        {
            return;
        }

        File.WriteAllText(outputFilePath, JsonSerializer.Serialize(results, OutputJsonOptions));
        Console.WriteLine($"Results written to {Path.GetFullPath(outputFilePath)}");
    }
}
