namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

public class ClientLicensingDto
{
    /// <summary>
    /// The licence key as LicenseKey.BuildKey writes it.
    /// </summary>
    public string License { get; set; }
}
