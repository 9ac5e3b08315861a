/*
 * Holds an imported server profile with its password and any import warnings.
 */
namespace ValheimManager.Core;

public sealed record ImportedServerSettings(ServerProfile Profile, string Password)
{
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
}
