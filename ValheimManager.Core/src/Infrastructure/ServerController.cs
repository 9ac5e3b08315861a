using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;
using ValheimManager.Core;

namespace ValheimManager.Infrastructure;

/// <summary>
/// Starts and stops servers through the host program. Each profile's runtime folder holds what the
/// host writes: state.json, host-error.txt, last-exit.txt, shutdown.log and the server's log.
/// </summary>
public sealed class ServerController(ProfileStore store, string hostPath)
{
    public TimeSpan ShutdownTimeout { get; set; } = TimeSpan.FromSeconds(store.Load().ShutdownTimeoutSeconds);

    private string RuntimeDirectory(ServerProfile p) => Path.Combine(store.ProfileDirectory(p.Id), "runtime");

    public async Task StartAsync(ServerProfile p)
    {
        if (IsRunning(p)) throw new InvalidOperationException(p.Name + " is already running.");
        RequireNoExternalProcess(p);
        var executable = Path.Combine(p.InstallDirectory, "valheim_server.exe");
        if (!File.Exists(executable)) throw new InvalidOperationException("valheim_server.exe is missing. Install the server first.");
        var runtime = RuntimeDirectory(p);
        Directory.CreateDirectory(runtime);
        var statePath = Path.Combine(runtime, "state.json");
        var errorPath = Path.Combine(runtime, "host-error.txt");
        var log = Path.Combine(runtime, "server.log");
        // A fresh run starts without the last run's files, so nothing old is read as this run's.
        foreach (var path in new[] { statePath, errorPath, log }) File.Delete(path);
        var request = new LaunchRequest(executable, p.InstallDirectory, ServerRules.Arguments(p, WindowsSecrets.Unprotect(p.ProtectedPassword), log), runtime, log);
        using var host = Process.Start(new ProcessStartInfo(hostPath) { UseShellExecute = false, RedirectStandardInput = true, CreateNoWindow = true })
            ?? throw new IOException("Could not start the server host.");
        await host.StandardInput.WriteAsync(JsonSerializer.Serialize(request));
        host.StandardInput.Close();
        // The host writes state.json once the server runs, or host-error.txt before it exits.
        while (!File.Exists(statePath))
        {
            if (host.HasExited)
                throw new IOException("The server host stopped before the server started: " + (File.Exists(errorPath) ? File.ReadLines(errorPath).FirstOrDefault() : $"exit code {host.ExitCode}."));
            await Task.Delay(200);
        }
    }

    /// <summary>True when state.json names a live server whose start time matches, so a reused process id is not taken for it.</summary>
    public bool IsRunning(ServerProfile p)
    {
        var state = ReadState(p);
        using var server = state is null ? null : Find(state.ServerPid, state.ServerStartedUtcTicks);
        return server is not null;
    }

    /// <summary>Asks the host for Ctrl+C and waits up to ShutdownTimeout for the server to exit.</summary>
    public async Task StopAsync(ServerProfile p)
    {
        var state = ReadState(p);
        using var server = state is null ? null : Find(state.ServerPid, state.ServerStartedUtcTicks);
        if (server is null) return;
        File.WriteAllText(Path.Combine(RuntimeDirectory(p), "stop-" + state!.Token), "");
        var deadline = DateTime.UtcNow + ShutdownTimeout;
        while (!server.HasExited)
        {
            using var host = Find(state.HostPid, state.HostStartedUtcTicks);
            if (host is null || DateTime.UtcNow >= deadline) throw new GracefulShutdownTimeoutException(state);
            await Task.Delay(250);
        }
    }

    /// <summary>Kills the server and its host named by the state, each only while its start time still matches.</summary>
    public async Task ForceStopAsync(ServerProfile p, RuntimeState state)
    {
        foreach (var (id, started) in new[] { (state.ServerPid, state.ServerStartedUtcTicks), (state.HostPid, state.HostStartedUtcTicks) })
        {
            using var process = Find(id, started);
            if (process is null) continue;
            process.Kill();
            await process.WaitForExitAsync();
        }
        File.Delete(Path.Combine(RuntimeDirectory(p), "stop-" + state.Token));
    }

    /// <summary>Throws when a valheim_server process runs from the profile's installation folder.</summary>
    public static void RequireNoExternalProcess(ServerProfile p)
    {
        var executable = Path.GetFullPath(Path.Combine(p.InstallDirectory, "valheim_server.exe"));
        foreach (var process in Process.GetProcessesByName("valheim_server"))
        {
            string? path = null;
            try { path = process.MainModule?.FileName; }
            catch (Exception ex) when (ex is Win32Exception or InvalidOperationException) { }
            finally { process.Dispose(); }
            if (string.Equals(path, executable, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("A valheim_server process that this manager did not start is running from this installation folder. Close it first.");
        }
    }

    /// <summary>The last 64 KiB of the server's log, read while the server may still write to it.</summary>
    public async Task<string> ReadLogAsync(ServerProfile p)
    {
        var path = Path.Combine(RuntimeDirectory(p), "server.log");
        if (!File.Exists(path)) return "No server output yet.";
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        stream.Seek(Math.Max(0, stream.Length - 65536), SeekOrigin.Begin);
        return await new StreamReader(stream).ReadToEndAsync();
    }

    private RuntimeState? ReadState(ServerProfile p)
    {
        var path = Path.Combine(RuntimeDirectory(p), "state.json");
        return File.Exists(path) ? JsonSerializer.Deserialize<RuntimeState>(File.ReadAllText(path)) : null;
    }

    /// <summary>The live process with this id and start time, or null.</summary>
    private static Process? Find(int id, long startedUtcTicks)
    {
        Process? process = null;
        try
        {
            process = Process.GetProcessById(id);
            if (!process.HasExited && process.StartTime.ToUniversalTime().Ticks == startedUtcTicks) return process;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception) { }
        process?.Dispose();
        return null;
    }
}
