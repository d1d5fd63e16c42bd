// Stand-in for Microsoft.Maui.Storage.Preferences (MAUI Essentials): key/value pairs persisted to
// preferences.json in the app data folder (FileSystem.AppDataDirectory).
using System.Globalization;
using System.Text.Json;

namespace Microsoft.Maui.Storage;

/// <summary>
/// Only Get and Set exist in this stub; MAUI's IPreferences also has ContainsKey, Remove and Clear,
/// and its members take an optional sharedName.
/// </summary>
public interface IPreferences
{
    T Get<T>(string key, T defaultValue);
    void Set<T>(string key, T value);
}

public static class Preferences
{
    public static IPreferences Default { get; } = new FilePreferences();

    public static string? Get(string key, string? defaultValue) => Default.Get(key, defaultValue);

    sealed class FilePreferences : IPreferences
    {
        readonly object _lock = new();
        string? _loadedFrom;
        Dictionary<string, string?> _values = new();

        string FilePath => Path.Combine(FileSystem.AppDataDirectory, "preferences.json");

        // The data folder can change between runs of the host (tests use one each), so the file is re-read when it does.
        Dictionary<string, string?> Values
        {
            get
            {
                var path = FilePath;
                if (_loadedFrom != path)
                {
                    _values = File.Exists(path)
                        ? JsonSerializer.Deserialize<Dictionary<string, string?>>(File.ReadAllText(path)) ?? new()
                        : new();
                    _loadedFrom = path;
                }
                return _values;
            }
        }

        public T Get<T>(string key, T defaultValue)
        {
            lock (_lock)
            {
                if (!Values.TryGetValue(key, out var raw))
                    return defaultValue;
                if (raw is null)
                    return default!;
                var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
                if (type == typeof(DateTime))
                    return (T)(object)DateTime.FromBinary(long.Parse(raw, CultureInfo.InvariantCulture));
                return (T)Convert.ChangeType(raw, type, CultureInfo.InvariantCulture);
            }
        }

        public void Set<T>(string key, T value)
        {
            lock (_lock)
            {
                Values[key] = value switch
                {
                    null => null,
                    DateTime d => d.ToBinary().ToString(CultureInfo.InvariantCulture),
                    IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
                    _ => value.ToString()
                };
                File.WriteAllText(FilePath + ".new", JsonSerializer.Serialize(_values)); // replaced at once, as Android commits
                File.Move(FilePath + ".new", FilePath, true);
            }
        }
    }
}
