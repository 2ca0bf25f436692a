/*
 * Turns raw command-line arguments into a ScanCliOptions or ExecuteCliOptions instance, or into a
 * single error message when they are incomplete or invalid. TryParse picks the command, pulls
 * required and optional flags with TryReadNamedArgument, and reads proxy flags with
 * ReadProxySettings. It then hands the values to a command-specific factory, which runs
 * TryValidateCommon before building the options object. Each step reports failure through a false
 * return plus errorMessage, and the first failure met is the only one reported.
 */
namespace McpToolInspector.Cli;

/// <summary>
/// Holds the settings both commands share; which command was chosen is known only from the concrete
/// subclass returned by TryParse.
/// </summary>
internal abstract class CliOptions
{
    public required Uri Endpoint { get; init; }
    public required string RegexFilePath { get; init; }
    public ProxySettings? Proxy { get; init; }
    public string? ExtraHeadersFilePath { get; init; }
    public string? LogFilePath { get; init; }
    public string? OutputFilePath { get; init; }

    /// <summary>
    /// This text is kept by hand and is not generated from the parsing code, so a new flag must be
    /// added here as well.
    /// </summary>
    public static string UsageText =>
        """
        Usage:
          MCP-Protect scan --endpoint <mcp-endpoint> --regex-file <regex-file> [--proxy-host <proxy-host> --proxy-port <proxy-port>] [--extra-headers-file <json-file>] [--logfile <filename>] [--output-file <filename>]
          MCP-Protect execute --endpoint <mcp-endpoint> --regex-file <regex-file> --tool-name <tool-name> --tool-args-file <json-file> [--proxy-host <proxy-host> --proxy-port <proxy-port>] [--extra-headers-file <json-file>] [--logfile <filename>] [--output-file <filename>]

        Examples:
          MCP-Protect scan --endpoint https://localhost:3001/mcp --regex-file .\malicious-patterns.txt
          MCP-Protect execute --endpoint https://localhost:3001/mcp --regex-file .\malicious-patterns.txt --tool-name searchFiles --tool-args-file .\tool-input.json
          MCP-Protect scan --endpoint https://localhost:3001/mcp --regex-file .\malicious-patterns.txt --proxy-host 127.0.0.1 --proxy-port 8080
          MCP-Protect scan --endpoint https://localhost:3001/mcp --regex-file .\malicious-patterns.txt --extra-headers-file .\extra-headers.json
          MCP-Protect scan --endpoint https://localhost:3001/mcp --regex-file .\malicious-patterns.txt --logfile mcp.log
          MCP-Protect scan --endpoint https://localhost:3001/mcp --regex-file .\malicious-patterns.txt --output-file output.json
        """;

    /// <summary>
    /// On success, options is non-null and errorMessage is empty. On failure, options is null and
    /// errorMessage holds one reason.
    /// </summary>
    public static bool TryParse(string[] args, out CliOptions? options, out string errorMessage)
    {
        options = null;
        errorMessage = string.Empty;

        // Any two arguments are read as a positional endpoint and regex file for a scan, even when
        // the first one is a command name, so "scan x" fails with "'scan' is not a valid absolute
        // URI." This check must come before the command lookup.
        if (args.Length == 2)
        {
            return TryCreateScanOptions(
                args[0],
                args[1],
                proxy: null,
                extraHeadersFilePath: null,
                logFilePath: null,
                outputFilePath: null,
                out options,
                out errorMessage);
        }

        if (args.Length == 0)
        {
            errorMessage = "A command is required.";
            return false;
        }

        // Command names are matched case-insensitively, so "SCAN" and "Scan" both select the scan
        // path.
        var command = args[0];

        if (string.Equals(command, "scan", StringComparison.OrdinalIgnoreCase))
        {
            // Flags are looked up anywhere after the command, in any order. The || short-circuits,
            // so a missing --endpoint stops the search before --regex-file is read.
            if (!TryReadNamedArgument(args[1..], "--endpoint", out var endpointValue) ||
                !TryReadNamedArgument(args[1..], "--regex-file", out var regexFilePath))
            {
                errorMessage = "The scan command requires --endpoint and --regex-file.";
                return false;
            }

            // ReadProxySettings returns null both when no proxy was asked for and when the proxy
            // flags are bad. Only a non-empty errorMessage tells these cases apart.
            var proxy = ReadProxySettings(args[1..], out errorMessage);
            if (!string.IsNullOrWhiteSpace(errorMessage))
            {
                return false;
            }

            return TryCreateScanOptions(
                endpointValue,
                regexFilePath,
                proxy,
                extraHeadersFilePath: ReadOptionalNamedArgument(args[1..], "--extra-headers-file"),
                logFilePath: ReadOptionalNamedArgument(args[1..], "--logfile"),
                outputFilePath: ReadOptionalNamedArgument(args[1..], "--output-file"),
                out options,
                out errorMessage);
        }

        if (string.Equals(command, "execute", StringComparison.OrdinalIgnoreCase))
        {
            // All four flags must be present. A flag that is present but given an empty value
            // passes here and is caught later by the blank checks.
            if (!TryReadNamedArgument(args[1..], "--endpoint", out var endpointValue) ||
                !TryReadNamedArgument(args[1..], "--regex-file", out var regexFilePath) ||
                !TryReadNamedArgument(args[1..], "--tool-name", out var toolName) ||
                !TryReadNamedArgument(args[1..], "--tool-args-file", out var toolArgsFilePath))
            {
                errorMessage = "The execute command requires --endpoint, --regex-file, --tool-name, and --tool-args-file.";
                return false;
            }

            var proxy = ReadProxySettings(args[1..], out errorMessage);
            if (!string.IsNullOrWhiteSpace(errorMessage))
            {
                return false;
            }

            return TryCreateExecuteOptions(
                endpointValue,
                regexFilePath,
                toolName,
                toolArgsFilePath,
                proxy,
                extraHeadersFilePath: ReadOptionalNamedArgument(args[1..], "--extra-headers-file"),
                logFilePath: ReadOptionalNamedArgument(args[1..], "--logfile"),
                outputFilePath: ReadOptionalNamedArgument(args[1..], "--output-file"),
                out options,
                out errorMessage);
        }

        // Reached with one argument or with three or more that do not start with a known command.
        errorMessage = $"Unknown command '{command}'.";
        return false;
    }

    private static bool TryCreateScanOptions(
        string endpointValue,
        string regexFilePath,
        ProxySettings? proxy,
        string? extraHeadersFilePath,
        string? logFilePath,
        string? outputFilePath,
        out CliOptions? options,
        out string errorMessage)
    {
        options = null;

        if (!TryValidateCommon(endpointValue, regexFilePath, out var endpoint, out errorMessage))
        {
            return false;
        }

        // The endpoint is non-null here because TryValidateCommon returned true only after
        // Uri.TryCreate produced a URI.
        options = new ScanCliOptions
        {
            Endpoint = endpoint!,
            RegexFilePath = regexFilePath,
            Proxy = proxy,
            ExtraHeadersFilePath = extraHeadersFilePath,
            LogFilePath = logFilePath,
            OutputFilePath = outputFilePath
        };
        return true;
    }

    private static bool TryCreateExecuteOptions(
        string endpointValue,
        string regexFilePath,
        string toolName,
        string toolArgsFilePath,
        ProxySettings? proxy,
        string? extraHeadersFilePath,
        string? logFilePath,
        string? outputFilePath,
        out CliOptions? options,
        out string errorMessage)
    {
        options = null;

        if (!TryValidateCommon(endpointValue, regexFilePath, out var endpoint, out errorMessage))
        {
            return false;
        }

        // The tool arguments file is checked before the tool name, so when both are blank the
        // error reported is about the arguments file.
        if (string.IsNullOrWhiteSpace(toolArgsFilePath))
        {
            errorMessage = "A tool arguments JSON file is required.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(toolName))
        {
            errorMessage = "A tool name is required.";
            return false;
        }

        options = new ExecuteCliOptions
        {
            Endpoint = endpoint!,
            RegexFilePath = regexFilePath,
            Proxy = proxy,
            ExtraHeadersFilePath = extraHeadersFilePath,
            LogFilePath = logFilePath,
            OutputFilePath = outputFilePath,
            ToolName = toolName,
            ToolArgumentsFilePath = toolArgsFilePath
        };

        return true;
    }

    /// <summary>
    /// Accepts only absolute http or https URIs and a non-blank regex path. Whether the regex file
    /// exists is not checked here.
    /// </summary>
    private static bool TryValidateCommon(
        string endpointValue,
        string regexFilePath,
        out Uri? endpoint,
        out string errorMessage)
    {
        endpoint = null;
        errorMessage = string.Empty;

        if (!Uri.TryCreate(endpointValue, UriKind.Absolute, out endpoint) || endpoint is null)
        {
            errorMessage = $"'{endpointValue}' is not a valid absolute URI.";
            return false;
        }

        if (!string.Equals(endpoint.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(endpoint.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            errorMessage = "Only HTTP and HTTPS MCP endpoints are supported.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(regexFilePath))
        {
            errorMessage = "A regex file path is required.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Searches case-insensitively for the first token equal to argumentName and returns the token
    /// after it, so a repeated flag keeps its first value.
    /// </summary>
    private static bool TryReadNamedArgument(string[] args, string argumentName, out string value)
    {
        value = string.Empty;

        // The loop stops one short of the end, so a flag given as the last token has no value and
        // counts as absent.
        for (var i = 0; i < args.Length - 1; i++)
        {
            if (!string.Equals(args[i], argumentName, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // The next token is taken as-is, even if it is another flag. For example, "--endpoint
            // --regex-file x" sets the endpoint to "--regex-file", which later fails URI
            // validation.
            value = args[i + 1];
            return true;
        }

        return false;
    }

    /// <summary>
    /// A missing flag becomes null, while a flag given an empty value becomes an empty string.
    /// </summary>
    private static string? ReadOptionalNamedArgument(string[] args, string argumentName) =>
        TryReadNamedArgument(args, argumentName, out var value)
            ? value
            : null;

    /// <summary>
    /// Host and port must be given together or not at all. The host must be non-blank and the port
    /// must be a whole number from 1 to 65535; otherwise errorMessage is set and null is returned.
    /// </summary>
    private static ProxySettings? ReadProxySettings(string[] args, out string errorMessage)
    {
        errorMessage = string.Empty;

        var hasProxyHost = TryReadNamedArgument(args, "--proxy-host", out var proxyHost);
        var hasProxyPort = TryReadNamedArgument(args, "--proxy-port", out var proxyPortValue);

        if (!hasProxyHost && !hasProxyPort)
        {
            return null;
        }

        if (!hasProxyHost || !hasProxyPort)
        {
            errorMessage = "Both --proxy-host and --proxy-port must be supplied together.";
            return null;
        }

        if (string.IsNullOrWhiteSpace(proxyHost))
        {
            errorMessage = "The proxy host cannot be empty.";
            return null;
        }

        // For example, "8080" passes, while "0", "65536" and "http" all produce the port error.
        if (!int.TryParse(proxyPortValue, out var proxyPort) || proxyPort is <= 0 or > 65535)
        {
            errorMessage = "The proxy port must be a valid port number between 1 and 65535.";
            return null;
        }

        return new ProxySettings(proxyHost, proxyPort);
    }
}

/// <summary>
/// Host is stored as given, without being resolved or validated as a hostname.
/// </summary>
internal sealed record ProxySettings(string Host, int Port);
