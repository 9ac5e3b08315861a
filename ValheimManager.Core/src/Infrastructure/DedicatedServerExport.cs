using System.IO.Compression;
using ValheimManager.Core;

namespace ValheimManager.Infrastructure;

/// <summary>A standalone package: the world files and a launch .bat for a dedicated server folder.</summary>
public static class DedicatedServerExport
{
    public static void Create(ServerProfile p, string password, string zip)
    {
        // The package keeps its saves and log beside the .bat, wherever it is extracted.
        var package = p.Copy(); package.SaveDirectory = "%~dp0saves";
        var arguments = ServerRules.Arguments(package, password, "%~dp0server.log");
        // Quotes and percent signs would change the command when cmd reads it.
        if (new[] { p.Name, p.World, password }.Any(x => x.IndexOfAny(['"', '%']) >= 0)) throw new InvalidOperationException("Remove quotes and percent signs from the server settings before exporting a launch script.");
        var script = string.Join("\r\n",
            "@echo off",
            "rem Extract this package into the Valheim dedicated server folder, then run this file.",
            "set SteamAppId=892970",
            "\"%~dp0valheim_server.exe\" " + string.Join(" ", arguments.Select(x => $"\"{x}\"")),
            "");
        using var archive = new ZipArchive(new FileStream(zip, FileMode.CreateNew), ZipArchiveMode.Create);
        foreach (var extension in new[] { ".fwl", ".db" })
            archive.CreateEntryFromFile(WorldSeed.WorldFile(p, extension), $"saves/worlds_local/{p.World}{extension}");
        using var writer = new StreamWriter(archive.CreateEntry("start_server.bat").Open());
        writer.Write(script);
    }
}
