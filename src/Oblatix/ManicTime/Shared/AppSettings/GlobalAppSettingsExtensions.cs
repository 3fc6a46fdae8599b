/*
 * Typed readers for the deploymentContent and clientSettings sections of a settings snapshot, plus
 * conversion of the client settings object to its DTO.
 */
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.ClientSettings.Dto;

namespace Oblatix.ManicTime.Shared.AppSettings;

public static class GlobalAppSettingsExtensions
{
    public static DeploymentFileDto GetDeploymentContent(this IGlobalAppSettingsSnapshot settings) =>
        settings.Get<DeploymentFileDto>("deploymentContent");

    public static JObject GetClientSettings(this IGlobalAppSettingsSnapshot settings) => settings.Get<JObject>("clientSettings");

    /// <summary>
    /// A null object, as a missing section gives, yields null instead of throwing.
    /// </summary>
    public static ClientSettingsDto DeserializeGlobal(this JObject clientSettings) => clientSettings?.ToObject<ClientSettingsDto>();
}
