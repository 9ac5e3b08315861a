namespace ValheimManager.Core;

/// <summary>
/// One managed dedicated server, stored in settings.json. The password is kept only in its
/// protected form.
/// </summary>
public sealed class ServerProfile
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "Valheim server";
    public string World { get; set; } = "Dedicated";
    /// <summary>Blank means a random seed is chosen when the world is generated.</summary>
    public string Seed { get; set; } = "";
    public int Port { get; set; } = 2456;
    public bool Public { get; set; }
    public bool Crossplay { get; set; }
    public string InstallDirectory { get; set; } = "";
    public string SaveDirectory { get; set; } = "";
    public bool ManageModifiers { get; set; }
    public bool ApplyPreset { get; set; }
    public string Preset { get; set; } = "Normal";
    public Dictionary<string, string> Modifiers { get; set; } = new();
    public List<string> Keys { get; set; } = [];
    public bool AutoUpdate { get; set; }
    public CheckFrequency UpdateFrequency { get; set; }
    public DateTimeOffset? LastUpdateCheck { get; set; }
    public string? AvailableBuild { get; set; }
    public string ProtectedPassword { get; set; } = "";

    /// <summary>An independent copy: editing the copy's modifiers or keys leaves this one unchanged.</summary>
    public ServerProfile Copy()
    {
        var copy = (ServerProfile)MemberwiseClone();
        copy.Modifiers = new(Modifiers);
        copy.Keys = [.. Keys];
        return copy;
    }
}
