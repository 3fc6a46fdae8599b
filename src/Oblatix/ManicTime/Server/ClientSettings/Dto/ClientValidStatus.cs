using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

[JsonConverter(typeof(StringEnumConverter))]
public enum ClientValidStatus
{
    Valid,
    Invalid,

    /// <summary>
    /// The user exists, but every account of it is locked to another client.
    /// </summary>
    NoUser
}
