/*
 * The license tiers a product can run under: Free or Pro.
 */
namespace Solletro.Licensing
{
    public enum LicenseType
    {
        Free,
        Pro
    }
}
