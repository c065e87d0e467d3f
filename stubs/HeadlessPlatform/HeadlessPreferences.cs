// Stand-in for MAUI Essentials' Preferences on the Windows platform host, for running the app headless.
// Values are kept per shared name and written to a JSON file on each change, as MAUI's unpackaged
// Windows implementation does.
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace HeadlessPlatform;

public sealed class HeadlessPreferences : IPreferences
{
    static readonly Type[] SupportedTypes =
    [
        typeof(string), typeof(int), typeof(bool), typeof(long), typeof(double), typeof(float),
        typeof(DateTime), typeof(DateTimeOffset),
    ];

    static readonly JsonSerializerOptions Options = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    readonly object _lock = new();
    readonly Dictionary<string, Dictionary<string, string>> _values;

    public HeadlessPreferences(string filePath)
    {
        FilePath = filePath;
        _values = Load(filePath);
    }

    public string FilePath { get; }

    public bool ContainsKey(string key, string? sharedName = null)
    {
        lock (_lock)
            return _values.TryGetValue(Clean(sharedName), out var set) && set.ContainsKey(key);
    }

    public void Remove(string key, string? sharedName = null)
    {
        lock (_lock)
        {
            if (_values.TryGetValue(Clean(sharedName), out var set) && set.Remove(key))
                Save();
        }
    }

    public void Clear(string? sharedName = null)
    {
        lock (_lock)
        {
            if (_values.TryGetValue(Clean(sharedName), out var set))
            {
                set.Clear();
                Save();
            }
        }
    }

    public void Set<T>(string key, T value, string? sharedName = null)
    {
        CheckSupported<T>();
        lock (_lock)
        {
            var name = Clean(sharedName);
            if (!_values.TryGetValue(name, out var set))
                _values[name] = set = new Dictionary<string, string>();

            if (value is null)
                set.Remove(key);
            else if (value is DateTime dateTime)
                set[key] = dateTime.ToBinary().ToString(CultureInfo.InvariantCulture);
            else if (value is DateTimeOffset dateTimeOffset)
                set[key] = dateTimeOffset.ToString("O", CultureInfo.InvariantCulture);
            else
                set[key] = string.Format(CultureInfo.InvariantCulture, "{0}", value);
            Save();
        }
    }

    public T Get<T>(string key, T defaultValue, string? sharedName = null)
    {
        CheckSupported<T>();
        string? text;
        lock (_lock)
        {
            if (!_values.TryGetValue(Clean(sharedName), out var set) || !set.TryGetValue(key, out text))
                return defaultValue;
        }

        if (typeof(T) == typeof(DateTime))
        {
            if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var binary))
                return (T)(object)DateTime.FromBinary(binary);
            return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed) ? (T)(object)parsed : defaultValue;
        }
        if (typeof(T) == typeof(DateTimeOffset))
            return DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var offset) ? (T)(object)offset : defaultValue;

        try
        {
            return (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
        }
        catch (Exception e) when (e is FormatException or OverflowException or InvalidCastException)
        {
            return defaultValue;
        }
    }

    static void CheckSupported<T>()
    {
        if (!SupportedTypes.Contains(typeof(T)))
            throw new NotSupportedException($"Preferences using '{typeof(T)}' type is not supported");
    }

    static string Clean(string? sharedName) => string.IsNullOrEmpty(sharedName) ? string.Empty : sharedName;

    static Dictionary<string, Dictionary<string, string>> Load(string filePath)
    {
        try
        {
            if (File.Exists(filePath))
            {
                using var stream = File.OpenRead(filePath);
                var loaded = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(stream);
                if (loaded is not null)
                    return loaded;
            }
        }
        catch (JsonException e)
        {
            Console.Error.WriteLine($"[headless] ignoring unreadable preferences file {filePath}: {e.Message}");
        }
        return new Dictionary<string, Dictionary<string, string>>();
    }

    void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath))!);
        var temp = FilePath + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(_values, Options));
        File.Move(temp, FilePath, overwrite: true);
    }
}
