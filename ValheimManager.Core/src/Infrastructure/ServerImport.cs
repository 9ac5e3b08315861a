using ValheimManager.Core;

namespace ValheimManager.Infrastructure;

/// <summary>The world-folder step of importing an existing server.</summary>
public static class ServerImport
{
    /// <summary>Reads the metadata of the profile's world in the chosen folder or its worlds_local.</summary>
    public static WorldMetadata Inspect(ServerProfile p, string folder) => WorldMetadata.Read(Path.Combine(WorldFolder(p, folder), p.World + ".fwl"));

    /// <summary>Copies the world's .fwl and .db into the profile's save folder.</summary>
    public static void CopyWorld(ServerProfile p, string folder) => WorldFiles.CopyPair(p.World, WorldFolder(p, folder), Path.Combine(p.SaveDirectory, "worlds_local"));

    private static string WorldFolder(ServerProfile p, string folder)
    {
        foreach (var directory in new[] { folder, Path.Combine(folder, "worlds_local") })
        {
            if (!File.Exists(Path.Combine(directory, p.World + ".fwl"))) continue;
            if (!File.Exists(Path.Combine(directory, p.World + ".db"))) throw new InvalidOperationException($"{p.World}.db is missing beside {p.World}.fwl. Choose the complete world folder.");
            return directory;
        }
        throw new InvalidOperationException($"{p.World}.fwl was not found in the chosen folder or its worlds_local folder.");
    }
}
