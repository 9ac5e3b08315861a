using ValheimManager.Core;

namespace ValheimManager.Infrastructure;

/// <summary>Whether a profile's world exists, and the seed stored in it.</summary>
public static class WorldSeed
{
    /// <summary>The profile's world file with the given extension, in its save folder's worlds_local.</summary>
    internal static string WorldFile(ServerProfile p, string extension) => Path.Combine(p.SaveDirectory, "worlds_local", p.World + extension);

    public static bool Exists(ServerProfile p) => File.Exists(WorldFile(p, ".fwl"));

    /// <summary>The seed read from the world's .fwl, or null when it cannot be read.</summary>
    public static string? ReadLegacy(ServerProfile p)
    {
        try { return WorldMetadata.Read(WorldFile(p, ".fwl")).Seed; }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or FormatException) { return null; }
    }
}
