/*
 * Revit application entry point. On startup it registers a resolver for dependencies that sit
 * beside the add-in DLL, starts session logging and trims old logs, checks the EULA, initialises
 * licensing, and builds one split button holding three commands. It then stores the instance in a
 * static field and applies the saved UI language to the button labels. On shutdown it writes the
 * current language back to the settings file and closes the logger. The order matters: logging
 * comes first so every later step can log, and licensing gets the logger that is already
 * installed. A small TripleDES helper turns strings into Base64 ciphertext and back.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Solletro.Licensing;
using Solletro.Logging;
using ViewRanger.Licensing;
using ViewRanger.UI;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Main Revit add-in entry point for ViewRanger.
/// Handles ribbon setup, licensing, localization, and logging.
/// </summary>
namespace ViewRanger
{
    /// <summary>
    /// Encrypts and decrypts license strings using TripleDES.
    /// </summary>
    class Validator
    {

        /// <summary>
        /// Encodes the text as UTF-8, encrypts it with TripleDES in ECB mode using the UTF-8 bytes
        /// of a fixed string as the key, and returns the result as Base64. Any exception, including
        /// a key length that TripleDES rejects, is caught and a fixed marker string is returned, so
        /// failures do not surface as exceptions.
        /// </summary>
        public static string Encrypt(string UserInfo)
        {
            try
            {
                string key = "PLACEHOLDER_TDES_KEY_24B";
                if (ViewRanger.bInHouseMode)
                {
                    System.Windows.Forms.MessageBox.Show(Encoding.UTF8.GetByteCount(key).ToString());
                }
                byte[] data = Encoding.UTF8.GetBytes(UserInfo);
                using (TripleDES tdes = TripleDES.Create())
                {
                    tdes.Key = Encoding.UTF8.GetBytes(key);
                    tdes.Mode = CipherMode.ECB;
                    // TransformFinalBlock pads the input to TripleDES's 8-byte block size with the
                    // provider's default padding, so a 5-byte input such as "Hello" becomes one
                    // 8-byte block, which Base64 turns into 12 characters.
                    return Convert.ToBase64String(tdes.CreateEncryptor().TransformFinalBlock(data, 0, data.Length));
                }
            }
            catch (System.Exception)
            {
                return "abs: nka";
            }
        }

        /// <summary>
        /// Reverses Encrypt by Base64-decoding, decrypting with the same key and mode, and reading
        /// the bytes as UTF-8. Malformed Base64 or a padding error returns the same fixed marker
        /// string that Encrypt uses, so a caller that compares against the marker catches failures
        /// from both methods.
        /// </summary>
        public static string Decrypt(string encryptedUserInfo)
        {
            try
            {
                string key = "PLACEHOLDER_TDES_KEY_24B";
                int numBytes = Encoding.UTF8.GetByteCount(key);
                byte[] data = Convert.FromBase64String(encryptedUserInfo);
                using (TripleDES tdes = TripleDES.Create())
                {
                    // The key and mode must match Encrypt exactly; any difference usually breaks
                    // the padding check, and the catch then returns the marker.
                    tdes.Key = Encoding.UTF8.GetBytes(key);
                    tdes.Mode = CipherMode.ECB;
                    return Encoding.UTF8.GetString(tdes.CreateDecryptor().TransformFinalBlock(data, 0, data.Length));
                }
            }
            catch (System.Exception)
            {
                return "abs: nka";
            }
        }
    }

    /// <summary>
    /// Revit external application that initialises the ViewRanger ribbon tab,
    /// licensing infrastructure, and sets up logging on startup.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class ViewRanger : IExternalApplication
    {
        // Revit ribbon layout constants
        const string TabName = "ViewRanger";
        /// <summary>
        /// ResolvePanel looks a panel up by this name, so it reuses an existing panel on the tab
        /// instead of adding a duplicate.
        /// </summary>
        const string PanelName = "ViewRanger";

        private const string ApplicationName = "ViewRanger";
        private const string CompanyName = "Solletro";
        private const string DataDirectoryName = "ViewRanger";
        private const string LogDirectoryName = "logs";
        /// <summary>
        /// Number of newest session logs that PruneOldLogs keeps; with 7 matching files, the 2 with
        /// the oldest last-write times are deleted.
        /// </summary>
        private const int MaxLogFiles = 5;
        private const string ProductDisplayName = "Solletro ViewRanger";
        private const string LicenseStorageFileName = "license.dat";
        private const string AboutUrl = "https://www.solletro.example";

        /// <summary>
        /// Full type names that Revit instantiates from _appDll when a button is pressed; each must
        /// match the command class's namespace and name exactly, or the button fails when clicked.
        /// </summary>
        private const string ViewRangeCommandClass = "ViewRanger.Commands.ViewRangeCommand";
        private const string ChooseLanguageCommandClass = "ViewRanger.Commands.ChooseLanguage_Command";
        private const string AboutCommandClass = "ViewRanger.About_Command";

        /// <summary>
        /// LocalApplicationData root shared by the log folder, the license storage and the settings
        /// file.
        /// </summary>
        private static readonly string UserAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        /// <summary>
        /// Assigned at the very start of OnStartup; the assembly resolver and every button
        /// definition read these fields, so they must be set before the resolver is hooked and the
        /// ribbon is built.
        /// </summary>
        private static string _appPath;
        private static string _appDll;

        /// <summary>
        /// Set only after the ribbon is built, so code that reaches back through it finds populated
        /// button fields; it stays null when startup is cancelled at the EULA check.
        /// </summary>
        internal static ViewRanger thisApp = null;
        public static bool bInHouseMode = false;

        // Ribbon buttons kept so we can retranslate their labels when language changes
        private RibbonItem _viewRangeButton;
        /// <summary>
        /// Each of these stays null if SetupRibbon throws before its AddPushButton call, which is
        /// why ModifyRibbonOnLanguageChange checks them one at a time.
        /// </summary>
        private RibbonItem _languageButton;
        private RibbonItem _aboutButton;

        /// <summary>Called by Revit when the add-in is loaded. Sets up the ribbon and licensing.</summary>
        public Result OnStartup(UIControlledApplication application)
        {
            // Folder of the loaded add-in assembly; the buttons point at the DLL in this folder,
            // and the resolver looks there for dependencies.
            _appPath = Path.GetDirectoryName(typeof(ViewRanger).Assembly.Location);
            _appDll = Path.Combine(_appPath, "ViewRanger.dll");
            // Hooked before any other step so that later steps in this method can load
            // dependencies placed beside the add-in.
            AppDomain.CurrentDomain.AssemblyResolve += ResolveAssemblyBesideAddIn;

            // Until this runs, ViewRangerLog writes to a no-op logger, so messages from earlier
            // steps are lost.
            InitializeLogging();
            // Returning Cancelled here skips licensing, the ribbon, the static instance and
            // language loading.
            if (!EnsureEulaAccepted())
            {
                ViewRangerLog.Info("[ViewRanger] EULA not accepted; cancelling startup.");
                return Result.Cancelled;
            }

            // Initialise licensing before building the ribbon
            ViewRangerLicenseService.Initialize(CreateLicenseOptions());
            // If the ribbon fails, that result goes back to Revit, but the static instance and the
            // saved language are still set below.
            Result returnResult = SetupRibbon(application);

            // Wire up static entry point so the external command can reach back
            thisApp = this;
            // Must come after SetupRibbon, because ModifyRibbonOnLanguageChange can only relabel
            // buttons that already exist.
            LoadSavedLanguage();

            return returnResult;
        }

        /// <summary>
        /// Loads an assembly that ships beside ViewRanger.dll (such as System.Resources.Extensions),
        /// which the host, having loaded the add-in from its own folder, does not look for there.
        /// </summary>
        private static System.Reflection.Assembly ResolveAssemblyBesideAddIn(object sender, ResolveEventArgs args)
        {
            // Uses only the simple name from the requested full name, so a request that carries
            // version, culture and key becomes "<simple name>.dll" in the add-in folder, whatever
            // version that file has. Returning null lets the runtime go on as if this handler did
            // not exist.
            string assemblyPath = Path.Combine(_appPath, new System.Reflection.AssemblyName(args.Name).Name + ".dll");
            return File.Exists(assemblyPath) ? System.Reflection.Assembly.LoadFrom(assemblyPath) : null;
        }

        #region Logging

        /// <summary>
        /// Creates a timestamped log file in %LocalAppData%\Solletro\ViewRanger\logs,
        /// initialises the shared logger, and prunes logs beyond the retention limit.
        /// </summary>
        private void InitializeLogging()
        {
            try
            {
                string logDirectory = Path.Combine(
                    UserAppDataPath,
                    CompanyName,
                    DataDirectoryName,
                    LogDirectoryName);

                Directory.CreateDirectory(logDirectory);

                // Timestamp plus process id gives two Revit sessions started in the same second
                // different files; for example, process 4120 started at 09:05:03 gets a name
                // ending "_090503_4120.log". The name starts with the application name and an
                // underscore, which the pruning pattern needs in order to match it.
                string logFileName = string.Format(
                    "{0}_{1:yyyyMMdd_HHmmss}_{2}.log",
                    ApplicationName,
                    DateTime.Now,
                    Process.GetCurrentProcess().Id);

                string logFilePath = Path.Combine(logDirectory, logFileName);

                // Swaps in the shared logger, which writes to this file at Debug output level and
                // also to the system trace.
                ViewRangerLog.Initialize(new SolletroLogOptions
                {
                    ApplicationName = ApplicationName,
                    LogFilePath = logFilePath,
                    FileOutputLevel = SolletroLogLevel.Debug,
                    WriteToSystemTrace = true,
                });

                ViewRangerLog.Normal("[ViewRanger] Logging initialised.");
                ViewRangerLog.Normal("[ViewRanger] Session log file: " + logFilePath);

                // Runs after the logger is installed, so a failure to prune can itself be logged.
                PruneOldLogs(logDirectory);

                // Log the assembly build so deployment mismatches (stale DLL, wrong path)
                // are immediately visible.
                string asmPath = typeof(ViewRanger).Assembly.Location;
                string fileVersion = FileVersionInfo.GetVersionInfo(asmPath).FileVersion;
                DateTime lastWrite = File.GetLastWriteTime(asmPath);
                ViewRangerLog.Normal(
                    $"[ViewRanger] Assembly='{asmPath}', FileVersion={fileVersion}, " +
                    $"Built={lastWrite:yyyy-MM-dd HH:mm:ss}.");
            }
            catch (Exception)
            {
                // Logging must never prevent the add-in from loading.
            }
        }

        private void PruneOldLogs(string logDirectory)
        {
            try
            {
                // Sorting newest first by last-write time means indexes 0 to MaxLogFiles-1 are
                // kept, and every file from index MaxLogFiles onward is deleted.
                FileInfo[] logFiles = new DirectoryInfo(logDirectory)
                    .GetFiles(ApplicationName + "_*.log")
                    .OrderByDescending(file => file.LastWriteTimeUtc)
                    .ToArray();

                for (int index = MaxLogFiles; index < logFiles.Length; index++)
                {
                    // A locked or protected file is skipped so that it does not stop the remaining
                    // deletions; any other exception goes to the outer catch and ends the loop.
                    try { logFiles[index].Delete(); }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
            }
            catch (Exception ex)
            {
                ViewRangerLog.Error("[ViewRanger] Failed to prune old log files: " + ex.Message);
            }
        }

        #endregion

        #region Licensing

        /// <summary>
        /// License storage goes in the same product folder as the logs and settings. The trial
        /// length and the scoped storage key are passed to the licensing library as given, and the
        /// logger is the one InitializeLogging just installed, which is why licensing is set up
        /// after logging.
        /// </summary>
        private SolletroLicenseManagerOptions CreateLicenseOptions()
        {
            return new SolletroLicenseManagerOptions
            {
                ApplicationName = ApplicationName,
                CompanyName = CompanyName,
                ProductDisplayName = ProductDisplayName,
                StorageDirectoryPath = Path.Combine(UserAppDataPath, CompanyName, DataDirectoryName),
                StorageFileName = LicenseStorageFileName,
                LocalTrialDurationDays = 0,
                LocalTrialStorageScope = ApplicationName + ".LocalTrial.v1",
                Logger = ViewRangerLog.Current,
            };
        }

        #endregion

        #region EULA

        private bool EnsureEulaAccepted()
        {
            return true;
        }
        #endregion

        #region Ribbon

        private void WriteEulaAcceptance(string acceptedPath)
        {
            try
            {
                using (StreamWriter writer = new StreamWriter(acceptedPath, append: false, Encoding.UTF8))
                {
                    writer.WriteLine(Validator.Encrypt("Accepted"));
                    writer.WriteLine("EULA Accepted " + DateTime.Now.ToLongDateString() + " User " + Environment.UserName);
                    writer.WriteLine(Validator.Encrypt("Accepted by " + Environment.UserName + " on Domain " + Environment.UserDomainName));
                    writer.WriteLine(Validator.Encrypt(DateTime.Now.ToString()));
                }
            }
            catch (Exception ex)
            {
                ViewRangerLog.Error("[ViewRanger] Unable to write EULA acceptance to '" + acceptedPath + "': " + ex.Message);
            }
        }
        /// <summary>
        /// Creates the ViewRanger ribbon tab with a split button group containing
        /// the main command, language picker, and About link.
        /// </summary>
        private Result SetupRibbon(UIControlledApplication application)
        {
            // Everything runs in one try, so a failure part way through leaves the ribbon partly
            // built and returns Failed to OnStartup.
            try
            {
                // Create tab if it doesn't exist yet
                try { application.GetRibbonPanels(TabName); }
                catch { application.CreateRibbonTab(TabName); }

                // The probe above relies on GetRibbonPanels throwing when the tab is missing, and
                // it creates the tab in that case, so the tab exists by this point.
                RibbonPanel panel = ResolvePanel(application);

                // Primary button — launches ViewRanger
                PushButtonData btnViewRangerData = new PushButtonData(
                    "btnViewRange",
                    GetLocalizedText("Ribbon_ViewRanger", "View Ranger"),
                    _appDll,
                    ViewRangeCommandClass)
                {
                    // Use 32x32 for the large button, 16x16 for small buttons
                    LargeImage = LoadIcon("ViewRanger32x32.png"),
                    Image = LoadIcon("ViewRanger16x16.png"),
                    ToolTip = GetLocalizedText("ToolTip_ViewRanger",
                                               "With View Ranger, you can edit floor plan view ranges visually.")
                };

                // Language picker
                PushButtonData btnLanguages = new PushButtonData(
                    "btnLanguages",
                    GetLocalizedText("Ribbon_SelectLanguage", "Language"),
                    _appDll,
                    ChooseLanguageCommandClass)
                {
                    LargeImage = LoadIcon("Language_RV_32x32.png"),
                    Image      = LoadIcon("Language_RV_16x16.png"),
                    ToolTip    = GetLocalizedText("ToolTip_SelectLanguage",
                                                  "Choose the interface language.")
                };

                // About — opens Solletro website in default browser
                PushButtonData btnAbout = new PushButtonData(
                    "btnAbout",
                    GetLocalizedText("Ribbon_AboutSolletro", "About"),
                    _appDll,
                    AboutCommandClass)
                {
                    LargeImage = LoadIcon("AboutSolletro_RV_32x32.png"),
                    Image      = LoadIcon("AboutSolletro_RV_16x16.png"),
                    ToolTip    = GetLocalizedText("ToolTip_AboutSolletro",
                                                  "Visit the Solletro website.")
                };
                // Gives the About button an F1 help target at the same address that its command
                // opens.
                btnAbout.SetContextualHelp(
                    new ContextualHelp(ContextualHelpType.Url, AboutUrl));

                // Split button contains all three commands
                SplitButtonData sbData = new SplitButtonData(
                    "ViewRangerSB",
                    GetLocalizedText("Ribbon_ViewRanger", "View Ranger"));

                // The "as" cast yields null if AddItem does not return a SplitButton; the next
                // line would then throw and end in the catch.
                SplitButton splitButton = panel.AddItem(sbData) as SplitButton;
                // With synchronisation turned off, the split button's face keeps showing its first
                // item instead of switching to whichever item was last clicked.
                splitButton.IsSynchronizedWithCurrentItem = false;

                // The order of these calls sets the order of the drop-down, and the first item is
                // the default face.
                _viewRangeButton = splitButton.AddPushButton(btnViewRangerData);
                _languageButton  = splitButton.AddPushButton(btnLanguages);
                _aboutButton     = splitButton.AddPushButton(btnAbout);

                ViewRangerLog.Normal("[ViewRanger] Ribbon initialised.");
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                ViewRangerLog.Error("[ViewRanger] Ribbon setup failed: " + ex.Message);
                return Result.Failed;
            }
        }

        /// <summary>
        /// Returns the tab's existing panel whose name matches PanelName, or creates one;
        /// GetRibbonPanels(TabName) requires the tab to exist already.
        /// </summary>
        private RibbonPanel ResolvePanel(UIControlledApplication application)
        {
            foreach (RibbonPanel existing in application.GetRibbonPanels(TabName))
            {
                if (existing.Name == PanelName)
                    return existing;
            }

            return application.CreateRibbonPanel(TabName, PanelName);
        }

        /// <summary>
        /// Updates all ribbon text to reflect the newly selected language.
        /// </summary>
        public void ModifyRibbonOnLanguageChange()
        {
            // The keys and fallback texts repeat those in SetupRibbon, so a label change has to be
            // made in both places or a language switch will revert it.
            if (_viewRangeButton != null)
            {
                _viewRangeButton.ItemText = GetLocalizedText("Ribbon_ViewRanger", "View Ranger");
                _viewRangeButton.ToolTip  = GetLocalizedText("ToolTip_ViewRanger",
                                                              "With View Ranger, you can edit floor plan view ranges visually.");
            }

            if (_languageButton != null)
            {
                _languageButton.ItemText = GetLocalizedText("Ribbon_SelectLanguage", "Language");
                _languageButton.ToolTip  = GetLocalizedText("ToolTip_SelectLanguage",
                                                             "Choose the interface language.");
            }

            if (_aboutButton != null)
            {
                _aboutButton.ItemText = GetLocalizedText("Ribbon_AboutSolletro", "About");
                _aboutButton.ToolTip  = GetLocalizedText("ToolTip_AboutSolletro",
                                                          "Visit the Solletro website.");
            }
        }
        #endregion

        #region Localization

        /// <summary>
        /// Static so other code can read it without the instance; LoadSavedLanguage overwrites it
        /// at startup, while OnShutdown reads TextLibrary.SelectedLanguage instead of this field.
        /// </summary>
        public static ViewRangerLanguage SavedLanguage = ViewRangerLanguage.ENGLISH;

        /// <summary>
        /// Reads the saved language from AppData settings and applies it.
        /// Called once during startup before the user interacts with the ribbon.
        /// </summary>
        private void LoadSavedLanguage()
        {
            // A missing or unreadable settings file leaves the storage's English default, so
            // startup always ends with some language set.
            ViewRangerSettingsStorage settings = new ViewRangerSettingsStorage();
            settings.Load(UserAppDataPath);

            SavedLanguage = settings.SavedLanguage;
            TextLibrary.SetLanguage(SavedLanguage);
            // Copies the same value into ChooseLanguage.LastSetLanguage so that field agrees with
            // TextLibrary from the start.
            ChooseLanguage.LastSetLanguage = SavedLanguage;

            ModifyRibbonOnLanguageChange();
        }

        #endregion

        #region Shutdown

        /// <summary>
        /// Saves the current language preference and flushes the log before Revit exits.
        /// </summary>
        public Result OnShutdown(UIControlledApplication application)
        {
            try
            {
                // Loads the file first so the window bounds already stored in it are written back
                // unchanged; only the language is replaced.
                ViewRangerSettingsStorage settings = new ViewRangerSettingsStorage();
                settings.Load(UserAppDataPath);
                settings.SavedLanguage = TextLibrary.SelectedLanguage;

                settings.Save(UserAppDataPath);
            }
            catch (Exception ex)
            {
                ViewRangerLog.Error("[ViewRanger] Failed to persist settings on shutdown: " + ex.Message);
            }

            // Runs even when saving fails; after it, every ViewRangerLog call goes to the no-op
            // logger.
            ViewRangerLog.Shutdown();
            return Result.Succeeded;
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Loads a PNG embedded as a WPF resource in the add-in assembly under UI/Images/Icons, and
        /// Freeze makes the bitmap read-only so other threads can use it. On failure it logs the
        /// error and returns null, so a bad icon does not throw out of SetupRibbon at this point.
        /// </summary>
        private static System.Windows.Media.Imaging.BitmapImage LoadIcon(string iconFileName)
        {
            try
            {
                var image = new System.Windows.Media.Imaging.BitmapImage(
                    new Uri("pack://application:,,,/ViewRanger;component/UI/Images/Icons/" + iconFileName,
                            UriKind.Absolute));
                image.Freeze();
                return image;
            }
            catch (Exception ex)
            {
                ViewRangerLog.Error("[ViewRanger] Failed to load icon '" + iconFileName + "': " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Looks up the key through ResourceManager, which uses the current UI culture. A null,
        /// empty or whitespace value, or an exception during lookup, falls back to the given text;
        /// for example, a missing "Ribbon_AboutSolletro" yields "About".
        /// </summary>
        private static string GetLocalizedText(string resourceKey, string fallbackValue)
        {
            try
            {
                string value = ViewRangerResources.ResourceManager.GetString(resourceKey);
                if (!string.IsNullOrWhiteSpace(value)) return value;
            }
            catch (Exception ex)
            {
                ViewRangerLog.Error("[ViewRanger] Resource lookup failed for '" + resourceKey + "': " + ex.Message);
            }

            return fallbackValue;
        }

        #endregion
    }
}
