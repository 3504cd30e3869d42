/*
 * Contract for a leveled logger: callers check whether a level is enabled, read the active file
 * path and level, change that level, and log messages or exceptions.
 */
using System;

namespace Solletro.Logging
{
    public interface ISolletroLogger
    {
        bool IsInitialized { get; }
        string ActiveLogFilePath { get; }
        SolletroLogLevel ActiveFileOutputLevel { get; }
        void UpdateFileOutputLevel(SolletroLogLevel outputLevel);
        bool IsEnabled(SolletroLogLevel level);
        void Normal(string message);
        void Info(string message);
        void Debug(string message);
        void Error(string message);
        void Error(Exception exception, string message);
    }
}
