/*
 * Logger that discards everything, for code that needs an ISolletroLogger when no log file is set
 * up; only the shared Instance exists because the constructor is private.
 */
using System;

namespace Solletro.Logging
{
    public sealed class NullSolletroLogger : ISolletroLogger
    {
        public static readonly NullSolletroLogger Instance = new NullSolletroLogger();

        private NullSolletroLogger()
        {
        }

        public bool IsInitialized
        {
            get { return false; }
        }

        public string ActiveLogFilePath
        {
            get { return string.Empty; }
        }

        public SolletroLogLevel ActiveFileOutputLevel
        {
            get { return SolletroLogLevel.Normal; }
        }

        public void UpdateFileOutputLevel(SolletroLogLevel outputLevel)
        {
        }

        public bool IsEnabled(SolletroLogLevel level)
        {
            // Reports every level as disabled, so callers that test IsEnabled before building
            // costly messages skip that work.
            return false;
        }

        public void Normal(string message)
        {
        }

        public void Info(string message)
        {
        }

        public void Debug(string message)
        {
        }

        public void Error(string message)
        {
        }

        public void Error(Exception exception, string message)
        {
        }
    }
}
