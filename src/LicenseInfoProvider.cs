/*
 * Reads the licensing entry from the global client settings, parses its key string with
 * LicenseKey.Parse and builds LicenseLimits from it. A missing or unparsable key, or no data from
 * the license data provider, yields null, while a key of the none kind returns LicenseLimits.ryp
 * without querying the provider.
 */
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Server;

internal class LicenseInfoProvider
{
    readonly GlobalAppSettings globalAppSettings;
    readonly ILicenseDataProvider licenseDataProvider;

    public LicenseInfoProvider(GlobalAppSettings globalAppSettings, ILicenseDataProvider lichk)
    {
        this.globalAppSettings = globalAppSettings;
        this.licenseDataProvider = lichk;
    }

    public LicenseLimits? ResolveLicense()
    {
        var clntSettings = this.globalAppSettings.GetSnapshotForGlobalScope(null, false).GetClientSettings().DeserializeGlobal();

        var licDto = clntSettings?.Licensing;
        DeploymentFileHelper.AssertNotNull(licDto, false);

        var decodedKey = LicenseKey.Parse(licDto?.License);

        if (decodedKey is null)
            return null;

        if (decodedKey.Kind == LicenseType.none)
            return LicenseLimits.ryp;
        
        // Parse yields only the none or valid kind, so both parts here come from splitting on
        // "&hash=".
        var licenseOptions = this.licenseDataProvider.GetFromLicenseKey(decodedKey.FirstPart, decodedKey.SecondPart);

        if (licenseOptions is null)
            return null;

        return new LicenseLimits(decodedKey, licenseOptions);
    }
}
