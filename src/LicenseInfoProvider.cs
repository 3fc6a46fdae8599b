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
        DeploymentFileHelper.xky(licDto);

        var decodedKey = LicenseKey.Parse(licDto?.License);

        if (decodedKey is null)
            return null;

        if (decodedKey.Kind == LicenseType.none)
            return LicenseLimits.ryp;
        
        var licenseOptions = this.licenseDataProvider.__n71394a12a41de5bfdcc1a7e6(decodedKey.FirstPart, decodedKey.SecondPart);

        if (licenseOptions is null)
            return null;

        return new LicenseLimits(decodedKey, licenseOptions);
    }
}
