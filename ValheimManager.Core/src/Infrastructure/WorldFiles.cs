using System.IO.Compression;
using ValheimManager.Core;

namespace ValheimManager.Infrastructure;

/// <summary>Backups and copies of a profile's world files.</summary>
public sealed class WorldFiles(ProfileStore store)
{
    /// <summary>Zips the whole save folder into the profile's backup folder and returns the zip's path.</summary>
    public string Backup(ServerProfile p)
    {
        var directory = store.BackupDirectory(p.Id);
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, $"{p.World}-{DateTime.Now:yyyyMMdd-HHmmss-fff}.zip");
        ZipFile.CreateFromDirectory(p.SaveDirectory, path);
        return path;
    }

    /// <summary>
    /// Extracts the backup beside the save folder, keeps the current folder as a before-restore copy,
    /// then puts the extracted folder in its place.
    /// </summary>
    public void Restore(ServerProfile p, string zip)
    {
        var save = Path.GetFullPath(p.SaveDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var staging = save + ".restoring";
        if (Directory.Exists(staging)) Directory.Delete(staging, true);
        ZipFile.ExtractToDirectory(zip, staging);
        if (Directory.Exists(save)) Directory.Move(save, $"{save}.before-restore-{DateTime.Now:yyyyMMdd-HHmmss}");
        Directory.Move(staging, save);
    }

    /// <summary>
    /// Copies a .fwl and its matching .db into the save folder and takes the profile's world name and
    /// seed from them; an existing world is never overwritten.
    /// </summary>
    public static WorldMetadata Import(ServerProfile p, string fwl)
    {
        var metadata = WorldMetadata.Read(fwl);
        var next = p.Copy(); next.World = Path.GetFileNameWithoutExtension(fwl); next.Seed = metadata.Seed;
        // The stored profile must stay valid, or the manager could not load it again.
        ServerRules.Validate(next, []);
        CopyPair(next.World, Path.GetDirectoryName(Path.GetFullPath(fwl))!, Path.Combine(p.SaveDirectory, "worlds_local"));
        p.World = next.World; p.Seed = next.Seed;
        return metadata;
    }

    /// <summary>Copies the world into another save root's worlds_local and returns that folder.</summary>
    public static string Export(ServerProfile p, string saveRoot) => CopyPair(p.World, Path.Combine(p.SaveDirectory, "worlds_local"), Path.Combine(saveRoot, "worlds_local"));

    /// <summary>Writes version 26 metadata for a world that does not exist yet.</summary>
    public static void CreateLegacy(ServerProfile p, string seed)
    {
        if (WorldSeed.Exists(p) || File.Exists(WorldSeed.WorldFile(p, ".db"))) throw new InvalidOperationException("Legacy metadata can only be created for a new world. This world already exists.");
        Directory.CreateDirectory(Path.Combine(p.SaveDirectory, "worlds_local"));
        WorldMetadata.CreateLegacy(WorldSeed.WorldFile(p, ".fwl"), p.World, seed);
    }

    /// <summary>Throws when the folder, or anything in it, is a symbolic link, junction or other reparse point.</summary>
    public static void RejectLinks(string directory)
    {
        if (!Directory.Exists(directory)) return;
        var root = new DirectoryInfo(directory);
        foreach (var entry in root.EnumerateFileSystemInfos("*", new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = 0 }).Prepend(root))
            if (entry.LinkTarget is not null || entry.Attributes.HasFlag(FileAttributes.ReparsePoint))
                throw new InvalidOperationException($"{entry.FullName} is a link. Choose folders without links or junctions.");
    }

    /// <summary>Copies world.fwl and world.db between folders, refusing when either is missing or already at the target.</summary>
    internal static string CopyPair(string world, string from, string to)
    {
        var files = new[] { ".fwl", ".db" }.Select(x => (Source: Path.Combine(from, world + x), Target: Path.Combine(to, world + x))).ToArray();
        if (files.Any(x => !File.Exists(x.Source))) throw new FileNotFoundException($"{world}.fwl and its matching {world}.db are both needed in {from}.");
        if (files.Any(x => File.Exists(x.Target))) throw new IOException($"A world named {world} already exists in {to}. Nothing was overwritten.");
        Directory.CreateDirectory(to);
        foreach (var (source, target) in files) File.Copy(source, target);
        return to;
    }
}
