/*
 * Keeps the current license in memory and mirrors it in one file under the configured storage
 * directory, falling back to a free-tier license whenever no usable record is on disk. Activation
 * sends the key to the validator, then serializes the accepted data to JSON and writes it
 * encrypted with ProtectedData for the current user. If the ProtectedData assembly cannot be
 * loaded, it writes plain UTF-8 JSON instead. Loading reverses these steps and accepts either
 * form. A single lock object guards both the cached license and every read or write of the file,
 * so the cache and the file change together.
 */
using Solletro.Logging;
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace Solletro.Licensing
{
    /// Default Solletro license manager implementation.
    public sealed class SolletroLicenseManager : ILicenseManager, IDisposable
    {
        /// <summary>
        /// Guards _cachedLicenseInfo and the license file; ReloadLicense, activation and
        /// deactivation all take it before touching either.
        /// </summary>
        private readonly object _syncRoot;
        /// <summary>
        /// A clone of the caller's options, so changes the caller makes after construction do not
        /// affect this manager.
        /// </summary>
        private readonly SolletroLicenseManagerOptions _options;
        private readonly ILicenseKeyValidator _licenseValidator;
        private readonly ISolletroLogger _log;
        private readonly string _licenseFilePath;
        /// <summary>
        /// Replaced as a whole object under _syncRoot and never changed in place, so a reference
        /// read from CurrentLicenseInfo stays consistent.
        /// </summary>
        private LicenseInfo _cachedLicenseInfo;
        /// <summary>
        /// Read and set only by Dispose, which makes a second Dispose call do nothing.
        /// </summary>
        private bool _isDisposed;

        /// Initializes a new license manager instance.
        public SolletroLicenseManager(SolletroLicenseManagerOptions options)
            : this(options, null)
        {
        }

        /// <summary>
        /// Turns raw file bytes into JSON text by trying decryption first, then plaintext. A file
        /// written by the plaintext fallback in SaveStoredLicenseCore makes Unprotect throw
        /// CryptographicException, and it is still read here because its text starts with "{". Any
        /// other exception, and a rethrown CryptographicException, reaches the catch-all in
        /// LoadStoredLicenseCore, which returns the free tier.
        /// </summary>
        private string DecodeStoredLicenseContent(byte[] encryptedBytes)
        {
            try
            {
                return NormalizeJsonContent(UnprotectString(encryptedBytes));
            }
            catch (Exception ex) when (IsMissingProtectedDataAssemblyException(ex))
            {
                // Without the assembly nothing can be decrypted, so the bytes can only be used if
                // they were written as plaintext.
                string plainText = Encoding.UTF8.GetString(encryptedBytes);
                _log.Error(ex, "ProtectedData assembly missing during license load. Using plaintext fallback.");
                return NormalizeJsonContent(plainText);
            }
            catch (CryptographicException ex)
            {
                string plainText = Encoding.UTF8.GetString(encryptedBytes);
                // Only text that starts with an object brace after normalization is accepted, so
                // encrypted bytes that merely fail to decrypt are not passed to the JSON parser.
                if (LooksLikeJson(plainText))
                {
                    _log.Normal("Stored license appears plaintext. Using plaintext fallback load path.");
                    return NormalizeJsonContent(plainText);
                }

                _log.Error(ex, "Stored license decryption failed and plaintext fallback is invalid.");
                // Rethrows with the original stack trace; LoadStoredLicenseCore catches it and
                // falls back to the free tier.
                throw;
            }
        }

        private static bool LooksLikeJson(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            string normalized = NormalizeJsonContent(value);
            return normalized.StartsWith("{", StringComparison.Ordinal);
        }
        /// <summary>
        /// Normalizes JSON payload by removing a leading UTF-8 BOM when present.
        /// </summary>
        /// <param name="value">Raw text content.</param>
        /// <returns>Normalized JSON text.</returns>
        private static string NormalizeJsonContent(string value)
        {
            // Returning an empty string instead of null lets callers use string methods on the
            // result without checking for null.
            if (value == null)
            {
                return string.Empty;
            }

            // Handles BOM and BOM-like mojibake prefix sequences before JSON deserialization.
            string normalized = value.TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
            // This three-character prefix is removed only once and only after the first trim, then
            // whitespace behind it is trimmed again. Trailing text is never touched.
            if (normalized.StartsWith("ï»¿", StringComparison.Ordinal))
            {
                normalized = normalized.Substring(3).TrimStart(' ', '\t', '\r', '\n');
            }

            return normalized;
        }
        /// <summary>
        /// Walks the whole InnerException chain, so a wrapper such as a TypeInitializationException
        /// around a FileNotFoundException still matches. Every comparison is a case-insensitive
        /// substring search for the ProtectedData assembly name.
        /// </summary>
        private static bool IsMissingProtectedDataAssemblyException(Exception ex)
        {
            for (Exception current = ex; current != null; current = current.InnerException)
            {
                // For the file-load exception types the name can appear either in FileName or only
                // in the message text, so both are checked.
                if (current is FileNotFoundException fileNotFound)
                {
                    string fileName = fileNotFound.FileName ?? string.Empty;
                    string message = fileNotFound.Message ?? string.Empty;
                    if (fileName.IndexOf("System.Security.Cryptography.ProtectedData", StringComparison.OrdinalIgnoreCase) >= 0
                        || message.IndexOf("System.Security.Cryptography.ProtectedData", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return true;
                    }
                }

                if (current is FileLoadException fileLoad)
                {
                    string fileName = fileLoad.FileName ?? string.Empty;
                    string message = fileLoad.Message ?? string.Empty;
                    if (fileName.IndexOf("System.Security.Cryptography.ProtectedData", StringComparison.OrdinalIgnoreCase) >= 0
                        || message.IndexOf("System.Security.Cryptography.ProtectedData", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return true;
                    }
                }

                // Catches any other exception type whose message names the assembly.
                if ((current.Message ?? string.Empty).IndexOf("System.Security.Cryptography.ProtectedData", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// Initializes a new license manager instance with a custom validator.
        public SolletroLicenseManager(SolletroLicenseManagerOptions options, ILicenseKeyValidator licenseValidator)
        {
            // This check comes first, before options.Clone() is called.
            if (options == null)
            {
                throw new ArgumentNullException(nameof(options));
            }

            // Must exist before ReloadLicense at the end of the constructor, which locks on it.
            _syncRoot = new object();
            _options = options.Clone();
            _log = _options.ResolveLogger();
            _licenseValidator = licenseValidator ?? new KeygenLicenseValidator(_options);
            // Sets a free-tier default before any file access, so the cache is populated even
            // before the load runs.
            _cachedLicenseInfo = LicenseInfoFactory.CreateFreeTier(_options.ProductDisplayName);

            string storageDirectoryPath = _options.ResolveStorageDirectoryPath();
            string storageFileName = _options.ResolveStorageFileName();
            _licenseFilePath = Path.Combine(storageDirectoryPath, storageFileName);
            // Creates the storage directory up front so later File.WriteAllBytes or WriteAllText
            // calls do not fail on a missing folder; it does nothing if the folder already exists.
            Directory.CreateDirectory(storageDirectoryPath);

            _log.Normal(
                "License manager initialized. StoragePath=" + _licenseFilePath +
                ", ProductDisplayName=" + (_options.ProductDisplayName ?? string.Empty) +
                ", CompanyName=" + (_options.CompanyName ?? string.Empty) +
                ", AppName=" + (_options.ApplicationName ?? string.Empty));

            // Loads any stored license at construction. Load failures end in the free tier instead
            // of an exception.
            ReloadLicense();
        }

        /// <summary>
        /// Gets whether the current state is Pro.
        /// </summary>
        public bool IsPro
        {
            get
            {
                // Reads the snapshot once so all three checks test the same object, even if
                // another thread swaps the cache in between.
                LicenseInfo info = CurrentLicenseInfo;
                return info != null && info.IsValid && info.LicenseType == LicenseType.Pro;
            }
        }

        /// Gets the application name used for storage scoping.
        public string ApplicationName
        {
            get { return _options.ApplicationName; }
        }

        /// Gets the company name.
        public string CompanyName
        {
            get { return _options.CompanyName; }
        }

        /// Gets the product display name used in messages.
        public string ProductDisplayName
        {
            get { return _options.ProductDisplayName; }
        }

        /// Gets the checkout URL.
        public string CheckoutUrl
        {
            get { return _options.ResolveCheckoutUrl(); }
        }

        /// Gets the FastSpring product identifier associated with this instance.
        public string FastSpringProductId
        {
            get { return _options.FastSpringProductId; }
        }

        /// <summary>
        /// Gets a thread-safe snapshot of the current loaded license information.
        /// </summary>
        public LicenseInfo CurrentLicenseInfo
        {
            get
            {
                lock (_syncRoot)
                {
                    return _cachedLicenseInfo;
                }
            }
        }

        /// <summary>
        /// Computed from IsPro on every access, so it follows the latest reload, activation or
        /// deactivation without any stored state.
        /// </summary>
        public Entitlements CurrentEntitlements
        {
            get
            {
                if (!IsPro)
                {
                    return Entitlements.Free();
                }

                return Entitlements.Pro();
            }
        }

        /// <summary>
        /// Replaces the cache with whatever is on disk now and returns it. The lock keeps a
        /// concurrent activation from writing the file while it is being read or deleted.
        /// </summary>
        public LicenseInfo ReloadLicense()
        {
            lock (_syncRoot)
            {
                _cachedLicenseInfo = LoadStoredLicenseCore();
                _log.Normal(
                    "License reload completed. IsPro=" + (_cachedLicenseInfo != null && _cachedLicenseInfo.LicenseType == LicenseType.Pro).ToString() +
                    ", StoragePath=" + _licenseFilePath);
                return _cachedLicenseInfo;
            }
        }

        /// Activates the provided license key and persists it to local storage when valid.
        public async Task<LicenseOperationResult> ActivateLicenseAsync(string licenseKey)
        {
            // Only the masked form is ever logged; the full key goes only to the validator and
            // into the stored record.
            string maskedLicenseKey = MaskLicenseKey(licenseKey);
            _log.Normal("License activation requested. Key=" + maskedLicenseKey);

            // Validation runs outside the lock, so a slow validator does not block readers of
            // CurrentLicenseInfo.
            LicenseOperationResult validationResult = await _licenseValidator
                .ValidateLicenseKeyAsync(licenseKey)
                .ConfigureAwait(false);

            if (!validationResult.IsSuccess)
            {
                _log.Error(
                    "License activation failed during validation. Key=" + maskedLicenseKey +
                    ", Message=" + (validationResult.Message ?? string.Empty));
                return validationResult;
            }

            LicenseInfo activatedInfo = validationResult.LicenseInfo;
            // The validator's success flag alone is not enough; a result without a valid
            // LicenseInfo is turned into a failure here, so the file is never written from
            // incomplete data.
            if (activatedInfo == null || !activatedInfo.IsValid)
            {
                _log.Error(
                    "License activation failed: validator returned invalid license payload. Key=" + maskedLicenseKey);
                return new LicenseOperationResult
                {
                    IsSuccess = false,
                    Message = "Validated license data was not returned."
                };
            }

            try
            {
                // Only the fields in this record are persisted. BuildLicenseInfoFromRecord later
                // rebuilds LicenseInfo from them and sets IsValid to true on its own.
                StoredLicenseRecord record = new StoredLicenseRecord
                {
                    LicenseType = activatedInfo.LicenseType,
                    LicenseKey = activatedInfo.LicenseKey,
                    CustomerName = activatedInfo.CustomerName,
                    ExpiryDateUtc = activatedInfo.ExpiryDateUtc,
                    ProductVersion = activatedInfo.ProductVersion,
                    ActivatedAtUtc = DateTime.UtcNow
                };

                // Saving and updating the cache happen under one lock. If SaveStoredLicenseCore
                // throws, the cache keeps its previous value and the catch below reports the
                // failure.
                lock (_syncRoot)
                {
                    SaveStoredLicenseCore(record);
                    _cachedLicenseInfo = BuildLicenseInfoFromRecord(record);
                }

                _log.Normal(
                    "License activation persisted successfully. Key=" + maskedLicenseKey +
                    ", StoragePath=" + _licenseFilePath +
                    ", ExpiryUtc=" + (record.ExpiryDateUtc.HasValue ? record.ExpiryDateUtc.Value.ToString("o") : "none"));

                return new LicenseOperationResult
                {
                    IsSuccess = true,
                    Message = "Pro license activated successfully.",
                    LicenseInfo = CurrentLicenseInfo
                };
            }
            catch (Exception ex)
            {
                _log.Error(ex, "License activation failed while saving local state. Key=" + maskedLicenseKey);
                return new LicenseOperationResult
                {
                    IsSuccess = false,
                    Message = "Failed to save license locally: " + ex.Message
                };
            }
        }

        /// <summary>
        /// Deactivates the current license and reverts to Free tier.
        /// </summary>
        public LicenseOperationResult DeactivateLicense()
        {
            // Deleting the file and resetting the cache share one lock. If File.Delete throws, the
            // cache is left as it was and the failure result carries that unchanged license.
            try
            {
                _log.Normal("License deactivation requested. StoragePath=" + _licenseFilePath);
                lock (_syncRoot)
                {
                    // A missing file is not an error, so deactivating twice still succeeds.
                    if (File.Exists(_licenseFilePath))
                    {
                        File.Delete(_licenseFilePath);
                    }

                    _cachedLicenseInfo = LicenseInfoFactory.CreateFreeTier(_options.ProductDisplayName);
                }

                _log.Normal("License deactivation completed.");
                return new LicenseOperationResult
                {
                    IsSuccess = true,
                    Message = "License deactivated. Free tier is now active.",
                    LicenseInfo = CurrentLicenseInfo
                };
            }
            catch (Exception ex)
            {
                _log.Error(ex, "License deactivation failed.");
                return new LicenseOperationResult
                {
                    IsSuccess = false,
                    Message = "Failed to clear license: " + ex.Message,
                    LicenseInfo = CurrentLicenseInfo
                };
            }
        }

        /// Disposes managed resources owned by this manager.
        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }

            // The validator is disposed only if it implements IDisposable. Nothing else here holds
            // resources.
            IDisposable disposableValidator = _licenseValidator as IDisposable;
            if (disposableValidator != null)
            {
                disposableValidator.Dispose();
            }

            _isDisposed = true;
        }

        /// <summary>
        /// CurrentUser scope ties the ciphertext to the Windows user account that wrote it. No
        /// additional entropy is supplied, so UnprotectString also passes null.
        /// </summary>
        private static byte[] ProtectString(string input)
        {
            return System.Security.Cryptography.ProtectedData.Protect(
                Encoding.UTF8.GetBytes(input),
                null,
                System.Security.Cryptography.DataProtectionScope.CurrentUser);
        }

        /// <summary>
        /// Throws CryptographicException when the bytes were not produced by Protect for this user,
        /// for example on a plaintext fallback file. DecodeStoredLicenseContent relies on that.
        /// </summary>
        private static string UnprotectString(byte[] encryptedBytes)
        {
            byte[] raw = System.Security.Cryptography.ProtectedData.Unprotect(
                encryptedBytes,
                null,
                System.Security.Cryptography.DataProtectionScope.CurrentUser);

            return Encoding.UTF8.GetString(raw);
        }

        /// <summary>
        /// Property names in the JSON come from the DataMember names on StoredLicenseRecord, not
        /// from the C# property names.
        /// </summary>
        private static string SerializeRecord(StoredLicenseRecord record)
        {
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(StoredLicenseRecord));
            using (MemoryStream stream = new MemoryStream())
            {
                serializer.WriteObject(stream, record);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        private static StoredLicenseRecord DeserializeRecord(string content)
        {
            // Blank input, or input that becomes blank after normalization, returns null instead
            // of throwing. LoadStoredLicenseCore treats null as an unparseable file.
            if (string.IsNullOrWhiteSpace(content))
            {
                return null;
            }

            string normalized = NormalizeJsonContent(content);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return null;
            }

            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(StoredLicenseRecord));
            using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(normalized)))
            {
                // Malformed JSON makes ReadObject throw, and LoadStoredLicenseCore's catch turns
                // that into the free tier.
                object deserialized = serializer.ReadObject(stream);
                return deserialized as StoredLicenseRecord;
            }
        }

        /// <summary>
        /// Serializes once and writes either the encrypted form or the same JSON as plaintext.
        /// Exceptions other than a missing ProtectedData assembly, such as IO errors, propagate to
        /// ActivateLicenseAsync's catch.
        /// </summary>
        private void SaveStoredLicenseCore(StoredLicenseRecord record)
        {
            string serialized = SerializeRecord(record);

            try
            {
                byte[] encrypted = ProtectString(serialized);
                File.WriteAllBytes(_licenseFilePath, encrypted);
                _log.Normal(
                    "License file write completed. StoragePath=" + _licenseFilePath +
                    ", Mode=DPAPI, LicenseType=" + record.LicenseType.ToString() +
                    ", ExpiryUtc=" + (record.ExpiryDateUtc.HasValue ? record.ExpiryDateUtc.Value.ToString("o") : "none"));
            }
            catch (Exception ex) when (IsMissingProtectedDataAssemblyException(ex))
            {
                // Written without a byte order mark, although NormalizeJsonContent would also
                // strip one on load.
                File.WriteAllText(_licenseFilePath, serialized, new UTF8Encoding(false));
                _log.Error(ex, "ProtectedData assembly missing. Falling back to plaintext license storage.");
                _log.Normal(
                    "License file write completed. StoragePath=" + _licenseFilePath +
                    ", Mode=PLAINTEXT_FALLBACK" +
                    ", LicenseType=" + record.LicenseType.ToString() +
                    ", ExpiryUtc=" + (record.ExpiryDateUtc.HasValue ? record.ExpiryDateUtc.Value.ToString("o") : "none"));
            }
        }

        /// <summary>
        /// Caller must hold _syncRoot, since it may delete the file. Steps run in order: existence
        /// check, read, decode, parse, key check, expiry check, build. Any exception on the way
        /// yields the free tier.
        /// </summary>
        private LicenseInfo LoadStoredLicenseCore()
        {
            if (!File.Exists(_licenseFilePath))
            {
                _log.Normal("No local license file found. StoragePath=" + _licenseFilePath);
                return LicenseInfoFactory.CreateFreeTier(_options.ProductDisplayName);
            }

            try
            {
                byte[] encryptedBytes = File.ReadAllBytes(_licenseFilePath);
                string content = DecodeStoredLicenseContent(encryptedBytes);
                StoredLicenseRecord record = DeserializeRecord(content);
                // A record without a license key is treated like a missing file, but the file is
                // left in place.
                if (record == null || string.IsNullOrWhiteSpace(record.LicenseKey))
                {
                    _log.Error("Stored license file could not be parsed or contains no license key. StoragePath=" + _licenseFilePath);
                    return LicenseInfoFactory.CreateFreeTier(_options.ProductDisplayName);
                }

                // A null expiry means the license never expires. An expiry equal to the current
                // UTC time already counts as expired.
                if (record.ExpiryDateUtc.HasValue && record.ExpiryDateUtc.Value <= DateTime.UtcNow)
                {
                    _log.Normal(
                        "Stored license is expired and will be deleted. StoragePath=" + _licenseFilePath +
                        ", ExpiryUtc=" + record.ExpiryDateUtc.Value.ToString("o"));
                    // Deletion errors are logged and swallowed inside, so an expired license still
                    // returns the free tier even if the file cannot be removed.
                    TryDeleteStoredLicense();
                    return LicenseInfoFactory.CreateFreeTier(_options.ProductDisplayName);
                }

                _log.Normal(
                    "Stored license loaded successfully. StoragePath=" + _licenseFilePath +
                    ", LicenseType=" + record.LicenseType.ToString() +
                    ", Key=" + MaskLicenseKey(record.LicenseKey));

                return BuildLicenseInfoFromRecord(record);
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Failed to load stored license file. StoragePath=" + _licenseFilePath);
                // Defensive fallback in case storage is corrupted or unreadable.
                return LicenseInfoFactory.CreateFreeTier(_options.ProductDisplayName);
            }
        }

        /// <summary>
        /// Called from LoadStoredLicenseCore while the lock is held, so it takes no lock of its
        /// own.
        /// </summary>
        private void TryDeleteStoredLicense()
        {
            try
            {
                if (File.Exists(_licenseFilePath))
                {
                    File.Delete(_licenseFilePath);
                    _log.Normal("Expired license file deleted. StoragePath=" + _licenseFilePath);
                }
            }
            catch (Exception ex)
            {
                _log.Error(ex, "Failed to delete stored license file. StoragePath=" + _licenseFilePath);
            }
        }

        /// <summary>
        /// Marks every license built from a record as valid; expiry and key checks happen before
        /// this in LoadStoredLicenseCore. Blank text fields get placeholder values, and a blank
        /// ProductVersion falls back to the product display name.
        /// </summary>
        private LicenseInfo BuildLicenseInfoFromRecord(StoredLicenseRecord record)
        {
            if (record == null)
            {
                return LicenseInfoFactory.CreateFreeTier(_options.ProductDisplayName);
            }

            return new LicenseInfo
            {
                LicenseType = record.LicenseType,
                LicenseKey = string.IsNullOrWhiteSpace(record.LicenseKey) ? "UNKNOWN" : record.LicenseKey,
                CustomerName = string.IsNullOrWhiteSpace(record.CustomerName) ? "Licensed User" : record.CustomerName,
                ExpiryDateUtc = record.ExpiryDateUtc,
                IsValid = true,
                ProductVersion = string.IsNullOrWhiteSpace(record.ProductVersion)
                    ? _options.ProductDisplayName
                    : record.ProductVersion
            };
        }

        /// <summary>
        /// Keeps the last four characters and replaces the rest with asterisks. For example,
        /// "ABCD-1234-WXYZ" (14 characters) becomes ten asterisks followed by "WXYZ", while a key
        /// of three characters or fewer is returned whole.
        /// </summary>
        internal static string MaskLicenseKey(string licenseKey)
        {
            if (string.IsNullOrWhiteSpace(licenseKey))
            {
                return "<empty>";
            }

            int tailLength = Math.Min(4, licenseKey.Length);
            string tail = licenseKey.Substring(licenseKey.Length - tailLength, tailLength);
            return new string('*', Math.Max(0, licenseKey.Length - tailLength)) + tail;
        }

        /// <summary>
        /// The on-disk JSON shape. Changing any DataMember Name means existing stored files no
        /// longer fill that property when read.
        /// </summary>
        [DataContract]
        private sealed class StoredLicenseRecord
        {
            /// Gets or sets the persisted license type.
            [DataMember(Name = "licenseType")]
            public LicenseType LicenseType { get; set; }

            /// Gets or sets the persisted license key.
            [DataMember(Name = "licenseKey")]
            public string LicenseKey { get; set; }

            /// Gets or sets the persisted customer name.
            [DataMember(Name = "customerName")]
            public string CustomerName { get; set; }

            /// Gets or sets the persisted UTC expiry timestamp.
            [DataMember(Name = "expiryDateUtc")]
            public DateTime? ExpiryDateUtc { get; set; }

            /// Gets or sets the persisted product version label.
            [DataMember(Name = "productVersion")]
            public string ProductVersion { get; set; }

            /// Gets or sets the UTC timestamp when the local record was created.
            [DataMember(Name = "activatedAtUtc")]
            public DateTime ActivatedAtUtc { get; set; }
        }
    }
}
