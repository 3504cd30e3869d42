/*
 * Looks up a resource string for the current UI culture and returns the supplied fallback when the
 * key is null or empty, the lookup throws, or the result is blank.
 */
using System.Globalization;
using System.Resources;

namespace ViewRanger.UI
{
    public static class Localization
    {
        public static string Get(string key, string fallback)
        {
            if (string.IsNullOrEmpty(key))
                return fallback;

            try
            {
                string value = ViewRangerResources.ResourceManager.GetString(key, CultureInfo.CurrentUICulture);
                return string.IsNullOrWhiteSpace(value) ? fallback : value;
            }
            catch
            {
                return fallback;
            }
        }
    }
}
