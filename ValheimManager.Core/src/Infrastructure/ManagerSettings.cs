using ValheimManager.Core;

namespace ValheimManager.Infrastructure;

/// <summary>The manager's settings.json: app settings and every server profile.</summary>
public sealed class ManagerSettings
{
    public int ShutdownTimeoutSeconds { get; set; } = 60;
    public string SteamCmdPath { get; set; } = "";
    public List<ServerProfile> Servers { get; set; } = [];
}
