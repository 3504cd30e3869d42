using System;
using Solletro.Licensing;

namespace ViewRanger.Licensing
{
    /// <summary>
    /// Central license access point for View Ranger.
    ///
    /// Everything in View Ranger is free: no license check is performed and no tier is read.
    /// The license manager is still created and initialised; it simply is never queried.
    ///
    /// Every public member is intentionally harmless: if no license manager instance exists,
    /// read access returns null instead of throwing.
    /// </summary>
    internal static class ViewRangerLicenseService
    {
        private const string LogPrefix = "[ViewRanger][License]";

        private static readonly object SyncRoot = new object();
        private static ILicenseManager _licenseManager;
        private static bool _isInitialized;

        /// <summary>
        /// Exposes the underlying <see cref="ILicenseManager"/>, or null before initialisation.
        /// </summary>
        public static ILicenseManager LicenseManager
        {
            get { return _licenseManager; }
        }

        /// <summary>
        /// The license tier tag for this product. View Ranger has no paywall, so it is always "FREE".
        /// </summary>
        public static string CurrentTierTag
        {
            get { return "FREE"; }
        }

        /// <summary>
        /// Creates the static license manager once and reloads its license, using the supplied options.
        /// </summary>
        public static void Initialize(SolletroLicenseManagerOptions options)
        {
            if (options == null)
            {
                ViewRangerLog.Error($"{LogPrefix} Initialize called with null options; skipping.");
                return;
            }

            lock (SyncRoot)
            {
                try
                {
                    if (_licenseManager == null)
                    {
                        _licenseManager = new SolletroLicenseManager(options);
                    }

                    _licenseManager.ReloadLicense();
                    _isInitialized = true;

                    ViewRangerLog.Normal($"{LogPrefix} License service initialised. " +
                                         $"Product='{options.ProductDisplayName}', Tier={CurrentTierTag}.");
                }
                catch (Exception ex)
                {
                    _isInitialized = false;
                    ViewRangerLog.Error($"{LogPrefix} License service initialisation failed: {ex.Message}");
                }
            }
        }

        public static bool IsInitialized
        {
            get { return _isInitialized; }
        }
    }
}
