using System.Text.Json;

namespace ValheimManager.Infrastructure;

/// <summary>Reads and writes settings.json and lays out the per-profile folders under one root.</summary>
public sealed class ProfileStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
    public string Root { get; }
    private string SettingsPath => Path.Combine(Root, "settings.json");

    public ProfileStore(string? root = null) => Root = root ?? ValheimPaths.Root;

    /// <summary>A missing settings.json gives new settings with no servers.</summary>
    public ManagerSettings Load() => File.Exists(SettingsPath)
        ? JsonSerializer.Deserialize<ManagerSettings>(File.ReadAllText(SettingsPath)) ?? throw new InvalidDataException("settings.json is empty.")
        : new();

    public void Save(ManagerSettings settings) => AtomicWrite(SettingsPath, settings);
    public string ProfileDirectory(Guid id) => Path.Combine(Root, "profiles", id.ToString());
    public string BackupDirectory(Guid id) => Path.Combine(ProfileDirectory(id), "backups");

    /// <summary>
    /// Writes JSON to a temporary file and then moves it over the target, so readers never see a
    /// half-written file.
    /// </summary>
    public static void AtomicWrite<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(value, Options));
        File.Move(temporary, path, true);
    }
}
