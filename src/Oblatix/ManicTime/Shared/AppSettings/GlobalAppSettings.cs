/*
 * Holds the settings file as a JSON tree loaded once in the constructor, or an empty tree when the
 * file does not exist. Readers get snapshots over the current tree. Writers take the one-slot
 * semaphore through GetUpdaterAsync, edit a deep copy and commit it, and the slot stays taken
 * until ReleaseUpdater is called. Subscribers are called on the committing thread with the new
 * snapshot.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// The server's settings, kept in one JSON file. Snapshots are immutable; an updater works on a copy
/// and CommitAsync writes the file back, swaps the current settings and calls the subscribers.
/// </summary>
public class GlobalAppSettings
{
    private readonly SemaphoreSlim _updateLock = new(1, 1);
    private readonly List<Action<IGlobalAppSettingsSnapshot>> _subscribers = new();
    /// <summary>
    /// Replaced, never edited, on commit, so a snapshot made before a commit keeps reading the old
    /// tree.
    /// </summary>
    private JObject _root;

    public GlobalAppSettings(string filePath)
    {
        FilePath = Path.GetFullPath(filePath);
        _root = File.Exists(FilePath) ? JObject.Parse(File.ReadAllText(FilePath)) : new JObject();
    }

    public string FilePath { get; }

    public string ActiveDirectorySearchRoot => GetSnapshot().Get<string>("activeDirectory.searchRoot");

    public bool ActiveDirectoryDepartmentApplyTeamNameFormat =>
        GetSnapshot().Get<bool>("activeDirectory.departmentApplyTeamNameFormat");

    public string ActiveDirectoryDepartmentTeamNameFormat =>
        GetSnapshot().Get<string>("activeDirectory.departmentTeamNameFormat");

    public IGlobalAppSettingsSnapshot GetSnapshot() => new GlobalAppSettingsSnapshot(_root, Path.GetDirectoryName(FilePath));

    /// <summary>
    /// The server keeps one settings scope, so the global scope is the file itself.
    /// </summary>
    public IGlobalAppSettingsSnapshot GetSnapshotForGlobalScope(string environmentId, bool useCache) => GetSnapshot();

    public async Task<GlobalAppSettingsUpdater> GetUpdaterAsync(CancellationToken cancellationToken = default)
    {
        await _updateLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        return new GlobalAppSettingsUpdater(this, (JObject)_root.DeepClone());
    }

    public Task<GlobalAppSettingsUpdater> GetUpdaterForGlobalScopeAsync(CancellationToken cancellationToken = default) =>
        GetUpdaterAsync(cancellationToken);

    public IDisposable Subscribe(Action<IGlobalAppSettingsSnapshot> onChanged)
    {
        lock (_subscribers)
            _subscribers.Add(onChanged);
        return new Subscription(() =>
        {
            lock (_subscribers)
                _subscribers.Remove(onChanged);
        });
    }

    internal async Task CommitAsync(JObject root, CancellationToken cancellationToken)
    {
        // The file is written before the in-memory tree changes, so a failed write throws and
        // leaves the current settings as they were.
        await File.WriteAllTextAsync(FilePath, root.ToString(Formatting.Indented), cancellationToken).ConfigureAwait(false);
        // A fresh copy keeps later edits to the committed tree from reaching the settings.
        _root = (JObject)root.DeepClone();
        Action<IGlobalAppSettingsSnapshot>[] subscribers;
        // Subscribers are copied under the lock and called outside it, so a callback that
        // subscribes or unsubscribes does not change the list being iterated.
        lock (_subscribers)
            subscribers = _subscribers.ToArray();
        var snapshot = GetSnapshot();
        foreach (var subscriber in subscribers)
            subscriber(snapshot);
    }

    internal void ReleaseUpdater() => _updateLock.Release();

    private sealed class Subscription(Action dispose) : IDisposable
    {
        public void Dispose() => dispose();
    }
}
