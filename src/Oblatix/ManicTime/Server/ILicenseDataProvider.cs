namespace Oblatix.ManicTime.Server;

internal interface ILicenseDataProvider
{
    /// <summary>
    /// Checks a licence name and key; null when the key does not pass.
    /// </summary>
    LicenseInfo GetFromLicenseKey(string licenseName, string licenseKey);
}
