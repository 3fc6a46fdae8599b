using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server;

/// <summary>
/// Writes the licence key into the client licensing of the settings file.
/// </summary>
internal class LicenseWriter : ILicenseWriter
{
    private readonly GlobalAppSettings _appSettings;

    public LicenseWriter(GlobalAppSettings appSettings)
    {
        _appSettings = appSettings;
    }

    public async Task WriteLicenseAsync(LicenseKey key, CancellationToken cancellationToken)
    {
        using var updater = await _appSettings.GetUpdaterForGlobalScopeAsync(cancellationToken);
        updater.Set("clientSettings.licensing.license", key.BuildKey());
        await updater.CommitAsync(cancellationToken);
    }
}
