/*
 * Writes leveled log lines to one append-mode file and, optionally, to System.Diagnostics.Trace.
 * The constructor validates the options, opens the file and keeps a private copy of the settings;
 * every logging method funnels into Write, which filters by the configured file level, formats a
 * pipe-separated line and writes it. One lock object guards all mutable state, and the line is
 * built outside the lock, which is taken again only for the write itself. After Dispose the writer
 * is closed and logging calls return without output.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Solletro.Logging
{
    public sealed class SolletroLogManager : ISolletroLogger, IDisposable
    {
        /// <summary>
        /// Guards the writer, options and flags; every read or change of them takes this lock.
        /// </summary>
        private readonly object _syncRoot = new object();
        private StreamWriter _writer;
        private SolletroLogOptions _options;
        private bool _isInitialized;
        private bool _isDisposed;

        public SolletroLogManager(SolletroLogOptions options)
        {
            if (options == null)
            {
                throw new ArgumentNullException("options");
            }

            if (string.IsNullOrWhiteSpace(options.ApplicationName))
            {
                throw new ArgumentException("ApplicationName must be provided.", "options");
            }

            if (string.IsNullOrWhiteSpace(options.LogFilePath))
            {
                throw new ArgumentException("LogFilePath must be provided.", "options");
            }

            // Relative paths resolve against the process's current directory, and this full path
            // is what ActiveLogFilePath later reports.
            string logFilePath = Path.GetFullPath(options.LogFilePath);
            string logDirectory = Path.GetDirectoryName(logFilePath);

            if (string.IsNullOrWhiteSpace(logDirectory))
            {
                throw new InvalidOperationException("The provided log file path does not contain a valid directory.");
            }

            Directory.CreateDirectory(logDirectory);

            // Append keeps earlier content and creates the file if absent; FileShare.ReadWrite
            // lets other processes open the same file while this one holds it.
            FileStream fileStream = new FileStream(
                logFilePath,
                FileMode.Append,
                FileAccess.Write,
                FileShare.ReadWrite);

            // AutoFlush pushes each WriteLine through to the file stream immediately instead of
            // waiting for Dispose.
            StreamWriter writer = new StreamWriter(fileStream, Encoding.UTF8)
            {
                AutoFlush = true
            };

            lock (_syncRoot)
            {
                _writer = writer;
                // A clone is stored so later changes to the caller's options object do not alter
                // this logger.
                _options = options.Clone();
                _options.LogFilePath = logFilePath;
                _isInitialized = true;
            }

            // Goes through the normal level filter, so nothing is written here when
            // FileOutputLevel is Error.
            Normal("Solletro Log Manager initialized.");
        }

        public bool IsInitialized
        {
            get
            {
                lock (_syncRoot)
                {
                    return _isInitialized && !_isDisposed;
                }
            }
        }

        public string ActiveLogFilePath
        {
            get
            {
                lock (_syncRoot)
                {
                    return _options == null ? string.Empty : _options.LogFilePath;
                }
            }
        }

        public SolletroLogLevel ActiveFileOutputLevel
        {
            get
            {
                lock (_syncRoot)
                {
                    return _options == null ? SolletroLogLevel.Normal : _options.FileOutputLevel;
                }
            }
        }

        public void UpdateFileOutputLevel(SolletroLogLevel outputLevel)
        {
            lock (_syncRoot)
            {
                if (_options == null || _isDisposed)
                {
                    return;
                }

                _options.FileOutputLevel = outputLevel;
            }

            // The announcement is itself a Normal message, so switching to Error leaves no record
            // of the change.
            Normal("Solletro Log Manager file output level updated to " + outputLevel + ".");
        }

        public bool IsEnabled(SolletroLogLevel level)
        {
            lock (_syncRoot)
            {
                // Uses the same rule as Write, so true means a message at that level would be
                // written.
                if (!_isInitialized || _isDisposed || _options == null)
                {
                    return false;
                }

                return ShouldWriteLevel(level, _options.FileOutputLevel);
            }
        }

        public void Normal(string message)
        {
            Write(SolletroLogLevel.Normal, message, null);
        }

        public void Info(string message)
        {
            Write(SolletroLogLevel.Info, message, null);
        }

        public void Debug(string message)
        {
            Write(SolletroLogLevel.Debug, message, null);
        }

        public void Error(string message)
        {
            Write(SolletroLogLevel.Error, message, null);
        }

        public void Error(Exception exception, string message)
        {
            Write(SolletroLogLevel.Error, message, exception);
        }

        /// <summary>
        /// A second call returns at once; exceptions from closing the writer are swallowed, and
        /// afterwards the properties report an empty path and Normal level.
        /// </summary>
        public void Dispose()
        {
            lock (_syncRoot)
            {
                if (_isDisposed)
                {
                    return;
                }

                if (_writer != null)
                {
                    try
                    {
                        _writer.Dispose();
                    }
                    catch
                    {
                    }
                }

                _writer = null;
                _options = null;
                _isInitialized = false;
                _isDisposed = true;
            }
        }

        private void Write(SolletroLogLevel messageLevel, string message, Exception exception)
        {
            StreamWriter writerToUse;
            SolletroLogOptions optionsToUse;

            lock (_syncRoot)
            {
                // First lock: drop the message if the logger is unusable or the level is filtered
                // out, otherwise take the writer and an options snapshot.
                if (!_isInitialized || _isDisposed || _writer == null || _options == null)
                {
                    return;
                }

                if (!ShouldWriteLevel(messageLevel, _options.FileOutputLevel))
                {
                    return;
                }

                writerToUse = _writer;
                optionsToUse = _options.Clone();
            }

            // Null, empty or whitespace-only messages become an empty string, so the line still
            // ends with its message field.
            string safeMessage = string.IsNullOrWhiteSpace(message) ? string.Empty : message;
            string legacyLevel = MapToLegacyLevelName(messageLevel);
            string upperLevelName = messageLevel.ToString().ToUpperInvariant();
            // Local time with four fractional-second digits, then both level names and the
            // message, e.g. Normal("started") gives <timestamp>|NORMAL|INFO|started.
            string logLine =
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.ffff") +
                "|" +
                upperLevelName +
                "|" +
                legacyLevel +
                "|" +
                safeMessage;

            if (exception != null)
            {
                // The exception's ToString, with type, message and stack trace, is appended as one
                // more field and may span several lines.
                logLine =
                    logLine +
                    "|" +
                    exception.ToString();
            }

            try
            {
                // Second lock: Dispose may have run since the first one, so the write happens only
                // if the same writer is still current and not disposed.
                lock (_syncRoot)
                {
                    if (_writer == writerToUse && !_isDisposed)
                    {
                        writerToUse.WriteLine(logLine);
                    }
                }
            }
            catch
            {
            }

            if (optionsToUse.WriteToSystemTrace)
            {
                string traceLine =
                    "[" +
                    optionsToUse.ApplicationName +
                    "] [" +
                    messageLevel +
                    "] " +
                    safeMessage;

                if (exception == null)
                {
                    Trace.WriteLine(traceLine);
                }
                else
                {
                    Trace.WriteLine(traceLine + Environment.NewLine + exception);
                }
            }
        }

        /// <summary>
        /// Decides by the configured level, not numeric order: Error passes only errors, Normal
        /// adds Normal, Info adds Info, Debug passes all; e.g. configured Info with a Debug message
        /// returns false.
        /// </summary>
        private static bool ShouldWriteLevel(
            SolletroLogLevel messageLevel,
            SolletroLogLevel configuredOutputLevel)
        {
            switch (configuredOutputLevel)
            {
                case SolletroLogLevel.Error:
                    return messageLevel == SolletroLogLevel.Error;

                case SolletroLogLevel.Normal:
                    return
                        messageLevel == SolletroLogLevel.Normal ||
                        messageLevel == SolletroLogLevel.Error;

                case SolletroLogLevel.Info:
                    return
                        messageLevel == SolletroLogLevel.Normal ||
                        messageLevel == SolletroLogLevel.Info ||
                        messageLevel == SolletroLogLevel.Error;

                case SolletroLogLevel.Debug:
                    return true;

                // Values outside the enum, such as a cast integer, fall back to errors only.
                default:
                    return messageLevel == SolletroLogLevel.Error;
            }
        }

        /// <summary>
        /// Gives the second level field; Normal and unknown values share INFO with Info, so only
        /// the first field tells them apart.
        /// </summary>
        private static string MapToLegacyLevelName(SolletroLogLevel messageLevel)
        {
            switch (messageLevel)
            {
                case SolletroLogLevel.Debug:
                    return "DEBUG";

                case SolletroLogLevel.Info:
                    return "INFO";

                case SolletroLogLevel.Normal:
                    return "INFO";

                case SolletroLogLevel.Error:
                    return "ERROR";

                default:
                    return "INFO";
            }
        }
    }
}
