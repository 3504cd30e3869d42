/*
 * What the current license grants: the Free tier or the Pro tier.
 */
namespace Solletro.Licensing
{
    public sealed class Entitlements
    {
        private Entitlements(LicenseType tier)
        {
            Tier = tier;
        }

        public LicenseType Tier { get; }

        public static Entitlements Free()
        {
            return new Entitlements(LicenseType.Free);
        }

        public static Entitlements Pro()
        {
            return new Entitlements(LicenseType.Pro);
        }
    }
}
