using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Oblatix.ManicTime.Server.Settings;

/// <summary>
/// A work time that differs from the default, for the user or team its key names ("User-42"); the
/// other values are kept as they are.
/// </summary>
public class CustomWorkTime
{
    public string UserKey { get; set; }

    [JsonExtensionData]
    public IDictionary<string, JToken> Values { get; set; }
}
