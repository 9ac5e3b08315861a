/*
 * Reads a saved world into map data, namely the .fwl metadata, the locations and generated zones
 * from the .db, and the .biomes terrain when present, resolving location hashes through a table of
 * known prefab names. The static helpers then serve the map view: MapLocationNames turns prefab
 * names into labels, MapLocationGroups sorts them into filter groups, and GeneratedZoneCoverage
 * turns the generated zones into a fog grid and tests positions against it.
 */
using System.Text.RegularExpressions;
using ValheimManager.Core;

namespace ValheimManager.Infrastructure;

/// <summary>
/// Terrain is null when the world has no .biomes cache beside it.
/// </summary>
public sealed record WorldMapData(WorldMapSnapshot Snapshot, BiomeRaster? Terrain);

/// <summary>Reads a saved world's map: metadata, locations, generated zones and, when cached, its terrain.</summary>
public sealed class WorldMapSource
{
    /// <summary>Location prefab names the map knows, keyed by the hash that saves store.</summary>
    private static readonly Dictionary<int, string> Names = new[]
    {
        "StartTemple", "Eikthyrnir", "GDKing", "Bonemass", "Dragonqueen", "GoblinKing", "Mistlands_DvergrBossEntrance1", "FaderLocation",
        "Vendor_BlackForest", "Hildir_camp", "BogWitch_Camp", "AncientUpgradeStation",
        "Crypt2", "Crypt3", "Crypt4", "SunkenCrypt4", "TrollCave02", "MountainCave02", "Mistlands_DvergrTownEntrance1", "Mistlands_DvergrTownEntrance2",
        "Hildir_crypt", "Hildir_cave", "Hildir_plainsfortress", "CharredFortress",
        "GoblinCamp2", "WoodVillage1", "Greydwarf_camp1", "Greydwarf_camp2", "Greydwarf_camp3", "WoodFarm1",
        "Runestone_Meadows", "Runestone_Boars", "Runestone_Greydwarfs", "Runestone_Draugr", "Runestone_Mountains", "Runestone_Plains", "DrakeLorestone",
        "Dolmen01", "Dolmen02", "Dolmen03", "StoneCircle", "StoneHenge1", "StoneHenge2", "StoneHenge3", "StoneHenge4", "StoneHenge5", "StoneHenge6",
        "ShipWreck01", "ShipWreck02", "ShipWreck03", "ShipWreck04", "Ruin1", "Ruin2", "Ruin3", "SwampRuin1", "SwampRuin2", "StoneTowerRuins03", "StoneTowerRuins04",
        "StoneTowerRuins05", "StoneTower1", "StoneTower3", "WoodHouse1", "SwampHut1", "AbandonedLogCabin02", "DrakeNest01", "TarPit1", "TarPit2", "TarPit3",
        "FireHole", "MorgenHole1", "MorgenHole2", "MorgenHole3", "Mistlands_Harbour1", "Mistlands_GuardTower1", "Mistlands_Giant1", "Mistlands_Excavation1",
    }.ToDictionary(WorldMetadata.StableHash);

    public WorldMapData Read(ServerProfile p)
    {
        // The .fwl and .db must both exist; opening the .db throws when it is missing.
        var metadata = WorldMetadata.Read(WorldSeed.WorldFile(p, ".fwl"));
        var database = WorldSeed.WorldFile(p, ".db");
        using var stream = File.OpenRead(database);
        var (global, locations, zones) = WorldMapReader.ReadLocations(stream, Names);
        var biomes = WorldSeed.WorldFile(p, ".biomes");
        BiomeRaster? terrain = null;
        // The biome cache is optional, for example one that ImportedWorldTerrain copied beside an
        // imported world; without it the map has no terrain.
        if (File.Exists(biomes)) { using var input = File.OpenRead(biomes); terrain = WorldMapReader.ReadBiomes(input); }
        // The build falls back to "unknown" when the installation has no app manifest, and the
        // save stamp is the .db's last write time in UTC.
        var snapshot = new WorldMapSnapshot(metadata, SteamService.InstalledBuild(p.InstallDirectory) ?? "unknown", File.GetLastWriteTimeUtc(database).ToString("yyyyMMdd-HHmmss"), DateTimeOffset.UtcNow, global, locations, zones);
        return new(snapshot, terrain);
    }
}

/// <summary>Readable labels for location prefab names.</summary>
public static class MapLocationNames
{
    private static readonly Dictionary<string, string> Labels = new(StringComparer.OrdinalIgnoreCase)
    {
        ["StartTemple"] = "Start temple", ["Eikthyrnir"] = "Eikthyr altar", ["GDKing"] = "The Elder altar", ["Bonemass"] = "Bonemass altar",
        ["Dragonqueen"] = "Moder altar", ["GoblinKing"] = "Yagluth altar", ["Mistlands_DvergrBossEntrance"] = "The Queen", ["FaderLocation"] = "Fader altar",
        ["Vendor_BlackForest"] = "Haldor", ["Hildir_camp"] = "Hildir", ["BogWitch_Camp"] = "Bog Witch", ["AncientUpgradeStation"] = "Forge of Potential",
        ["Crypt"] = "Burial chamber", ["MountainCave"] = "Frost cave", ["Mistlands_DvergrTownEntrance"] = "Infested mine", ["GoblinCamp"] = "Fuling camp",
        ["WoodVillage"] = "Draugr village",
    };

    /// <summary>A known label, or the name's words without its variant number: TrollCave02 reads "Troll cave".</summary>
    public static string Display(string name)
    {
        // Names starting with "Unknown prefab" are returned unchanged.
        if (name.StartsWith("Unknown prefab", StringComparison.Ordinal)) return name;
        // Trailing digits are dropped so variants share a label: "Crypt4" becomes "Crypt", then
        // "Burial chamber".
        var kind = name.TrimEnd("0123456789".ToCharArray());
        if (Labels.TryGetValue(kind, out var label)) return label;
        // Underscores become spaces and a space is put between a lower-case and an upper-case
        // letter: "Runestone_Meadows" gives "runestone meadows", shown as "Runestone meadows"; an
        // all-digit name leaves nothing and is returned as is.
        var words = Regex.Replace(kind.Replace('_', ' '), "([a-z])([A-Z])", "$1 $2").Trim().ToLowerInvariant();
        return words.Length == 0 ? name : char.ToUpperInvariant(words[0]) + words[1..];
    }
}

/// <summary>The groups that the map filters Other locations by.</summary>
public static class MapLocationGroups
{
    /// <summary>
    /// Groups are tried in this order and the first whose word occurs in the lower-cased name wins:
    /// "StoneTowerRuins03" contains "ruin", so it falls under "Ruins and towers".
    /// </summary>
    private static readonly (string Group, string[] Words)[] Groups =
    [
        ("Runestones", ["runestone", "lorestone"]), ("Stone circles", ["dolmen", "stonecircle", "stonehenge"]), ("Shipwrecks", ["shipwreck"]),
        ("Ruins and towers", ["ruin", "tower", "fortress", "harbour", "giant", "excavation"]), ("Houses", ["house", "hut", "cabin", "farm"]),
        ("Nests and pits", ["nest", "tarpit", "firehole", "morgenhole"]), ("Unknown", ["unknown prefab"]),
    ];

    public static string Other(string name)
    {
        var value = name.ToLowerInvariant();
        // With no match, FirstOrDefault gives a default tuple whose Group is null, which becomes
        // "Other".
        return Groups.FirstOrDefault(x => x.Words.Any(value.Contains)).Group ?? "Other";
    }
}

/// <summary>Which 64 m zones the server has generated, as fog over the map.</summary>
public static class GeneratedZoneCoverage
{
    /// <summary>
    /// 385 zones per side cover zone indices −192 to 192 inclusive.
    /// </summary>
    private const int Size = 385, Half = 192;

    /// <summary>One alpha byte per zone from −192 to 192, row 0 north: clear where generated, opaque elsewhere.</summary>
    public static byte[] CreateFogAlpha(IEnumerable<MapZone> zones)
    {
        var alpha = new byte[Size * Size];
        // Every zone starts opaque; zones outside the grid are ignored.
        Array.Fill(alpha, (byte)255);
        foreach (var zone in zones)
            if (Math.Abs(zone.X) <= Half && Math.Abs(zone.Z) <= Half) alpha[(Half - zone.Z) * Size + zone.X + Half] = 0;
        return alpha;
    }

    /// <summary>Whether the zone holding a world position is generated; zone 0 spans −32 m to 32 m.</summary>
    public static bool IsGenerated(byte[] alpha, float x, float z)
    {
        // Adding 32 before dividing centres zone 0 on the origin: x = 31 gives zone 0, x = 32
        // gives zone 1, x = −33 gives zone −1.
        int zoneX = (int)Math.Floor((x + 32) / 64), zoneZ = (int)Math.Floor((z + 32) / 64);
        // An array of the wrong size or a position outside the grid reads as not generated.
        return alpha.Length == Size * Size && Math.Abs(zoneX) <= Half && Math.Abs(zoneZ) <= Half && alpha[(Half - zoneZ) * Size + zoneX + Half] == 0;
    }
}
