using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// Changes a copy of the settings; nothing is written until CommitAsync. Disposing lets the next
/// updater in.
/// </summary>
public sealed class GlobalAppSettingsUpdater : IDisposable
{
    private static readonly JsonSerializer Serializer = JsonSerializer.Create(new JsonSerializerSettings
    {
        ContractResolver = new CamelCasePropertyNamesContractResolver(),
        NullValueHandling = NullValueHandling.Ignore
    });

    private readonly GlobalAppSettings _owner;
    private readonly JObject _root;
    private bool _disposed;

    internal GlobalAppSettingsUpdater(GlobalAppSettings owner, JObject root)
    {
        _owner = owner;
        _root = root;
    }

    public T Get<T>(string path) => new GlobalAppSettingsSnapshot(_root, "").Get<T>(path);

    /// <summary>
    /// Sets the value at a dotted path, creating the objects on the way; null removes it. Objects are
    /// written with camel-case names.
    /// </summary>
    public void Set(string path, object value)
    {
        var names = path.Split('.');
        var parent = _root;
        foreach (var name in names[..^1])
        {
            if (parent[name] is not JObject child)
                parent[name] = child = new JObject();
            parent = child;
        }

        if (value == null)
            parent.Remove(names[^1]);
        else
            parent[names[^1]] = JToken.FromObject(value, Serializer);
    }

    public Task CommitAsync(CancellationToken cancellationToken = default) => _owner.CommitAsync(_root, cancellationToken);

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _owner.ReleaseUpdater();
    }
}
