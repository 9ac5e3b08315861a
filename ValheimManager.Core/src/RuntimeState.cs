namespace ValheimManager.Core;

/// <summary>Durable identity of the supervisor and server it owns.</summary>
public sealed record RuntimeState(
    int HostPid,
    long HostStartedUtcTicks,
    int ServerPid,
    long ServerStartedUtcTicks,
    string Token,
    string Executable,
    string LogPath,
    string? HostExecutable = null);
