namespace ValheimManager.Core;

/// <summary>A normalized shareable location.</summary>
public sealed record MapLocation(int Hash, string Name, string Category, float X, float Y, float Z, bool Generated);
public sealed record MapZone(int X, int Z);

/// <summary>Snapshot of a world's map data taken from a save.</summary>
public sealed record WorldMapSnapshot(WorldMetadata Metadata, string Build, string SaveNumber, DateTimeOffset CapturedUtc, bool LocationsComplete, IReadOnlyList<MapLocation> Locations, IReadOnlyList<MapZone> GeneratedZones);
/// <summary>
/// Heights and Biomes are stored as flat arrays that go with the Size value; their layout is not
/// checked here.
/// </summary>
public sealed record BiomeRaster(int Size, float[] Heights, byte[] Biomes);
