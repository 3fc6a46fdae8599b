namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

/// <summary>
/// The global part of the client settings kept in the settings file.
/// </summary>
public class ClientSettingsDto
{
    public ClientLicensingDto Licensing { get; set; }
}
