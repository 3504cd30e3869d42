/*
 * Builds the Free-tier license a product falls back to when no valid stored license exists.
 */
namespace Solletro.Licensing
{
    public static class LicenseInfoFactory
    {
        public static LicenseInfo CreateFreeTier(string productDisplayName)
        {
            return new LicenseInfo
            {
                LicenseType = LicenseType.Free,
                LicenseKey = string.Empty,
                CustomerName = string.Empty,
                ExpiryDateUtc = null,
                IsValid = true,
                ProductVersion = productDisplayName ?? string.Empty
            };
        }
    }
}
