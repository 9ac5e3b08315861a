using ValheimManager.Core;

namespace ValheimManager.Infrastructure;

/// <summary>
/// Builds the biome cache of an imported world: a helper server generates a new world of the same
/// seed in a temporary folder, and the cache it leaves there is kept beside the imported world.
/// </summary>
public sealed class ImportedWorldTerrain(ProfileStore store, ServerController controller, Func<ServerProfile, Task> stop)
{
    public async Task BuildAsync(ServerProfile p, IProgress<string> progress)
    {
        var seed = WorldSeed.ReadLegacy(p) ?? throw new InvalidOperationException("The world's seed cannot be read, so its terrain cannot be built.");
        var helper = p.Copy();
        helper.SaveDirectory = Path.Combine(store.ProfileDirectory(p.Id), "terrain");
        helper.Public = helper.Crossplay = false;
        if (Directory.Exists(helper.SaveDirectory)) Directory.Delete(helper.SaveDirectory, true);
        Directory.CreateDirectory(Path.Combine(helper.SaveDirectory, "worlds_local"));
        try
        {
            WorldMetadata.CreateCurrent(WorldSeed.WorldFile(helper, ".fwl"), p.World, seed);
            progress.Report($"Generating seed {seed} to build the terrain map…");
            await WorldGeneration.RunAsync(controller, helper, stop, progress, CancellationToken.None);
            var biomes = WorldSeed.WorldFile(helper, ".biomes");
            if (!File.Exists(biomes)) throw new IOException("The server wrote no biome cache. Install the map-export plug-in in the server and try again.");
            File.Copy(biomes, WorldSeed.WorldFile(p, ".biomes"), true);
        }
        finally { Directory.Delete(helper.SaveDirectory, true); }
    }
}
