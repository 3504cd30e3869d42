/*
 * Switches the calling thread's formatting and UI cultures to a chosen language and records that
 * choice, while each instance wraps a resource manager and fetches strings by key. Because
 * SetLanguage changes CurrentUICulture, every later lookup follows the new language, both through
 * Text and through Localization.Get, which reads CurrentUICulture explicitly.
 */
using System.ComponentModel;
using System.Globalization;
using System.Resources;

namespace ViewRanger.UI
{
    class TextLibrary
    {
        /// <summary>
        /// Holds the last language passed to SetLanguage, and ChooseLanguage_Command persists this
        /// value. It stays default(ViewRangerLanguage) until SetLanguage runs.
        /// </summary>
        internal static ViewRangerLanguage SelectedLanguage;

        ComponentResourceManager m_Resources;

        internal static void SetLanguage(ViewRangerLanguage language)
        {
            // Both cultures are set together so number formatting and resource lookups follow the
            // same language.
            switch (language)
            {
                case ViewRangerLanguage.ENGLISH:
                    CultureInfo.CurrentCulture = new CultureInfo("en");
                    CultureInfo.CurrentUICulture = new CultureInfo("en");
                    break;
                case ViewRangerLanguage.HUNGARIAN:
                    CultureInfo.CurrentCulture = new CultureInfo("hu");
                    CultureInfo.CurrentUICulture = new CultureInfo("hu");
                    break;
                case ViewRangerLanguage.UKRAINIAN:
                    CultureInfo.CurrentCulture = new CultureInfo("uk");
                    CultureInfo.CurrentUICulture = new CultureInfo("uk");
                    break;
                case ViewRangerLanguage.RUSSIAN:
                    CultureInfo.CurrentCulture = new CultureInfo("ru");
                    CultureInfo.CurrentUICulture = new CultureInfo("ru");
                    break;
                case ViewRangerLanguage.FRENCH:
                    CultureInfo.CurrentCulture = new CultureInfo("fr");
                    CultureInfo.CurrentUICulture = new CultureInfo("fr");
                    break;
                case ViewRangerLanguage.SPANISH:
                    CultureInfo.CurrentCulture = new CultureInfo("es");
                    CultureInfo.CurrentUICulture = new CultureInfo("es");
                    break;
                case ViewRangerLanguage.GERMAN:
                    CultureInfo.CurrentCulture = new CultureInfo("de");
                    CultureInfo.CurrentUICulture = new CultureInfo("de");
                    break;
                // Chinese uses script-based culture names: zh-Hans for Simplified and zh-Hant for
                // Traditional.
                case ViewRangerLanguage.CHINESE_MANDARIN:
                    CultureInfo.CurrentCulture = new CultureInfo("zh-Hans");
                    CultureInfo.CurrentUICulture = new CultureInfo("zh-Hans");
                    break;
                case ViewRangerLanguage.CHINESE_TRADITIONAL:
                    CultureInfo.CurrentCulture = new CultureInfo("zh-Hant");
                    CultureInfo.CurrentUICulture = new CultureInfo("zh-Hant");
                    break;
                case ViewRangerLanguage.ITALIAN:
                    CultureInfo.CurrentCulture = new CultureInfo("it");
                    CultureInfo.CurrentUICulture = new CultureInfo("it");
                    break;
                case ViewRangerLanguage.BELARUSIAN:
                    CultureInfo.CurrentCulture = new CultureInfo("be");
                    CultureInfo.CurrentUICulture = new CultureInfo("be");
                    break;
                case ViewRangerLanguage.JAPANESE:
                    CultureInfo.CurrentCulture = new CultureInfo("ja");
                    CultureInfo.CurrentUICulture = new CultureInfo("ja");
                    break;
                // Any enum value without its own case gets English cultures, yet SelectedLanguage
                // still records the value passed in.
                default:
                    CultureInfo.CurrentCulture = new CultureInfo("en");
                    CultureInfo.CurrentUICulture = new CultureInfo("en");
                    break;
            }

            // This is assigned only after the cultures change, so if a CultureInfo constructor
            // throws, the previous value is kept.
            SelectedLanguage = language;
        }

        /// <summary>
        /// The instance keeps its own copy of the manager reference, so reassigning the caller's
        /// variable later is not seen here.
        /// </summary>
        internal TextLibrary(ref ComponentResourceManager resources)
        {
            m_Resources = resources;
        }

        /// <summary>
        /// The lookup uses the UI culture current at call time, and ResourceManager returns null
        /// for a missing key.
        /// </summary>
        internal string Text(string str_Keyword)
        {
            return m_Resources.GetString(str_Keyword);
        }
    }
}
