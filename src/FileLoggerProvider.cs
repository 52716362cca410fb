using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Microsoft.Extensions.Logging;

namespace Quabetro.Hardware.Services;

/// <summary>
/// Writes log lines to a file. One writer thread behind a bounded queue — never lets log I/O slow
/// a request.
/// </summary>
public sealed class FileLoggerProvider : ILoggerProvider
{
    /// <summary>
    /// Checked only by Roll at construction; the file grows unbounded while the process runs and
    /// keeps one previous generation as .1.
    /// </summary>
    const long MaxBytes = 4 * 1024 * 1024; // one roll-over, at startup only

    readonly string _path;
    /// <summary>
    /// Bounded at 4096 lines; Enqueue uses TryAdd, so lines are dropped rather than blocking the
    /// caller when the writer falls behind.
    /// </summary>
    readonly BlockingCollection<string> _queue = new(4096);
    readonly Thread _writer;
    readonly LogLevel _minimum;

    public FileLoggerProvider(string dataDir, LogLevel minimum = LogLevel.Information)
    {
        _minimum = minimum;
        string dir = Path.Combine(dataDir, "logs");
        Directory.CreateDirectory(dir);
        _path = Path.Combine(dir, "hardware.log");
        // Rolling happens before the writer thread starts, so no append can race the move.
        Roll();
        _writer = new Thread(Drain) { IsBackground = true, Name = "hardware-log" };
        _writer.Start();
    }

    /// <summary>The file currently being written.</summary>
    public string FilePath => _path;

    /// <summary>The last <paramref name="maxLines"/> lines of the log, oldest first.</summary>
    public IReadOnlyList<string> Tail(int maxLines)
    {
        try
        {
            using var file = new FileStream(_path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            // Only the last 512 KiB is read, so requesting more lines than fit returns fewer.
            long start = Math.Max(0, file.Length - TailBytes);
            file.Seek(start, SeekOrigin.Begin);
            using var reader = new StreamReader(file, Encoding.UTF8);
            var lines = reader.ReadToEnd().Split('\n').Select(line => line.TrimEnd('\r')).ToList();
            if (start > 0 && lines.Count > 0) lines.RemoveAt(0); // the first may be cut mid-line
            // Drops the empty element left after the final newline.
            if (lines.Count > 0 && lines[^1].Length == 0) lines.RemoveAt(lines.Count - 1);
            return lines.Count <= maxLines ? lines : lines.GetRange(lines.Count - maxLines, maxLines);
        }
        catch { return Array.Empty<string>(); }
    }

    /// <summary>Bounds the tail read.</summary>
    const int TailBytes = 512 * 1024;

    public ILogger CreateLogger(string categoryName) => new Writer(this, categoryName);

    public void Dispose()
    {
        _queue.CompleteAdding();
        // Waits at most two seconds; lines still queued after that are lost when the process
        // exits.
        _writer.Join(TimeSpan.FromSeconds(2));
    }

    void Roll()
    {
        try
        {
            var current = new FileInfo(_path);
            if (!current.Exists || current.Length < MaxBytes) return;
            string previous = _path + ".1";
            if (File.Exists(previous)) File.Delete(previous);
            File.Move(_path, previous);
        }
        catch { /* a log that cannot roll still gets appended to */ }
    }

    /// <summary>
    /// After Dispose has completed adding, TryAdd throws instead of returning false; late log calls are
    /// silently discarded.
    /// </summary>
    void Enqueue(string line)
    {
        try { _queue.TryAdd(line); }
        catch (InvalidOperationException) { }
    }

    void Drain()
    {
        foreach (var line in _queue.GetConsumingEnumerable())
        {
            // Each line reopens the file, so a reader never finds it held open exclusively.
            try { File.AppendAllText(_path, line, Encoding.UTF8); }
            catch { /* never fail the request over a log line */ }
        }
    }

    sealed class Writer : ILogger
    {
        readonly FileLoggerProvider _owner;
        readonly string _category;

        public Writer(FileLoggerProvider owner, string category) { _owner = owner; _category = category; }

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => logLevel >= _owner._minimum;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state,
                                Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;
            var sb = new StringBuilder();
            // Local time, no offset: entries around a clock change may appear out of order.
            sb.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            sb.Append(" [").Append(Short(logLevel)).Append("] ");
            sb.Append(_category).Append(" · ");
            sb.Append(formatter(state, exception));
            sb.AppendLine();
            // The exception text follows on its own lines, so one entry can span several lines in
            // Tail output.
            if (exception != null) sb.AppendLine(exception.ToString());
            _owner.Enqueue(sb.ToString());
        }

        static string Short(LogLevel level) => level switch
        {
            LogLevel.Trace => "trc",
            LogLevel.Debug => "dbg",
            LogLevel.Information => "inf",
            LogLevel.Warning => "AVT",
            LogLevel.Error => "ERR",
            LogLevel.Critical => "CRI",
            _ => "???",
        };
    }
}
