/*
 * Writes log lines to a size-capped file through a producer/consumer queue. Callers format an
 * entry on their own thread and put it in a bounded queue, and one background thread takes entries
 * in order, appends each to the file and flushes it. The writer, current path and running size are
 * used by that thread under _writerLock, which Flush also takes. When the tracked size reaches the
 * cap, the live file is renamed to a timestamped archive, surplus older archives are deleted, and
 * a fresh file with the base name is opened. Dispose stops intake, lets the thread drain for a
 * bounded time and closes the file.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using SpeedMonitor.Services.Interfaces;

namespace SpeedMonitor.Services
{
    public sealed class FileLogService : ILogService, IDisposable
    {
        /// <summary>
        /// 5 MiB, which is 5,242,880 bytes. The size is checked before each write, so a file can
        /// exceed the limit by the one entry that crosses it.
        /// </summary>
        private const long   MaxFileSizeBytes    = 5 * 1024 * 1024;
        private const int    MaxArchivedFiles     = 5;
        /// <summary>
        /// Once this many entries are waiting, further entries are dropped rather than blocking the
        /// caller.
        /// </summary>
        private const int    MaxQueueDepth        = 4096;
        private const string DateTimeFormat       = "yyyy-MM-dd HH:mm:ss.fff";
        /// <summary>
        /// A sortable timestamp for archive names, so sorting the names as text also sorts the
        /// archives by age.
        /// </summary>
        private const string FileDateFormat       = "yyyyMMdd_HHmmss";

        private readonly string _logDirectory;
        private readonly string _logFileBaseName;
        private readonly BlockingCollection<string> _queue;
        private readonly Thread _writerThread;
        /// <summary>
        /// Held while the writer is used, so a Flush from a caller never touches it at the same
        /// time as the background thread.
        /// </summary>
        private readonly object _writerLock = new();

        private StreamWriter? _writer;
        private string _currentLogPath;
        /// <summary>
        /// A running estimate of the live file's bytes, seeded from the existing file's length so
        /// an appended file keeps counting toward rotation.
        /// </summary>
        private long _currentFileSize;
        /// <summary>
        /// Marked volatile so that Enqueue, running on caller threads, sees the flag written by
        /// Dispose.
        /// </summary>
        private volatile bool _disposed;

        public LogLevel MinimumLevel { get; set; } = LogLevel.Info;

        /// <summary>
        /// The program's folder under %LOCALAPPDATA%; the logs go in its Logs subfolder and the
        /// history database beside them.
        /// </summary>
        public static string AppDataDirectory => Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "TalvorixSpeedMonitor");

        public FileLogService(
            string? logDirectory = null,
            string logFileBaseName = "talvorix_speedmonitor")
        {
            _logFileBaseName = logFileBaseName;
            _logDirectory    = logDirectory ?? Path.Combine(AppDataDirectory, "Logs");
            // Creates the folder if it is missing; any exception here, such as a denied path,
            // escapes the constructor.
            Directory.CreateDirectory(_logDirectory);

            _currentLogPath  = BuildLogFilePath();
            _queue           = new BlockingCollection<string>(MaxQueueDepth);
            _currentFileSize = GetExistingFileSize(_currentLogPath);

            // The writer is opened before the thread starts, so the first dequeued entry already
            // has a file to go to.
            OpenWriter();

            _writerThread = new Thread(ProcessQueue)
            {
                IsBackground = true,
                Name         = "LogWriter",
                Priority     = ThreadPriority.BelowNormal,
            };
            _writerThread.Start();
        }

        public void Debug(string message, string? source = null)
            => Enqueue(LogLevel.Debug, message, null, source);

        public void Info(string message, string? source = null)
            => Enqueue(LogLevel.Info, message, null, source);

        public void Warn(string message, string? source = null)
            => Enqueue(LogLevel.Warn, message, null, source);

        public void Error(string message, Exception? ex = null, string? source = null)
            => Enqueue(LogLevel.Error, message, ex, source);

        public void Fatal(string message, Exception? ex = null, string? source = null)
            => Enqueue(LogLevel.Fatal, message, ex, source);

        /// <summary>
        /// Waits up to 3 seconds, polling every 20 ms, for the background thread to empty the
        /// queue, then flushes the writer under the lock. If the deadline passes, entries still
        /// queued remain unwritten when this returns.
        /// </summary>
        public void Flush()
        {
            var deadline = DateTime.UtcNow.AddSeconds(3);
            while (_queue.Count > 0 && DateTime.UtcNow < deadline)
                Thread.Sleep(20);
            lock (_writerLock)
            {
                try { _writer?.Flush(); } catch { }
            }
        }

        private void Enqueue(LogLevel level, string message, Exception? ex, string? source)
        {
            // Entries below MinimumLevel are dropped before any formatting; with the default of
            // Info, Debug calls write nothing.
            if (_disposed || level < MinimumLevel) return;
            try
            {
                var entry = Format(level, message, ex, source);
                // TryAdd with no timeout returns false at once when the queue is full, so that
                // entry is lost. After Dispose has completed adding, TryAdd throws, and the catch
                // below swallows it.
                _queue.TryAdd(entry);
            }
            catch { }
        }

        /// <summary>
        /// Builds one entry shaped like "[local time with ms] [INFO ] [source] message". The level
        /// is padded to five characters, so INFO and WARN line up with DEBUG, ERROR and FATAL.
        /// </summary>
        private static string Format(LogLevel level, string message, Exception? ex, string? source)
        {
            var sb = new StringBuilder(256);
            sb.Append('[');
            sb.Append(DateTime.Now.ToString(DateTimeFormat, CultureInfo.InvariantCulture));
            sb.Append("] [");
            sb.Append(level.ToString().ToUpperInvariant().PadRight(5));
            sb.Append(']');
            if (!string.IsNullOrEmpty(source))
            {
                sb.Append(" [");
                sb.Append(source);
                sb.Append(']');
            }
            sb.Append(' ');
            sb.Append(message);

            if (ex != null)
            {
                sb.AppendLine();
                sb.Append("  Exception: ");
                sb.Append(ex.GetType().FullName);
                sb.Append(": ");
                sb.Append(ex.Message);
                if (ex.StackTrace != null)
                {
                    sb.AppendLine();
                    sb.Append("  StackTrace:");
                    sb.AppendLine();
                    sb.Append("  ");
                    // Indents every stack line by two spaces, by replacing each newline with a
                    // newline plus two spaces.
                    sb.Append(ex.StackTrace.Replace("\n", "\n  "));
                }
                var inner = ex.InnerException;
                var depth = 0;
                // depth++ < 3 lets depth 0, 1 and 2 through, so at most three inner exceptions are
                // listed, each with its type and message but no stack trace.
                while (inner != null && depth++ < 3)
                {
                    sb.AppendLine();
                    sb.Append("  Caused by: ");
                    sb.Append(inner.GetType().FullName);
                    sb.Append(": ");
                    sb.Append(inner.Message);
                    inner = inner.InnerException;
                }
            }

            return sb.ToString();
        }

        private void ProcessQueue()
        {
            // Blocks until an entry arrives, and ends only once CompleteAdding has been called and
            // the queue is empty.
            foreach (var entry in _queue.GetConsumingEnumerable())
            {
                lock (_writerLock)
                {
                    // A write error is swallowed so the thread keeps running; the entry being
                    // written is lost.
                    try { WriteEntry(entry); }
                    catch { }
                }
            }
            try { _writer?.Flush(); } catch { }
        }

        private void WriteEntry(string entry)
        {
            if (_currentFileSize >= MaxFileSizeBytes)
                RotateLog();

            if (_writer == null) return;

            _writer.WriteLine(entry);
            // Adds the entry's UTF-8 byte count plus 2 for the line break, so a 100-byte entry
            // adds 102 to the estimate.
            _currentFileSize += Encoding.UTF8.GetByteCount(entry) + 2;
            // Flushing after every entry keeps the file on disk current with what has been
            // written, at the cost of one flush per line.
            _writer.Flush();
        }

        private void RotateLog()
        {
            try
            {
                // The writer is closed before the rename because its open stream holds the file.
                _writer?.Flush();
                _writer?.Dispose();
                _writer = null;

                var timestamp    = DateTime.Now.ToString(FileDateFormat, CultureInfo.InvariantCulture);
                var archiveName  = $"{_logFileBaseName}_{timestamp}.log";
                var archivePath  = Path.Combine(_logDirectory, archiveName);

                if (File.Exists(_currentLogPath))
                    File.Move(_currentLogPath, archivePath, overwrite: true);

                PruneOldArchives();

                // Rebuilds the same base-name path, so the live file keeps a fixed name and only
                // the archives carry timestamps.
                _currentLogPath  = BuildLogFilePath();
                _currentFileSize = 0;
                OpenWriter();
            }
            catch
            {
                // A failed rename keeps writing to the current file; the next entry tries the
                // rotation again.
                if (_writer == null) OpenWriter();
            }
        }

        private void PruneOldArchives()
        {
            try
            {
                // Matches the base name followed by an underscore, which the live file's name
                // lacks, so only archives are counted.
                var archives = Directory.GetFiles(
                    _logDirectory,
                    $"{_logFileBaseName}_*.log");

                if (archives.Length <= MaxArchivedFiles) return;

                // An ordinal sort puts the oldest timestamps first, so deleting from the front
                // keeps the newest five; with eight archives, for example, the first three are
                // deleted.
                Array.Sort(archives, StringComparer.OrdinalIgnoreCase);

                var toDelete = archives.Length - MaxArchivedFiles;
                for (var i = 0; i < toDelete; i++)
                    File.Delete(archives[i]);
            }
            catch { }
        }

        private void OpenWriter()
        {
            try
            {
                // Append starts writing at the file's end, and FileShare.Read lets other programs
                // read the log while it is open.
                var stream = new FileStream(
                    _currentLogPath,
                    FileMode.Append,
                    FileAccess.Write,
                    FileShare.Read,
                    4096,
                    useAsync: false);
                _writer = new StreamWriter(stream, Encoding.UTF8) { AutoFlush = false };
            }
            catch
            {
                // With no writer, WriteEntry drops entries until a rotation opens a new one.
                _writer = null;
            }
        }

        private string BuildLogFilePath()
            => Path.Combine(_logDirectory, $"{_logFileBaseName}.log");

        private static long GetExistingFileSize(string path)
        {
            // A missing file makes FileInfo.Length throw, which gives 0 for a fresh log.
            try { return new FileInfo(path).Length; }
            catch { return 0L; }
        }

        public void Dispose()
        {
            if (_disposed) return;
            // Set before CompleteAdding so that Enqueue stops adding; a second Dispose call
            // returns at once.
            _disposed = true;

            _queue.CompleteAdding();
            // Waits at most 5 seconds for the queue to drain; entries still waiting after that may
            // not be written.
            _writerThread.Join(TimeSpan.FromSeconds(5));
            _writer?.Flush();
            _writer?.Dispose();
            _writer = null;
            _queue.Dispose();
        }
    }
}
