using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace ValheimManager.Tests;

/// <summary>A temporary folder for one test, deleted afterwards.</summary>
public sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("valheim-manager-").FullName;
    public string Combine(params string[] parts) => System.IO.Path.Combine([Path, .. parts]);
    public void Dispose() => Directory.Delete(Path, true);
}

/// <summary>Writes save files in the formats that WorldMapReader defines.</summary>
public static class TestFiles
{
    /// <summary>The SteamCMD stand-in in stubs/; tests that set its build share the SteamCMD collection.</summary>
    public static string SteamCmd { get; } = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/steamcmd"));

    public static void PublishBuild(string build) => Environment.SetEnvironmentVariable("STEAMCMD_STUB_BUILD", build);

    /// <summary>A format-41 .db with one generated zone at the origin and the given locations.</summary>
    public static byte[] Database((int Hash, float X, float Z)[] locations, bool global = true, byte[]? trailing = null)
    {
        using var payload = new MemoryStream();
        using (var writer = new BinaryWriter(payload, Encoding.UTF8, true))
        {
            writer.Write(1); writer.Write((short)0); writer.Write((short)0);
            writer.Write(0); writer.Write(1); writer.Write("defeated_eikthyr");
            writer.Write(global); writer.Write(locations.Length);
            foreach (var (hash, x, z) in locations) { writer.Write(hash); writer.Write(x); writer.Write(30f); writer.Write(z); writer.Write(true); }
            if (trailing is not null) writer.Write(trailing);
        }
        using var compressed = new MemoryStream();
        using (var gzip = new GZipStream(compressed, CompressionMode.Compress, true)) gzip.Write(payload.ToArray());
        using var database = new MemoryStream();
        using (var writer = new BinaryWriter(database, Encoding.UTF8, true))
        {
            writer.Write(41); writer.Write(0d); writer.Write((int)compressed.Length); writer.Write(compressed.ToArray());
        }
        return database.ToArray();
    }

    /// <summary>A 2048 × 2048 biome cache of Meadows at height 50, with Swamp in the first cell.</summary>
    public static byte[] Biomes()
    {
        var bytes = new byte[20971532];
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(4), 41);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(8), 2048);
        for (var offset = 12; offset < bytes.Length; offset += 5) { BinaryPrimitives.WriteSingleLittleEndian(bytes.AsSpan(offset), 50f); bytes[offset + 4] = 1; }
        bytes[16] = 2;
        return bytes;
    }
}
