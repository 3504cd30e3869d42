using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Solletro.Licensing;
using ViewRanger.Commands;
using ViewRanger.Licensing;
using ViewRanger.UI;
using Xunit;

namespace ViewRanger.Tests
{
    public class AddInTests
    {
        private readonly string _appData = TestSupport.AppData;

        [Fact]
        public void StartupLogsToLocalAppDataKeepingFiveFilesAndInitialisesLicensing()
        {
            string logs = Path.Combine(_appData, "Solletro", "ViewRanger", "logs");
            Directory.CreateDirectory(logs);
            // Six older logs, dated one to six days back, plus the one startup writes make seven
            // files. The expected count of five shows that startup removes two, and the Contains
            // check below shows the new log is kept.
            for (int index = 0; index < 6; index++)
            {
                string old = Path.Combine(logs, "ViewRanger_old" + index + ".log");
                File.WriteAllText(old, "old");
                // Distinct ages give the files a definite oldest-to-newest order.
                File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-1 - index));
            }

            try
            {
                new ViewRanger().OnStartup(new UIControlledApplication());
            }
            catch (TypeLoadException)
            {
                // The ribbon's icons are WPF images, which Mono can't load; all before them has run.
            }

            string[] files = Directory.GetFiles(logs, "ViewRanger_*.log");
            Assert.Equal(5, files.Length);
            Assert.Contains("[ViewRanger] Logging initialised.", string.Join("\n", files.Select(ReadShared)));
            // Startup must have initialised licensing. With no activation done, the manager
            // reports free rather than Pro.
            Assert.True(ViewRangerLicenseService.IsInitialized);
            Assert.False(ViewRangerLicenseService.LicenseManager.IsPro);
        }

        [Fact]
        public void ShutdownSavesTheLanguageAndKeepsTheStoredWindowBounds()
        {
            // These bounds are written before shutdown, so the load below can tell whether
            // shutdown kept them while it saved the language.
            new ViewRangerSettingsStorage { WindowLeft = 10, WindowTop = 20, WindowWidth = 900, WindowHeight = 620 }.Save(_appData);
            TextLibrary.SelectedLanguage = ViewRangerLanguage.ITALIAN;

            Result result = new ViewRanger().OnShutdown(new UIControlledApplication());

            ViewRangerSettingsStorage stored = new ViewRangerSettingsStorage();
            stored.Load(_appData);
            // The static language is reset before asserting, so a failed assert cannot leave
            // Italian active for later tests.
            TextLibrary.SelectedLanguage = ViewRangerLanguage.ENGLISH;
            Assert.Equal(Result.Succeeded, result);
            Assert.Equal(ViewRangerLanguage.ITALIAN, stored.SavedLanguage);
            Assert.Equal(new double?[] { 10, 20, 900, 620 }, new[] { stored.WindowLeft, stored.WindowTop, stored.WindowWidth, stored.WindowHeight });
        }

        [Fact]
        public void SettingsRoundTripAndFallBackToDefaults()
        {
            string root = TestSupport.NewTempDirectory();
            // A negative, fractional left and a zero top check that values are stored exactly as
            // given, and that a zero still counts towards HasWindowBounds.
            new ViewRangerSettingsStorage { SavedLanguage = ViewRangerLanguage.JAPANESE, WindowLeft = -5.5, WindowTop = 0, WindowWidth = 700, WindowHeight = 500 }.Save(root);
            ViewRangerSettingsStorage loaded = new ViewRangerSettingsStorage();
            loaded.Load(root);
            ViewRangerSettingsStorage missing = new ViewRangerSettingsStorage();
            missing.Load(TestSupport.NewTempDirectory());
            // Truncated XML at the path Save used. Loading it must fall back to English with no
            // bounds instead of throwing.
            File.WriteAllText(Path.Combine(root, "Solletro", "ViewRanger", "settings.xml"), "<ViewRangerSettings><SavedLanguage>");
            ViewRangerSettingsStorage broken = new ViewRangerSettingsStorage();
            broken.Load(root);

            Assert.Equal(ViewRangerLanguage.JAPANESE, loaded.SavedLanguage);
            Assert.Equal(-5.5, loaded.WindowLeft);
            Assert.True(loaded.HasWindowBounds);
            Assert.Equal(ViewRangerLanguage.ENGLISH, missing.SavedLanguage);
            Assert.False(missing.HasWindowBounds);
            Assert.Equal(ViewRangerLanguage.ENGLISH, broken.SavedLanguage);
            Assert.False(broken.HasWindowBounds);
        }

        [Fact]
        public void LicenseServiceCreatesAFreeManagerAndSkipsNullOptions()
        {
            ViewRangerLicenseService.Initialize(new SolletroLicenseManagerOptions { StorageDirectoryPath = TestSupport.NewTempDirectory() });
            ILicenseManager manager = ViewRangerLicenseService.LicenseManager;

            // A second call with null must neither replace nor clear the manager, which
            // Assert.Same checks by identity.
            ViewRangerLicenseService.Initialize(null);

            Assert.True(ViewRangerLicenseService.IsInitialized);
            Assert.Same(manager, ViewRangerLicenseService.LicenseManager);
            Assert.False(manager.IsPro);
        }

        [Fact]
        public void AboutOpensTheWebsiteOrFailsWithAMessage()
        {
            string message = string.Empty;

            // Null command data is passed, so the command must not read it. Either result is
            // accepted because opening the website depends on the machine.
            Result result = new About_Command().Execute(null, ref message, new ElementSet());

            if (result == Result.Failed)
            {
                Assert.StartsWith("Unable to open the Solletro landing page. ", message);
            }
            else
            {
                Assert.Equal(Result.Succeeded, result);
            }
        }

        /// <summary>
        /// Opens with FileShare.ReadWrite because the logger may still hold the current log file
        /// open for writing.
        /// </summary>
        private static string ReadShared(string path)
        {
            using (StreamReader reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
