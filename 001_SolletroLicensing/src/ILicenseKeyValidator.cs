/*
 * Contract for asynchronously checking a license key and reporting the operation result.
 */
using System.Threading.Tasks;

namespace Solletro.Licensing
{
    public interface ILicenseKeyValidator
    {
        Task<LicenseOperationResult> ValidateLicenseKeyAsync(string licenseKey);
    }
}
