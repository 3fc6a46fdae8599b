// Stand-in for the licence check, which is not part of this source: it refuses every licence
// name and key, so no key passes and only the trial (no key) is left.

namespace Oblatix.ManicTime.Server;

internal class LicenseDataProvider : ILicenseDataProvider
{
    public LicenseInfo GetFromLicenseKey(string licenseName, string licenseKey) => null;
}
