using System.Text.Json;
using System.Text.Json.Serialization;
using ServiceMonitor.Core.Models;

namespace ServiceMonitor.Core;

/// <summary>
/// Settings (config.json) and the monitor's state (state.json), both in the machine-wide data
/// folder, so the UI and the service read the same files.
/// </summary>
public static class ConfigStore
{
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>The product's data folder under CommonApplicationData; settable for tests and the stand-in run.</summary>
    public static string DataDirectory { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PRIROBEX", "ServiceMonitor");

    public static string ConfigPath => Path.Combine(DataDirectory, "config.json");

    public static string StatePath => Path.Combine(DataDirectory, "state.json");

    /// <summary>The deployment seed file: the rollout template in the installation folder.</summary>
    public static string SeedPath => Path.Combine(AppVersion.InstallDirectory, "config.seed.json");

    /// <summary>The saved settings; before the first save, the seed file, else new settings.</summary>
    public static AppConfig Load()
    {
        var path = File.Exists(ConfigPath) ? ConfigPath : SeedPath;
        return Read<AppConfig>(path) ?? new AppConfig();
    }

    public static void Save(AppConfig config) => Write(ConfigPath, config);

    public static MonitorState LoadState() => Read<MonitorState>(StatePath) ?? new MonitorState();

    public static void SaveState(MonitorState state) => Write(StatePath, state);

    private static T? Read<T>(string path) where T : class =>
        File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json) : null;

    /// <summary>Written to a temporary file and moved into place, so a reader never sees half a file.</summary>
    private static void Write<T>(string path, T value)
    {
        Installation.EnsureFolder(DataDirectory);
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(value, Json));
        File.Move(temp, path, overwrite: true);
    }
}
