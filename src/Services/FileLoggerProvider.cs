/*
 * Writes log messages for Microsoft.Extensions.Logging into one text file per UTC day and reads
 * them back by time range. Each category gets a cached logger that builds a line from a bracketed
 * UTC timestamp, the level, the category and the message, then hands it to the provider. The
 * provider appends lines under one lock and opens a new file when the UTC date changes.
 * ReadLinesInRange scans the daily files covering the range and keeps lines whose leading
 * timestamp falls inside it.
 */
using System.Collections.Concurrent;
using System.Text;
using Microsoft.Extensions.Logging;

namespace EvdeLia.Services;

public sealed class FileLoggerProvider : ILoggerProvider
{
    private readonly string _logDirectory;
    /// <summary>
    /// Holds one logger per category name, and all of them share this provider's single writer.
    /// </summary>
    private readonly ConcurrentDictionary<string, FileLogger> _loggers = new();
    private readonly object _writeLock = new();
    private StreamWriter? _writer;
    private string? _currentLogDate;

    public FileLoggerProvider(string logDirectory)
    {
        _logDirectory = logDirectory;
        Directory.CreateDirectory(_logDirectory);
    }

    public ILogger CreateLogger(string categoryName)
    {
        return _loggers.GetOrAdd(categoryName, name => new FileLogger(name, this));
    }

    internal void WriteLine(string line)
    {
        lock (_writeLock)
        {
            // The UTC date picks the file, so the first write after midnight UTC closes the old
            // writer and starts the new day's file.
            var dateUtc = DateTime.UtcNow.ToString("yyyy-MM-dd");
            if (_writer is null || _currentLogDate != dateUtc)
            {
                _writer?.Dispose();
                var filePath = Path.Combine(_logDirectory, $"ahap-{dateUtc}.log");
                // Append mode keeps earlier lines from the same day, FileShare.Read lets
                // ReadLinesInRange open the file during writes, and AutoFlush makes each line
                // readable at once.
                _writer = new StreamWriter(
                    new FileStream(filePath, FileMode.Append, FileAccess.Write, FileShare.Read),
                    Encoding.UTF8)
                { AutoFlush = true };
                _currentLogDate = dateUtc;
            }

            _writer.WriteLine(line);
        }
    }

    public List<string> ReadLinesInRange(DateTime fromUtc, DateTime toUtc)
    {
        var result = new List<string>();
        if (!Directory.Exists(_logDirectory)) return result;

        // Walks whole calendar days from the start date to the end date inclusive, so a range
        // inside one day reads a single file.
        for (var day = fromUtc.Date; day <= toUtc.Date; day = day.AddDays(1))
        {
            var filePath = Path.Combine(_logDirectory, $"ahap-{day:yyyy-MM-dd}.log");
            if (!File.Exists(filePath)) continue;

            IEnumerable<string> lines;
            // A file that cannot be read is skipped rather than failing the whole query.
            try
            {
                using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var reader = new StreamReader(stream);
                lines = reader.ReadToEnd().Split('\n');
            }
            catch { continue; }

            foreach (var line in lines)
            {
                // Lines shorter than 20 characters or not starting with '[', such as the
                // continuation lines of appended exception text, are never returned.
                if (line.Length < 20 || line[0] != '[') continue;
                var closeBracket = line.IndexOf(']');
                if (closeBracket < 1) continue;
                // AssumeUniversal with AdjustToUniversal parses the timestamp written by Log as
                // UTC, so it compares correctly with the bounds.
                if (DateTime.TryParse(line.Substring(1, closeBracket - 1),
                        null,
                        System.Globalization.DateTimeStyles.AdjustToUniversal |
                        System.Globalization.DateTimeStyles.AssumeUniversal,
                        out var ts) &&
                    ts >= fromUtc &&
                    ts <= toUtc)
                {
                    // Splitting on '\n' leaves the '\r' of Windows line endings, which is trimmed
                    // here.
                    result.Add(line.TrimEnd('\r'));
                }
            }
        }

        return result;
    }

    public void Dispose()
    {
        lock (_writeLock)
        {
            // Taken under the lock so a write in progress cannot use a writer that has already
            // been disposed; nulled so a later write opens the file again instead of using it.
            _writer?.Dispose();
            _writer = null;
        }
        _loggers.Clear();
    }

    private sealed class FileLogger : ILogger
    {
        private readonly string _category;
        private readonly FileLoggerProvider _provider;

        public FileLogger(string category, FileLoggerProvider provider)
        {
            _category = category;
            _provider = provider;
        }

        public IDisposable? BeginScope<TState>(TState state) => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            // Every level except None is written.
            if (!IsEnabled(logLevel)) return;

            var message = formatter(state, exception);
            var line = $"[{DateTime.UtcNow:yyyy-MM-ddTHH:mm:ss.fffZ}] [{logLevel}] [{_category}] {message}";
            if (exception is not null)
                line += Environment.NewLine + exception;

            _provider.WriteLine(line);
        }
    }
}
