/*
 * Tests SolletroLogManager by writing one message at each of four levels into a fresh file and
 * reading the lines back once the manager is disposed. The tests cover the line format, the level
 * filter, changing that filter while running, silence after Dispose, and the options the
 * constructor refuses.
 */
using System;
using System.IO;
using System.Linq;
using Solletro.Logging;
using Xunit;

namespace ViewRanger.Tests
{
    public class LoggingTests
    {
        /// <summary>
        /// The between callback runs before the four messages, so it can change the filter first.
        /// The file is read only after the using block has disposed the manager.
        /// </summary>
        private static string[] WriteEachLevel(SolletroLogLevel configured, Action<SolletroLogManager> between = null)
        {
            string path = Path.Combine(TestSupport.NewTempDirectory(), "app.log");
            using (SolletroLogManager log = new SolletroLogManager(new SolletroLogOptions
            {
                ApplicationName = "Tests",
                LogFilePath = path,
                FileOutputLevel = configured,
                WriteToSystemTrace = false
            }))
            {
                between?.Invoke(log);
                log.Error("e-message");
                log.Normal("n-message");
                log.Info("i-message");
                log.Debug("d-message");
            }

            return File.ReadAllLines(path);
        }

        [Fact]
        public void MessageLandsInTheFileInTheManagersLineFormat()
        {
            string[] lines = WriteEachLevel(SolletroLogLevel.Normal);

            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{4}\|NORMAL\|INFO\|Solletro Log Manager initialized\.$", lines[0]);
            Assert.EndsWith("|ERROR|ERROR|e-message", lines[1]);
            Assert.EndsWith("|NORMAL|INFO|n-message", lines[2]);
        }

        [Theory]
        [InlineData(SolletroLogLevel.Error, "e")]
        [InlineData(SolletroLogLevel.Normal, "en")]
        [InlineData(SolletroLogLevel.Info, "eni")]
        [InlineData(SolletroLogLevel.Debug, "enid")]
        public void LevelFilterWritesOnlyTheConfiguredLevels(SolletroLogLevel configured, string expected)
        {
            // Takes the first letter of each test message's last field. The filter is cumulative:
            // Info, for example, writes error, normal and info, giving "eni".
            string written = string.Concat(WriteEachLevel(configured)
                .Where(line => line.EndsWith("-message"))
                .Select(line => line.Split('|').Last()[0]));

            Assert.Equal(expected, written);
        }

        [Fact]
        public void UpdateFileOutputLevelChangesTheFilterAndIsEnabledAgrees()
        {
            // Each flag starts opposite to its expected value, so the asserts fail unless the
            // callback actually ran.
            bool debugBefore = true, debugAfter = false, infoAfter = true;
            string[] lines = WriteEachLevel(SolletroLogLevel.Error, log =>
            {
                debugBefore = log.IsEnabled(SolletroLogLevel.Debug);
                log.UpdateFileOutputLevel(SolletroLogLevel.Debug);
                debugAfter = log.IsEnabled(SolletroLogLevel.Debug);
                infoAfter = log.IsEnabled(SolletroLogLevel.Info);
            });

            Assert.False(debugBefore);
            Assert.True(debugAfter && infoAfter);
            Assert.Contains(lines, line => line.EndsWith("|d-message"));
        }

        [Fact]
        public void NothingIsWrittenAfterDispose()
        {
            string path = Path.Combine(TestSupport.NewTempDirectory(), "app.log");
            SolletroLogManager log = new SolletroLogManager(new SolletroLogOptions { ApplicationName = "Tests", LogFilePath = path });
            log.Dispose();
            // Logging after Dispose must be dropped without throwing.
            log.Error("after dispose");

            Assert.False(log.IsInitialized);
            Assert.False(log.IsEnabled(SolletroLogLevel.Error));
            Assert.DoesNotContain("after dispose", File.ReadAllText(path));
        }

        [Theory]
        [InlineData("", "x.log")]
        [InlineData("Tests", " ")]
        public void ConstructorRefusesAMissingNameOrPath(string applicationName, string logFilePath)
        {
            Assert.Throws<ArgumentException>(() => new SolletroLogManager(
                new SolletroLogOptions { ApplicationName = applicationName, LogFilePath = logFilePath }));
        }
    }
}
