/*
 * Default license key validator. It asks the Keygen licensing API at the configured ApiBaseUrl
 * whether a key is valid (POST accounts/{AccountId}/licenses/actions/validate-key) and turns the
 * answer's meta.valid, meta.code and meta.detail into a LicenseOperationResult. A valid key yields a
 * Pro license built from the answer's data.attributes; an unreachable server or an unreadable answer
 * yields a failed result that says so.
 */
using Solletro.Logging;
using System;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;

namespace Solletro.Licensing
{
    /// <summary>
    /// Works from a clone of the options taken at construction and from one HttpClient that it
    /// holds until Dispose, so a single instance serves many validations. ValidateLicenseKeyAsync
    /// builds the request from the private data-contract classes, Serialize turns it into JSON, and
    /// Deserialize reads the answer into the mirror classes below. The result is decided in a fixed
    /// order: first a transport failure, then an answer without meta or with an unreadable expiry,
    /// then meta.valid. Exceptions of any other type are not caught and reach the caller.
    /// </summary>
    public sealed class KeygenLicenseValidator : ILicenseKeyValidator, IDisposable
    {
        private const string JsonApiMediaType = "application/vnd.api+json";

        private readonly SolletroLicenseManagerOptions _options;
        private readonly ISolletroLogger _log;
        private readonly HttpClient _httpClient;

        /// <summary>
        /// A null options object throws at once. Nothing else is checked here, so a missing
        /// AccountId or ApiBaseUrl only shows in the URL built on each call.
        /// </summary>
        public KeygenLicenseValidator(SolletroLicenseManagerOptions options)
        {
            if (options == null)
            {
                throw new ArgumentNullException(nameof(options));
            }

            _options = options.Clone();
            _log = _options.ResolveLogger();
            // This client is reused by every call and released only by Dispose, so whoever owns
            // the validator must dispose it.
            _httpClient = new HttpClient();
        }

        public async Task<LicenseOperationResult> ValidateLicenseKeyAsync(string licenseKey)
        {
            // The key is masked once, before the try, so the catch blocks below can log it too.
            // The unmasked key goes only into the request body and the returned LicenseInfo.
            string maskedLicenseKey = SolletroLicenseManager.MaskLicenseKey(licenseKey);
            // Trailing slashes of the base are trimmed before the path is added. A base of
            // "base/v1/" with AccountId "acme" gives
            // "base/v1/accounts/acme/licenses/actions/validate-key".
            string url = (_options.ApiBaseUrl ?? string.Empty).TrimEnd('/') +
                         "/accounts/" + _options.AccountId + "/licenses/actions/validate-key";

            // A null key is sent as an empty string. A blank ProductId leaves Scope null, and
            // because scope has EmitDefaultValue false the body is then just
            // {"meta":{"key":"..."}}.
            ValidateKeyRequest body = new ValidateKeyRequest
            {
                Meta = new ValidateKeyRequestMeta
                {
                    Key = licenseKey ?? string.Empty,
                    Scope = string.IsNullOrWhiteSpace(_options.ProductId)
                        ? null
                        : new ValidateKeyScope { Product = _options.ProductId }
                }
            };

            ValidateKeyResponse answer;
            DateTime? expiryDateUtc = null;
            try
            {
                _log.Normal("License key validation requested. Key=" + maskedLicenseKey + ", Url=" + url);
                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, url))
                {
                    request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(JsonApiMediaType));
                    if (!string.IsNullOrWhiteSpace(_options.ProductToken))
                    {
                        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _options.ProductToken);
                    }

                    request.Content = new StringContent(Serialize(body), Encoding.UTF8);
                    // StringContent set its own text/plain type with a UTF-8 charset. That type is
                    // replaced here by the JSON:API type, which carries no charset parameter.
                    request.Content.Headers.ContentType = new MediaTypeHeaderValue(JsonApiMediaType);

                    using (HttpResponseMessage response = await _httpClient.SendAsync(request).ConfigureAwait(false))
                    {
                        // The status code is not checked: any body is parsed, and only an answer
                        // that lacks meta fails. For example, a 404 whose body holds only errors
                        // ends in the second catch as "The answer (HTTP 404) holds no validation
                        // result."
                        string content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        answer = Deserialize(content);
                        if (answer == null || answer.Meta == null)
                        {
                            throw new SerializationException(
                                "The answer (HTTP " + (int)response.StatusCode + ") holds no validation result.");
                        }
                    }
                }

                string expiry = answer.Data?.Attributes?.Expiry;
                if (!string.IsNullOrWhiteSpace(expiry))
                {
                    // A timestamp without an offset is taken as UTC, and one with an offset is
                    // shifted to UTC, so the value has Kind Utc. An unparseable value throws
                    // FormatException, which fails the call even when meta.valid is true.
                    expiryDateUtc = DateTime.Parse(
                        expiry,
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
                }
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
            {
                // HttpClient also throws TaskCanceledException when its timeout runs out, so a
                // slow server is reported as unreachable too.
                _log.Error(ex, "License server unreachable. Key=" + maskedLicenseKey + ", Url=" + url);
                return new LicenseOperationResult
                {
                    IsSuccess = false,
                    Message = "The license server could not be reached: " + ex.Message
                };
            }
            catch (Exception ex) when (ex is SerializationException || ex is FormatException)
            {
                // SerializationException comes from malformed JSON or from the missing-meta check
                // above; FormatException comes from the expiry.
                _log.Error(ex, "License server answer could not be read. Key=" + maskedLicenseKey);
                return new LicenseOperationResult
                {
                    IsSuccess = false,
                    Message = "The license server's answer could not be read: " + ex.Message
                };
            }

            // Both catch blocks return, so from here on answer and answer.Meta are non-null.
            if (!answer.Meta.Valid)
            {
                // Detail is preferred over Code. With Detail blank and Code "NOT_FOUND" the
                // message reads "The license key is not valid: NOT_FOUND."; with both null it ends
                // in "no reason given."
                string reason = string.IsNullOrWhiteSpace(answer.Meta.Detail) ? answer.Meta.Code : answer.Meta.Detail;
                _log.Error(
                    "License key refused by the license server. Key=" + maskedLicenseKey +
                    ", Code=" + (answer.Meta.Code ?? string.Empty) + ", Detail=" + (answer.Meta.Detail ?? string.Empty));
                return new LicenseOperationResult
                {
                    IsSuccess = false,
                    Message = "The license key is not valid: " + (reason ?? "no reason given") + "."
                };
            }

            _log.Normal("License key accepted by the license server. Key=" + maskedLicenseKey);
            // LicenseType is always Pro, because nothing in the answer is read to choose a tier.
            // CustomerName is null when data or its attributes are absent, and ProductVersion
            // comes from the options, not from the server.
            return new LicenseOperationResult
            {
                IsSuccess = true,
                Message = "The license key is valid.",
                LicenseInfo = new LicenseInfo
                {
                    LicenseType = LicenseType.Pro,
                    LicenseKey = licenseKey,
                    CustomerName = answer.Data?.Attributes?.Name,
                    ExpiryDateUtc = expiryDateUtc,
                    IsValid = true,
                    ProductVersion = _options.ProductDisplayName
                }
            };
        }

        public void Dispose()
        {
            _httpClient.Dispose();
        }

        private static string Serialize(ValidateKeyRequest body)
        {
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(ValidateKeyRequest));
            using (MemoryStream stream = new MemoryStream())
            {
                serializer.WriteObject(stream, body);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        /// <summary>
        /// A blank body gives null instead of an exception, and the caller turns that into the
        /// missing-result error.
        /// </summary>
        private static ValidateKeyResponse Deserialize(string content)
        {
            if (string.IsNullOrWhiteSpace(content))
            {
                return null;
            }

            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(ValidateKeyResponse));
            using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(content)))
            {
                return serializer.ReadObject(stream) as ValidateKeyResponse;
            }
        }

        [DataContract]
        private sealed class ValidateKeyRequest
        {
            [DataMember(Name = "meta")]
            public ValidateKeyRequestMeta Meta { get; set; }
        }

        [DataContract]
        private sealed class ValidateKeyRequestMeta
        {
            [DataMember(Name = "key")]
            public string Key { get; set; }

            [DataMember(Name = "scope", EmitDefaultValue = false)]
            public ValidateKeyScope Scope { get; set; }
        }

        [DataContract]
        private sealed class ValidateKeyScope
        {
            [DataMember(Name = "product")]
            public string Product { get; set; }
        }

        [DataContract]
        private sealed class ValidateKeyResponse
        {
            [DataMember(Name = "meta")]
            public ValidateKeyResponseMeta Meta { get; set; }

            [DataMember(Name = "data")]
            public LicenseData Data { get; set; }
        }

        [DataContract]
        private sealed class ValidateKeyResponseMeta
        {
            /// <summary>
            /// An answer without "valid" leaves this false, so it counts as a refusal.
            /// </summary>
            [DataMember(Name = "valid")]
            public bool Valid { get; set; }

            [DataMember(Name = "code")]
            public string Code { get; set; }

            [DataMember(Name = "detail")]
            public string Detail { get; set; }
        }

        [DataContract]
        private sealed class LicenseData
        {
            [DataMember(Name = "attributes")]
            public LicenseAttributes Attributes { get; set; }
        }

        [DataContract]
        private sealed class LicenseAttributes
        {
            [DataMember(Name = "name")]
            public string Name { get; set; }

            [DataMember(Name = "expiry")]
            public string Expiry { get; set; }
        }
    }
}
