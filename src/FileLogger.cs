/*
 * Writes timestamped log sections to a file in the current working directory. The file is emptied
 * once when the logger is created and appended to on every LogSection call.
 */
using System.Text;

namespace McpToolInspector.Cli;

internal sealed class FileLogger : IDisposable
{
    private readonly string _filePath;
    private readonly object _syncLock = new();

    public FileLogger(string fileName)
    {
        // Any directory part is stripped, so "logs/mcp.log" is written as "mcp.log" in the current
        // directory. A name ending in a separator leaves nothing and is rejected.
        var safeFileName = Path.GetFileName(fileName);

        if (string.IsNullOrWhiteSpace(safeFileName))
        {
            throw new InvalidOperationException("The logfile name must be a valid file name.");
        }

        _filePath = Path.Combine(Environment.CurrentDirectory, safeFileName);
        // Creating the logger overwrites any earlier log file with the same name.
        File.WriteAllText(_filePath, string.Empty, Encoding.UTF8);
    }

    public string FilePath => _filePath;

    public void LogSection(string title, string message)
    {
        // The lock keeps sections from concurrent callers whole rather than interleaved. The file
        // is opened and closed on each append, so no handle stays open between calls.
        lock (_syncLock)
        {
            File.AppendAllText(
                _filePath,
                $"[{DateTimeOffset.Now:O}] {title}{Environment.NewLine}{message}{Environment.NewLine}{Environment.NewLine}",
                Encoding.UTF8);
        }
    }

    public void Dispose()
    {
    }
}
