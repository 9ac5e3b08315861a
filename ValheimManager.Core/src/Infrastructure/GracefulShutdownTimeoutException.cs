using ValheimManager.Core;

namespace ValheimManager.Infrastructure;

/// <summary>The server did not stop in time after Ctrl+C, or its host is gone; State names what to force-stop.</summary>
public sealed class GracefulShutdownTimeoutException(RuntimeState state)
    : TimeoutException("The server did not shut down gracefully in time, or its server host is no longer running.")
{
    public RuntimeState State { get; } = state;
}
