/*
 * Holds the server settings as one JSON object, loaded from the data folder once at construction;
 * the file is created with defaults when missing. Readers get immutable snapshots. The current
 * snapshot is replayed to each new subscriber and a new one is published on every commit. Writers
 * take an Updater, which holds a single lock and edits a deep copy. CommitAsync saves the file and
 * publishes the copy. Dispose releases the lock, so an Updater that is never disposed blocks every
 * later one.
 */
using System.Reactive.Subjects;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Oblatix.ManicTime.Shared.AppSettings;

public interface IGlobalAppSettingsSnapshot
{
    T? Get<T>(string key);
}

/// <summary>
/// Server settings kept as one JSON object in &lt;dataDir&gt;/ServerSettings.json.
/// </summary>
public class GlobalAppSettings : IObservable<IGlobalAppSettingsSnapshot>
{
    public const string FileName = "ServerSettings.json";
    /// <summary>
    /// Only written when the settings file does not exist yet.
    /// </summary>
    private static readonly JObject Defaults = new() { ["authenticationType"] = "ManicTime" };

    private readonly string _dataDir;
    private readonly SemaphoreSlim _updateLock = new(1, 1);
    private readonly BehaviorSubject<IGlobalAppSettingsSnapshot> _snapshots;

    public GlobalAppSettings(string dataDir)
    {
        // A full path, so "dataDir" reads give an absolute folder.
        _dataDir = Path.GetFullPath(dataDir);
        var file = Path.Combine(_dataDir, FileName);
        if (!File.Exists(file))
        {
            Directory.CreateDirectory(_dataDir);
            File.WriteAllText(file, Defaults.ToString(Formatting.Indented));
        }

        _snapshots = new(new Snapshot(JObject.Parse(File.ReadAllText(file)), _dataDir));
    }

    public IGlobalAppSettingsSnapshot GetSnapshot() => _snapshots.Value;

    public IGlobalAppSettingsSnapshot GetSnapshotForGlobalScope() => GetSnapshot();

    public Task<Updater> GetUpdaterAsync() => GetUpdaterForGlobalScopeAsync();

    public async Task<Updater> GetUpdaterForGlobalScopeAsync()
    {
        await _updateLock.WaitAsync().ConfigureAwait(false);
        // The lock is taken before the copy, so each updater starts from the last committed
        // values. This call has no cancellation and waits as long as another updater is alive.
        return new Updater(this, (JObject)((Snapshot)GetSnapshot()).Values.DeepClone());
    }

    public IDisposable Subscribe(IObserver<IGlobalAppSettingsSnapshot> observer) => _snapshots.Subscribe(observer);

    private sealed record Snapshot(JObject Values, string DataDir) : IGlobalAppSettingsSnapshot
    {
        /// <summary>
        /// "dataDir" comes from the folder path, not from the JSON. The cast throws
        /// InvalidCastException when T is not string-compatible.
        /// </summary>
        public T? Get<T>(string key) => key == "dataDir" ? (T)(object)DataDir : Read<T>(Values, key);
    }

    private static T? Read<T>(JObject values, string key)
    {
        // SelectToken treats the key as a JSON path, so "a.b" reads the nested value b inside a.
        var token = values.SelectToken(key);
        // A missing key or an explicit null gives default(T).
        return token == null || token.Type == JTokenType.Null ? default : token.ToObject<T>();
    }

    public sealed class Updater : IGlobalAppSettingsSnapshot, IDisposable
    {
        private readonly GlobalAppSettings _owner;
        private readonly JObject _values;
        private bool _disposed;

        internal Updater(GlobalAppSettings owner, JObject values)
        {
            _owner = owner;
            _values = values;
        }

        /// <summary>
        /// Reads the uncommitted values, so an earlier Set is visible here but not in GetSnapshot.
        /// </summary>
        public T? Get<T>(string key) => key == "dataDir" ? (T)(object)_owner._dataDir : Read<T>(_values, key);

        public void Set(string key, object? value)
        {
            var parts = key.Split('.');
            var parent = _values;
            // Missing or non-object intermediate parts are replaced by new objects. For example,
            // Set("clientSettings.licensing.license", "k") on {} gives
            // {"clientSettings":{"licensing":{"license":"k"}}}.
            foreach (var part in parts[..^1])
            {
                parent = parent[part] as JObject ?? (JObject)(parent[part] = new JObject());
            }

            parent[parts[^1]] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
        }

        public async Task CommitAsync(CancellationToken cancellationToken = default)
        {
            var file = Path.Combine(_owner._dataDir, FileName);
            // The file is written before the snapshot is published, so a failed write publishes
            // nothing.
            await File.WriteAllTextAsync(file, _values.ToString(Formatting.Indented), cancellationToken).ConfigureAwait(false);
            // The values are cloned again, so later Set calls on this updater do not change the
            // published snapshot.
            _owner._snapshots.OnNext(new Snapshot((JObject)_values.DeepClone(), _owner._dataDir));
        }

        public void Dispose()
        {
            // The flag makes a second Dispose a no-op, so the lock is released only once.
            if (!_disposed)
            {
                _disposed = true;
                _owner._updateLock.Release();
            }
        }
    }
}
