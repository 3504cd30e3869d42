/*
 * Holds the UI language and optional window bounds, and round-trips them through a small XML file
 * under the company and product folders of a given AppData root. Callers create an instance, call
 * Load to lay the file's values over the defaults, change properties, and call Save, which
 * rewrites the whole file from the current values. A missing or malformed file does not throw; the
 * problem is only logged. A bad language value keeps the current language, while a bad or missing
 * bound becomes null.
 */
using System;
using System.Globalization;
using System.IO;
using System.Xml.Linq;
using ViewRanger.UI;

namespace ViewRanger
{
    /// <summary>
    /// Reads and writes ViewRanger settings (language, window position) to an XML file
    /// stored in %LocalAppData%\Solletro\ViewRanger\settings.xml.
    /// </summary>
    public class ViewRangerSettingsStorage
    {
        private const string LogPrefix = "[ViewRanger][Settings]";
        private const string CompanyFolderName = "Solletro";
        private const string ProductFolderName = "ViewRanger";
        private const string SettingsFileName = "settings.xml";

        private const string RootElementName = "ViewRangerSettings";
        private const string LanguageElementName = "SavedLanguage";
        private const string WindowLeftElementName = "WindowLeft";
        private const string WindowTopElementName = "WindowTop";
        private const string WindowWidthElementName = "WindowWidth";
        private const string WindowHeightElementName = "WindowHeight";

        /// <summary>The last used UI language. Defaults to ENGLISH if no settings file is found.</summary>
        public ViewRangerLanguage SavedLanguage { get; set; }

        /// <summary>
        /// Each bound is optional. Save writes only the bounds that have a value, and Load sets an
        /// absent or unparsable one to null, so a partial set reads back as partial and
        /// HasWindowBounds is false.
        /// </summary>
        public double? WindowLeft { get; set; }
        public double? WindowTop { get; set; }
        public double? WindowWidth { get; set; }
        public double? WindowHeight { get; set; }

        /// <summary>Returns true if all four window-bounds values have been persisted.</summary>
        public bool HasWindowBounds =>
            WindowLeft.HasValue && WindowTop.HasValue && WindowWidth.HasValue && WindowHeight.HasValue;

        public ViewRangerSettingsStorage()
        {
            SavedLanguage = ViewRangerLanguage.ENGLISH;
        }

        /// <summary>
        /// Loads settings from the XML file in the given AppData root.
        /// Silently uses defaults if the file does not exist.
        /// </summary>
        public void Load(string userAppDataPath)
        {
            string filePath = ResolveSettingsFilePath(userAppDataPath);

            // Returning here keeps whatever the properties already hold, so calling Load on a
            // modified instance when no file exists leaves those changes in place.
            if (!File.Exists(filePath))
            {
                ViewRangerLog.Debug($"{LogPrefix} No settings file at '{filePath}'; using defaults.");
                return;
            }

            try
            {
                // Only child element names are matched, so a file whose root has a different name
                // still has its children read; a document without a root leaves root null, and
                // every lookup below then yields nothing.
                XElement root = XDocument.Load(filePath).Root;

                XElement langElement = root?.Element(LanguageElementName);
                // The enum name is matched case-insensitively, so "english" and "ENGLISH" both
                // work; an unrecognised name leaves SavedLanguage as it was.
                if (langElement != null && Enum.TryParse(langElement.Value, ignoreCase: true,
                                                         out ViewRangerLanguage lang))
                {
                    SavedLanguage = lang;
                }

                // Each bound is overwritten whether or not it is present in the file, so an
                // element missing from the file clears a value set earlier on this instance.
                WindowLeft   = ReadDouble(root, WindowLeftElementName);
                WindowTop    = ReadDouble(root, WindowTopElementName);
                WindowWidth  = ReadDouble(root, WindowWidthElementName);
                WindowHeight = ReadDouble(root, WindowHeightElementName);

                ViewRangerLog.Info(
                    $"{LogPrefix} Loaded settings. Language={SavedLanguage}, HasWindowBounds={HasWindowBounds}.");
            }
            catch (Exception ex)
            {
                ViewRangerLog.Error($"{LogPrefix} Failed to load settings from '{filePath}': {ex.Message}");
            }
        }

        /// <summary>
        /// Writes the current settings back to disk, creating the directory if needed.
        /// Returns true on success.
        /// </summary>
        public bool Save(string userAppDataPath)
        {
            string filePath = ResolveSettingsFilePath(userAppDataPath);

            try
            {
                string directoryPath = Path.GetDirectoryName(filePath);
                if (!string.IsNullOrEmpty(directoryPath))
                    Directory.CreateDirectory(directoryPath);

                // The document is built from scratch rather than edited, so any other elements in
                // the existing file are dropped when it is saved.
                XElement root = new XElement(RootElementName,
                    new XElement(LanguageElementName, SavedLanguage.ToString()));

                AppendDouble(root, WindowLeftElementName, WindowLeft);
                AppendDouble(root, WindowTopElementName, WindowTop);
                AppendDouble(root, WindowWidthElementName, WindowWidth);
                AppendDouble(root, WindowHeightElementName, WindowHeight);

                // XDocument.Save replaces the whole file at this path.
                new XDocument(root).Save(filePath);

                ViewRangerLog.Info(
                    $"{LogPrefix} Saved settings. Language={SavedLanguage}, HasWindowBounds={HasWindowBounds}.");
                return true;
            }
            catch (Exception ex)
            {
                ViewRangerLog.Error($"{LogPrefix} Failed to save settings to '{filePath}': {ex.Message}");
                return false;
            }
        }

        private static double? ReadDouble(XElement root, string elementName)
        {
            XElement element = root?.Element(elementName);
            if (element == null) return null;

            // Invariant culture with Float style accepts text such as "1200.5" or "-3e2" in any
            // user locale, matching how AppendDouble writes the values.
            return double.TryParse(element.Value, NumberStyles.Float,
                                   CultureInfo.InvariantCulture, out double value)
                ? value
                : (double?)null;
        }

        private static void AppendDouble(XElement root, string elementName, double? value)
        {
            if (root == null || !value.HasValue) return;

            // Invariant formatting always uses a dot as the decimal separator, so 1200.5 is
            // written as "1200.5" even under a locale that uses a comma.
            root.Add(new XElement(elementName, value.Value.ToString(CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// A null or blank root falls back to LocalApplicationData, so Load(null) and Save(null)
        /// both use "&lt;LocalAppData&gt;\&lt;company folder&gt;\&lt;product
        /// folder&gt;\settings.xml".
        /// </summary>
        private string ResolveSettingsFilePath(string userAppDataPath)
        {
            string basePath = string.IsNullOrWhiteSpace(userAppDataPath)
                ? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
                : userAppDataPath;

            return Path.Combine(basePath, CompanyFolderName, ProductFolderName, SettingsFileName);
        }
    }
}
