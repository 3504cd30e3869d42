/*
 * The license a product currently runs under: its tier, key, holder, optional UTC expiry, whether it
 * is valid, and the product version label it was issued for.
 */
using System;

namespace Solletro.Licensing
{
    public sealed class LicenseInfo
    {
        public LicenseType LicenseType { get; set; }

        public string LicenseKey { get; set; }

        public string CustomerName { get; set; }

        public DateTime? ExpiryDateUtc { get; set; }

        public bool IsValid { get; set; }

        public string ProductVersion { get; set; }
    }
}
