/*
 * Carries the executable, directories, argument list and log path for starting a server.
 */
namespace ValheimManager.Core;

public sealed record LaunchRequest(
    string Executable,
    string WorkingDirectory,
    List<string> Arguments,
    string RuntimeDirectory,
    string LogPath);
