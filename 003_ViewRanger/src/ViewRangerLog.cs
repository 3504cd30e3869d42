using Solletro.Logging;
using System;

namespace ViewRanger
{
    /// <summary>
    /// Provides static, lock-protected access to the Solletro logger used by ViewRanger.
    /// </summary>
    internal static class ViewRangerLog
    {
        private static readonly object SyncRoot = new object();
        private static ISolletroLogger _logger = NullSolletroLogger.Instance;

        public static ISolletroLogger Current
        {
            get
            {
                lock (SyncRoot)
                {
                    return _logger ?? NullSolletroLogger.Instance;
                }
            }
        }

        public static bool IsInitialized => Current.IsInitialized;

        /// <summary>
        /// Replaces the active logger. Disposes the previous one if it implements <see cref="IDisposable"/>.
        /// </summary>
        public static void Initialize(SolletroLogOptions options)
        {
            if (options == null)
                throw new ArgumentNullException(nameof(options));

            SolletroLogManager newLogger = new SolletroLogManager(options);

            lock (SyncRoot)
            {
                ISolletroLogger previous = _logger;
                _logger = newLogger;

                if (previous is IDisposable disposable && !ReferenceEquals(previous, NullSolletroLogger.Instance))
                {
                    try { disposable.Dispose(); }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Shuts down the active logger and replaces it with a no-op logger.
        /// </summary>
        public static void Shutdown()
        {
            lock (SyncRoot)
            {
                ISolletroLogger previous = _logger;
                _logger = NullSolletroLogger.Instance;

                if (previous is IDisposable disposable)
                {
                    try { disposable.Dispose(); }
                    catch { }
                }
            }
        }

        #region Log methods

        /// <summary>Logs a <see cref="SolletroLogLevel.Normal"/> message.</summary>
        public static void Normal(string message) => Current.Normal(message);

        /// <summary>Logs an <see cref="SolletroLogLevel.Info"/> message.</summary>
        public static void Info(string message) => Current.Info(message);

        /// <summary>Logs a <see cref="SolletroLogLevel.Debug"/> message.</summary>
        public static void Debug(string message) => Current.Debug(message);

        /// <summary>Logs an <see cref="SolletroLogLevel.Error"/> message.</summary>
        public static void Error(string message) => Current.Error(message);

        /// <summary>Logs an <see cref="SolletroLogLevel.Error"/> message with an associated exception.</summary>
        public static void Error(Exception exception, string message) => Current.Error(exception, message);

        /// <summary>Changes the minimum log level written to the log file at runtime.</summary>
        public static void UpdateFileOutputLevel(SolletroLogLevel outputLevel) => Current.UpdateFileOutputLevel(outputLevel);

        /// <summary>Returns <c>true</c> if messages at <paramref name="level"/> would be written.</summary>
        public static bool IsEnabled(SolletroLogLevel level) => Current.IsEnabled(level);

        #endregion
    }
}
