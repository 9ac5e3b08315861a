namespace ValheimManager.Infrastructure;

/// <summary>Folders of the manager and of the game client on this machine.</summary>
public static class ValheimPaths
{
    public static string Root { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValheimManager");
    /// <summary>The game client's own save folder, which holds its worlds_local.</summary>
    public static string DefaultSaveRoot { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "AppData", "LocalLow", "IronGate", "Valheim");
    /// <summary>Manager-owned saves live apart from the profile folder that holds the installation.</summary>
    public static string ManagedSaveRoot(Guid id) => Path.Combine(Root, "saves", id.ToString());
}
