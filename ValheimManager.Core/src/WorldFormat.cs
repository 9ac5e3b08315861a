/*
 * Parses and writes world save data for a map view. ReadLocations decompresses a gzip location
 * block and returns visited zones, a global flag and the named location list. ReadBiomes loads a
 * fixed-size grid of heights and mask bytes. WorldMetadata creates and reads length-prefixed
 * metadata files whose seed hash comes from StableHash. Every reader rejects record counts, sizes
 * or values outside fixed limits with InvalidDataException.
 */
using System.Security.Cryptography;
using System.Text.RegularExpressions;
namespace ValheimManager.Core;
public static class WorldMapReader
{
    /// <summary>
    /// The BinaryReader leaves the caller's stream open. The names map turns prefab ids into
    /// display names.
    /// </summary>
    public static (bool Global, List<MapLocation> Locations, List<MapZone> Zones) ReadLocations(Stream database, IReadOnlyDictionary<int, string> names)
    {
        using var reader = new BinaryReader(database, System.Text.Encoding.UTF8, true);
        if (reader.ReadInt32() != 41) throw new InvalidDataException("This map reader supports world format 41 only.");
        // The double in the header is read only to advance past it.
        reader.ReadDouble();
        // The compressed block may be at most 16 MiB (1<<24), and a short read is rejected.
        int length=Count(reader.ReadInt32(),1<<24); var bytes=reader.ReadBytes(length); if(bytes.Length!=length)throw new InvalidDataException("The saved location block is incomplete.");
        using var gzip=new System.IO.Compression.GZipStream(new MemoryStream(bytes),System.IO.Compression.CompressionMode.Decompress);
        using var data=new MemoryStream(); var buffer=new byte[8192]; int read;
        while((read=gzip.Read(buffer))>0){ if(data.Length+read>67108864)throw new InvalidDataException("Map data exceeds the supported size."); data.Write(buffer,0,read);} data.Position=0;
        using var map=new BinaryReader(data);
        int zones=Count(map.ReadInt32(),1000000); var visited=new List<MapZone>(zones); for(int i=0;i<zones;i++)visited.Add(new(map.ReadInt16(),map.ReadInt16()));
        // An int32 is skipped, then each global key string is read only to check its length and is
        // then discarded.
        map.ReadInt32(); int keys=Count(map.ReadInt32(),10000); for(int i=0;i<keys;i++) if(map.ReadString().Length>4096)throw new InvalidDataException("Invalid global key.");
        bool global=map.ReadBoolean(); int count=Count(map.ReadInt32(),200000); var result=new List<MapLocation>(count);
        for(int i=0;i<count;i++) {
            int id=map.ReadInt32(); float x=map.ReadSingle(), y=map.ReadSingle(), z=map.ReadSingle();
            // Y is checked only for being finite, while X and Z must also lie within ±50000.
            if(!float.IsFinite(x)||!float.IsFinite(y)||!float.IsFinite(z)||Math.Abs(x)>50000||Math.Abs(z)>50000)throw new InvalidDataException("Invalid location coordinates.");
            // An id missing from names gets a placeholder such as "Unknown prefab 17" instead of
            // failing.
            string name=names.GetValueOrDefault(id)??$"Unknown prefab {id}"; bool discovered=map.ReadBoolean();
            result.Add(new MapLocation(id,name,Category(name),x,y,z,discovered));
        }
        // Any bytes left after the last location count as an unknown layout, so the whole read
        // fails rather than returning partial data.
        if(data.Position!=data.Length)throw new InvalidDataException("Unexpected trailing location data; this save needs a newer map reader.");
        return (global,result,visited);
    }
    public static BiomeRaster ReadBiomes(Stream input)
    {
        using var reader=new BinaryReader(input,System.Text.Encoding.UTF8,true);
        if(reader.ReadInt32()!=0||reader.ReadInt32()!=41||reader.ReadInt32()!=2048)throw new InvalidDataException("Unsupported biome cache format.");
        // 12 header bytes plus 2048×2048 points of 5 bytes each (a float and a byte) gives
        // 20971532.
        if(input.Length!=20971532)throw new InvalidDataException("Incomplete biome cache.");
        float[] heights=new float[4194304]; byte[] masks=new byte[4194304];
        for(int i=0;i<heights.Length;i++){heights[i]=reader.ReadSingle();masks[i]=reader.ReadByte();if(!float.IsFinite(heights[i])||masks[i]>9)throw new InvalidDataException("Invalid biome point.");}
        return new(2048,heights,masks);
    }
    /// <summary>
    /// Returns count unchanged when it lies in 0..maximum, so callers can size lists from it
    /// directly.
    /// </summary>
    private static int Count(int count,int maximum){if(count<0||count>maximum)throw new InvalidDataException("Invalid map record count.");return count;}
    public static string Category(string name)
    {
        string value=name.ToLowerInvariant();
        // Checks run in order and the first match wins, so "hildir_camp" becomes a trader rather
        // than a camp. Only the AncientUpgradeStation check is case-sensitive.
        if(name=="AncientUpgradeStation")return"Forge of Potential";if(value.Contains("starttemple"))return"Spawn";if(value.Contains("vendor")||value is "hildir_camp" or "bogwitch_camp")return"Traders / NPCs";
        if(value.Contains("eikthyr")||value.Contains("gdking")||value.Contains("bonemass")||value.Contains("dragonqueen")||value.Contains("goblinking")||value.Contains("boss")||value.Contains("fader"))return"Bosses";
        if(value.Contains("crypt")||value.Contains("cave")||value.Contains("dungeon")||value.Contains("entrance")||value=="hildir_plainsfortress")return"Dungeons";
        if(value.Contains("camp")||value.Contains("village"))return"Camps";return"Other";
    }
}
public sealed record WorldMetadata(int Version, string Name, string Seed, int SeedHash, long Uid, int GeneratorVersion)
{
    public static WorldMetadata CreateCurrent(string path,string name,string seed)
    {
        if(!Regex.IsMatch(name,"^[A-Za-z0-9_-]{1,40}$")||!Regex.IsMatch(seed,"^[A-Za-z0-9]{1,10}$"))throw new InvalidOperationException("Enter a valid world filename and a 1–10 character alphanumeric seed.");
        // Masking with long.MaxValue clears the sign bit, so the random Uid is never negative.
        var metadata=new WorldMetadata(41,name,seed,StableHash(seed),BitConverter.ToInt64(RandomNumberGenerator.GetBytes(8))&long.MaxValue,2);
        using var data=new MemoryStream();
        using(var writer=new BinaryWriter(data,System.Text.Encoding.UTF8,true))
        {
            // The payload goes to memory first so its byte length is known before the prefix is
            // written.
            writer.Write(metadata.Version);writer.Write(name);writer.Write(seed);writer.Write(metadata.SeedHash);writer.Write(metadata.Uid);writer.Write(metadata.GeneratorVersion);writer.Write(false);writer.Write(0);writer.Write(0);
        }
        // CreateNew throws if the file already exists, so an existing world is never overwritten.
        using var file=new BinaryWriter(new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None));file.Write((int)data.Length);file.Write(data.ToArray());return metadata;
    }
    public static WorldMetadata Read(string path)
    {
        using var stream=File.OpenRead(path);if(stream.Length<24L||stream.Length>16*1024*1024)throw new InvalidDataException("Invalid FWL file size.");
        // The leading int32 must equal the remaining byte count, which rejects truncated or padded
        // files.
        using var reader=new BinaryReader(stream,System.Text.Encoding.UTF8);if(reader.ReadInt32()!=stream.Length-4)throw new InvalidDataException("FWL length does not match its payload.");
        // Versions 26 and above are accepted, although only 41 is created with the three extra
        // trailing fields.
        int version=reader.ReadInt32();if(version<26)throw new InvalidDataException("This legacy world format is not supported.");string name=reader.ReadString(),seed=reader.ReadString();
        if(name.Length>256||seed.Length>256)throw new InvalidDataException("Invalid world metadata strings.");
        return new(version,name,seed,reader.ReadInt32(),reader.ReadInt64(),reader.ReadInt32());
    }
    public static void CreateLegacy(string path,string name,string seed)
    {
        // Legacy names are limited to 20 characters, and the payload carries no trailing flag or
        // zeros.
        if(!Regex.IsMatch(name,"^[A-Za-z0-9_-]{1,20}$")||!Regex.IsMatch(seed,"^[A-Za-z0-9]{1,10}$"))throw new InvalidOperationException("Legacy creation requires a 1–20 character world name and a 1–10 character alphanumeric seed.");
        using var data=new MemoryStream();using(var writer=new BinaryWriter(data,System.Text.Encoding.UTF8,true)){writer.Write(26);writer.Write(name);writer.Write(seed);writer.Write(StableHash(seed));writer.Write(BitConverter.ToInt64(RandomNumberGenerator.GetBytes(8))&long.MaxValue);writer.Write(1);}
        using var file=new BinaryWriter(new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None));file.Write((int)data.Length);file.Write(data.ToArray());
    }
    public static int StableHash(string text)
    {
        // Two hashes of the form h*33 XOR c run over the even and odd characters, and the result
        // wraps on overflow. A one-character seed leaves hash2 at 5381.
        unchecked{int hash1=5381,hash2=5381;for(int i=0;i<text.Length;i+=2){hash1=((hash1<<5)+hash1)^text[i];if(i+1<text.Length)hash2=((hash2<<5)+hash2)^text[i+1];}return hash1+hash2*1566083941;}
    }
}
public enum CheckFrequency { Disabled, Daily, Weekly }
