/*
 * Holds the licensing settings a host supplies and turns blank or missing values into usable ones.
 * The constructor starts every string as empty rather than null, so each Resolve method can treat
 * a blank value as unset and substitute a fallback. The fallbacks are: a storage folder under
 * local application data, a default file name, trial days that are never negative, a trial scope
 * picked from several identifiers, and a checkout link built from the store and product values.
 * Clone copies every setting into a new object, so later changes to the original's properties do
 * not reach the copy, though both still share the same Logger instance.
 */
using System;
using System.IO;
using Solletro.Logging;

namespace Solletro.Licensing
{
    public sealed class SolletroLicenseManagerOptions
    {
        public SolletroLicenseManagerOptions()
        {
            ApplicationName = string.Empty;
            CompanyName = string.Empty;
            AccountId = string.Empty;
            ProductToken = string.Empty;
            ProductId = string.Empty;
            ProductDisplayName = string.Empty;
            // This is the only string that starts with a value other than empty, apart from
            // StorageFileName.
            ApiBaseUrl = "https://api.keygen.sh/v1";
            FastSpringProductId = string.Empty;
            FastSpringStoreUrl = string.Empty;
            FastSpringCheckoutUrl = string.Empty;
            StorageDirectoryPath = string.Empty;
            StorageFileName = "license.dat";
            LocalTrialDurationDays = 0;
            LocalTrialStorageScope = string.Empty;
            // A null Logger is allowed; ResolveLogger substitutes NullSolletroLogger.Instance when
            // it is read.
            Logger = null;
        }

        public string ApplicationName { get; set; }

        public string CompanyName { get; set; }

        public string AccountId { get; set; }

        public string ProductToken { get; set; }

        public string ProductId { get; set; }

        public string ProductDisplayName { get; set; }

        public string ApiBaseUrl { get; set; }

        public string FastSpringProductId { get; set; }

        public string FastSpringStoreUrl { get; set; }

        public string FastSpringCheckoutUrl { get; set; }

        public string StorageDirectoryPath { get; set; }

        public string StorageFileName { get; set; }

        public int LocalTrialDurationDays { get; set; }

        public string LocalTrialStorageScope { get; set; }

        public ISolletroLogger Logger { get; set; }

        internal ISolletroLogger ResolveLogger()
        {
            return Logger ?? NullSolletroLogger.Instance;
        }

        internal SolletroLicenseManagerOptions Clone()
        {
            return new SolletroLicenseManagerOptions
            {
                ApplicationName = ApplicationName,
                CompanyName = CompanyName,
                AccountId = AccountId,
                ProductToken = ProductToken,
                ProductId = ProductId,
                ProductDisplayName = ProductDisplayName,
                ApiBaseUrl = ApiBaseUrl,
                FastSpringProductId = FastSpringProductId,
                FastSpringStoreUrl = FastSpringStoreUrl,
                FastSpringCheckoutUrl = FastSpringCheckoutUrl,
                StorageDirectoryPath = StorageDirectoryPath,
                StorageFileName = StorageFileName,
                LocalTrialDurationDays = LocalTrialDurationDays,
                LocalTrialStorageScope = LocalTrialStorageScope,
                Logger = Logger
            };
        }

        /// <summary>
        /// An explicit StorageDirectoryPath wins and is returned untrimmed. Otherwise both names
        /// are required, and CompanyName is checked first. For example, CompanyName "Co" with
        /// ApplicationName "App" gives LocalApplicationData\Co\App.
        /// </summary>
        internal string ResolveStorageDirectoryPath()
        {
            if (!string.IsNullOrWhiteSpace(StorageDirectoryPath))
            {
                return StorageDirectoryPath;
            }

            if (string.IsNullOrWhiteSpace(CompanyName))
            {
                throw new InvalidOperationException("CompanyName must be provided when StorageDirectoryPath is not set.");
            }

            if (string.IsNullOrWhiteSpace(ApplicationName))
            {
                throw new InvalidOperationException("ApplicationName must be provided when StorageDirectoryPath is not set.");
            }

            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                CompanyName,
                ApplicationName);
        }

        /// <summary>
        /// A null, empty or whitespace StorageFileName falls back to the same default the
        /// constructor sets, so clearing the property still yields a file name.
        /// </summary>
        internal string ResolveStorageFileName()
        {
            if (string.IsNullOrWhiteSpace(StorageFileName))
            {
                return "license.dat";
            }

            return StorageFileName;
        }

        /// <summary>
        /// Negative values clamp to 0, so -5 becomes 0, while 0 and positive values pass through
        /// unchanged.
        /// </summary>
        internal int ResolveLocalTrialDurationDays()
        {
            return LocalTrialDurationDays >= 0 ? LocalTrialDurationDays : 0;
        }

        /// <summary>
        /// The scope is the first non-blank value, trimmed, in this order: LocalTrialStorageScope,
        /// ProductId, ApplicationName, ProductDisplayName, and finally a fixed default. For
        /// example, a blank scope with ProductId " pro " yields "pro" even when ApplicationName is
        /// also set.
        /// </summary>
        internal string ResolveLocalTrialStorageScope()
        {
            if (!string.IsNullOrWhiteSpace(LocalTrialStorageScope))
            {
                return LocalTrialStorageScope.Trim();
            }

            if (!string.IsNullOrWhiteSpace(ProductId))
            {
                return ProductId.Trim();
            }

            if (!string.IsNullOrWhiteSpace(ApplicationName))
            {
                return ApplicationName.Trim();
            }

            if (!string.IsNullOrWhiteSpace(ProductDisplayName))
            {
                return ProductDisplayName.Trim();
            }

            return "Solletro.DefaultTrialScope";
        }

        internal string ResolveCheckoutUrl()
        {
            if (!string.IsNullOrWhiteSpace(FastSpringCheckoutUrl))
            {
                return FastSpringCheckoutUrl;
            }

            if (string.IsNullOrWhiteSpace(FastSpringStoreUrl) ||
                string.IsNullOrWhiteSpace(FastSpringProductId))
            {
                return string.Empty;
            }

            return FastSpringStoreUrl.TrimEnd('/') + "/" + FastSpringProductId;
        }
    }
}
