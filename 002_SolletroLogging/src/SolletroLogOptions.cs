/*
 * Mutable settings for the log manager, defaulting to an empty name and path, Normal file level
 * and Trace mirroring on.
 */
namespace Solletro.Logging
{
    public sealed class SolletroLogOptions
    {
        public SolletroLogOptions()
        {
            ApplicationName = string.Empty;
            LogFilePath = string.Empty;
            FileOutputLevel = SolletroLogLevel.Normal;
            WriteToSystemTrace = true;
        }

        public string ApplicationName { get; set; }
        public string LogFilePath { get; set; }
        public SolletroLogLevel FileOutputLevel { get; set; }
        public bool WriteToSystemTrace { get; set; }

        /// <summary>
        /// Copies every property into a new instance, so the copy and the original can change
        /// independently.
        /// </summary>
        internal SolletroLogOptions Clone()
        {
            return new SolletroLogOptions
            {
                ApplicationName = ApplicationName,
                LogFilePath = LogFilePath,
                FileOutputLevel = FileOutputLevel,
                WriteToSystemTrace = WriteToSystemTrace
            };
        }
    }
}
