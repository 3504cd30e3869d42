/*
 * Contract for a license manager that exposes product identity, checkout details, the current
 * license and its entitlements. It can reload the license, activate one asynchronously by key and
 * deactivate it synchronously.
 */
using System.Threading.Tasks;

namespace Solletro.Licensing
{
    public interface ILicenseManager
    {
        bool IsPro { get; }

        string ApplicationName { get; }

        string CompanyName { get; }

        string ProductDisplayName { get; }

        string CheckoutUrl { get; }

        string FastSpringProductId { get; }

        LicenseInfo CurrentLicenseInfo { get; }

        Entitlements CurrentEntitlements { get; }

        LicenseInfo ReloadLicense();

        Task<LicenseOperationResult> ActivateLicenseAsync(string licenseKey);

        LicenseOperationResult DeactivateLicense();
    }
}
