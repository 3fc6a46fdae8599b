/*
 * Read-only view of a parsed settings JSON object and the folder that its relative paths are
 * resolved against.
 */
using Newtonsoft.Json.Linq;

namespace Oblatix.ManicTime.Shared.AppSettings;

public class GlobalAppSettingsSnapshot : IGlobalAppSettingsSnapshot
{
    private readonly JObject _root;
    private readonly string _directory;

    public GlobalAppSettingsSnapshot(JObject root, string directory)
    {
        _root = root;
        _directory = directory;
    }

    public T Get<T>(string path)
    {
        var token = _root.SelectToken(path);
        // A missing token and a JSON null both give default(T), so a value type reads as 0 or
        // false.
        return token == null || token.Type == JTokenType.Null ? default : token.ToObject<T>();
    }

    public string ResolvePath(string path) => Path.GetFullPath(Path.Combine(_directory, path));
}
