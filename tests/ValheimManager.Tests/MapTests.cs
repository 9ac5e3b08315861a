using ValheimManager.Core;
using ValheimManager.Infrastructure;

namespace ValheimManager.Tests;

public class MapTests
{
    private static string WorldFile(ServerProfile p, string extension) => Path.Combine(p.SaveDirectory, "worlds_local", p.World + extension);

    private static void WriteSavedWorld(ServerProfile p, bool terrain)
    {
        var directory = Path.Combine(p.SaveDirectory, "worlds_local");
        Directory.CreateDirectory(directory);
        WorldMetadata.CreateCurrent(Path.Combine(directory, p.World + ".fwl"), p.World, "Seed42");
        var names = new[] { "StartTemple", "Eikthyrnir", "Crypt3", "GoblinCamp2", "Runestone_Boars", "Vendor_BlackForest" };
        // Names are hashed with StableHash so the reader can resolve them, while 12345 has no
        // name. Passing global false makes LocationsComplete false.
        File.WriteAllBytes(Path.Combine(directory, p.World + ".db"), TestFiles.Database([.. names.Select((x, i) => (WorldMetadata.StableHash(x), i * 100f, 0f)), (12345, 0, 0)], global: false));
        if (terrain) File.WriteAllBytes(Path.Combine(directory, p.World + ".biomes"), TestFiles.Biomes());
    }

    [Fact]
    public void SavedWorldMapHasNamedLocationsAndTerrainWhenCached()
    {
        using var folder = new TempFolder();
        var profile = WorldFileTests.Profile(folder);
        WriteSavedWorld(profile, terrain: false);
        var map = new WorldMapSource().Read(profile);
        Assert.Null(map.Terrain);
        // The build reads "unknown" when no build information is available.
        Assert.Equal(("Seed42", "unknown", false), (map.Snapshot.Metadata.Seed, map.Snapshot.Build, map.Snapshot.LocationsComplete));
        Assert.Equal(["StartTemple", "Eikthyrnir", "Crypt3", "GoblinCamp2", "Runestone_Boars", "Vendor_BlackForest", "Unknown prefab 12345"], map.Snapshot.Locations.Select(x => x.Name));
        Assert.Equal(["Spawn", "Bosses", "Dungeons", "Camps", "Other", "Traders / NPCs", "Other"], map.Snapshot.Locations.Select(x => x.Category));
        Assert.Equal(["Start temple", "Eikthyr altar", "Burial chamber", "Fuling camp", "Runestone boars", "Haldor", "Unknown prefab 12345"], map.Snapshot.Locations.Select(x => MapLocationNames.Display(x.Name)));
        Assert.Equal(("Runestones", "Unknown"), (MapLocationGroups.Other("Runestone_Boars"), MapLocationGroups.Other("Unknown prefab 12345")));
        File.WriteAllBytes(WorldFile(profile, ".biomes"), TestFiles.Biomes());
        Assert.Equal(2048, new WorldMapSource().Read(profile).Terrain!.Size);
    }

    [Fact]
    public void FogClearsOnlyGeneratedZones()
    {
        var alpha = GeneratedZoneCoverage.CreateFogAlpha([new MapZone(0, 0), new MapZone(3, -2)]);
        Assert.Equal(385 * 385, alpha.Length);
        // Zone (0, 0) covers plus or minus 32 m around the origin, so (31, -31) is clear and (33,
        // 0) is fogged.
        Assert.True(GeneratedZoneCoverage.IsGenerated(alpha, 31, -31));
        // Zone (3, -2) centres on X 192, Z -128. Swapping the coordinates lands in an ungenerated
        // zone.
        Assert.True(GeneratedZoneCoverage.IsGenerated(alpha, 3 * 64, -2 * 64 + 20));
        Assert.False(GeneratedZoneCoverage.IsGenerated(alpha, 33, 0));
        Assert.False(GeneratedZoneCoverage.IsGenerated(alpha, -2 * 64, 3 * 64));
    }

    [Fact]
    public void PreviewIsLoadedPromotedAndDiscarded()
    {
        using var folder = new TempFolder();
        var store = new ProfileStore(folder.Path);
        var previews = new SeedPreview(store, new ServerController(store, "host"), _ => Task.CompletedTask);
        var profile = WorldFileTests.Profile(folder);
        Assert.False(previews.HasPreview(profile));
        // The preview save folder lives under the profile directory, in preview/saves.
        var preview = profile.Copy(); preview.SaveDirectory = Path.Combine(store.ProfileDirectory(profile.Id), "preview", "saves");
        WriteSavedWorld(preview, terrain: false);
        Assert.True(previews.HasPreview(profile));
        var result = previews.Load(profile);
        Assert.Equal((preview.SaveDirectory, false), (result.TemporaryProfile.SaveDirectory, result.TemporaryProfile.Public));
        Assert.Equal(7, result.Map.Snapshot.Locations.Count);
        File.WriteAllText(WorldFile(preview, ".biomes"), "terrain");
        previews.Promote(profile);
        Assert.False(previews.HasPreview(profile));
        Assert.True(WorldSeed.Exists(profile) && File.Exists(WorldFile(profile, ".biomes")));
        WriteSavedWorld(preview, terrain: false);
        // Promoting again once the world has been promoted is refused.
        Assert.Throws<InvalidOperationException>(() => previews.Promote(profile));
        previews.Discard(profile);
        Assert.False(Directory.Exists(Path.Combine(store.ProfileDirectory(profile.Id), "preview")));
    }

    [Fact]
    public void GenerationIsNeededForAChosenSeedUntilTheWorldIsSaved()
    {
        using var folder = new TempFolder();
        var profile = WorldFileTests.Profile(folder);
        // Without a chosen seed, no generation is needed.
        Assert.False(WorldGeneration.Needed(profile));
        profile.Seed = "Seed42";
        Assert.True(WorldGeneration.Needed(profile));
        WriteSavedWorld(profile, terrain: false);
        Assert.False(WorldGeneration.Needed(profile));
    }
}
