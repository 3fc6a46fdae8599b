namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

/// <summary>
/// The settings file handed to the trackers that connect to this server.
/// </summary>
public class DeploymentFileDto
{
    public ClientSettingsServerDto Server { get; set; }

    /// <summary>
    /// "forbid" stops the tracker's user from overriding these settings.
    /// </summary>
    public string _override { get; set; }
}
