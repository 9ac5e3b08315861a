using ValheimManager.Core;

namespace ValheimManager.Infrastructure;

/// <summary>Generates a profile's chosen world by running its server once before the first start.</summary>
public sealed class WorldGeneration
{
    private readonly ServerController controller;
    private readonly Func<ServerProfile, Task> stop;

    /// <summary>The world is generated in the profile's own save folder, so the store is not kept.</summary>
    public WorldGeneration(ServerController controller, ProfileStore store, Func<ServerProfile, Task> stop) => (this.controller, this.stop) = (controller, stop);

    /// <summary>The line the server logs once its world is loaded and it accepts players.</summary>
    private const string Ready = "Game server connected";

    /// <summary>A seed is chosen and the world has not been generated and saved yet.</summary>
    public static bool Needed(ServerProfile p) => p.Seed.Length > 0 && !File.Exists(WorldSeed.WorldFile(p, ".db"));

    public async Task GenerateAsync(ServerProfile p, IProgress<string> progress)
    {
        if (!WorldSeed.Exists(p))
        {
            Directory.CreateDirectory(Path.Combine(p.SaveDirectory, "worlds_local"));
            WorldMetadata.CreateCurrent(WorldSeed.WorldFile(p, ".fwl"), p.World, p.Seed);
        }
        progress.Report($"Generating {p.World} from seed {p.Seed}…");
        await RunAsync(controller, p, stop, progress, CancellationToken.None);
    }

    /// <summary>
    /// Runs the server until its world is generated, then stops it through stop so the world is saved;
    /// on failure or cancellation the server is stopped as well.
    /// </summary>
    internal static async Task RunAsync(ServerController controller, ServerProfile p, Func<ServerProfile, Task> stop, IProgress<string> progress, CancellationToken token)
    {
        await controller.StartAsync(p);
        try
        {
            while (!(await controller.ReadLogAsync(p)).Contains(Ready))
            {
                if (!controller.IsRunning(p)) throw new IOException("The server stopped before the world was generated. See the Logs page.");
                await Task.Delay(1000, token);
            }
        }
        catch
        {
            if (controller.IsRunning(p)) await stop(p);
            throw;
        }
        progress.Report("World generated. Stopping the server to save it…");
        await stop(p);
    }
}
