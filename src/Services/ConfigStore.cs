using System.Text.Json;
using System.Text.Json.Serialization;
using Mrdp.Models;

namespace Mrdp.Services;

/// <summary>
/// Loads and saves the settings as JSON in the program's folder under the user's application
/// data. Saves are coalesced: a burst of changes is written once, shortly after the last one.
/// </summary>
public class ConfigStore
{
    private static readonly TimeSpan SaveDelay = TimeSpan.FromMilliseconds(500);

    public static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly string _folder;
    private readonly string _path;
    private readonly object _saveLock = new();
    private Timer? _saveTimer;
    private SynchronizationContext? _saveContext;

    public ConfigStore(string? folder = null)
    {
        _folder = folder ?? DefaultFolder;
        _path = Path.Combine(_folder, "settings.json");
    }

    public static string DefaultFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RDP Engine");

    public AppConfig Config { get; private set; } = new();

    public void Load()
    {
        // A first start has no file and gets empty settings; so does a file that is not valid JSON.
        if (!File.Exists(_path))
        {
            Config = new AppConfig();
            return;
        }
        try
        {
            Config = JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(_path), JsonOptions) ?? new AppConfig();
        }
        catch (JsonException)
        {
            Config = new AppConfig();
        }
    }

    public void ScheduleSave()
    {
        // The save runs on the scheduling thread's context where there is one (the UI thread), so
        // the settings are never serialized while the UI is changing them.
        _saveContext = SynchronizationContext.Current;
        _saveTimer ??= new Timer(_ => OnSaveTimer());
        _saveTimer.Change(SaveDelay, Timeout.InfiniteTimeSpan);
    }

    private void OnSaveTimer()
    {
        if (_saveContext is { } context) context.Post(_ => SaveNow(), null);
        else SaveNow();
    }

    public void SaveNow()
    {
        lock (_saveLock)
        {
            _saveTimer?.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            Directory.CreateDirectory(_folder);
            File.WriteAllText(_path, JsonSerializer.Serialize(Config, JsonOptions));
        }
    }
}
