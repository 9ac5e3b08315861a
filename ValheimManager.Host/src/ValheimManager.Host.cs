/*
 * Runs one dedicated server process on behalf of a caller and lets that caller stop it through the
 * file system. Main reads a JSON launch request from standard input and holds an exclusive lock
 * file in the runtime directory. It gives the host a fresh hidden console that the child inherits,
 * then starts the child and publishes process identities and a random token in state.json. It then
 * polls for a stop file named with that token and, when one appears, SignalShutdown sends Ctrl+C
 * to the shared console. The exit code is recorded and returned, and any failure is written to
 * host-error.txt.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using ValheimManager.Core;

namespace ValheimManager.Host;

internal static class Program
{
    private delegate bool ConsoleHandler(uint signal);
    /// <summary>
    /// Kept in a static field so the delegate handed to native code is never collected. Returning
    /// true marks every console signal as handled, so the host survives the Ctrl+C it broadcasts to
    /// its own console.
    /// </summary>
    private static readonly ConsoleHandler Handler = _ => true;
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool AllocConsole();
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool FreeConsole();
    [DllImport("kernel32.dll")] private static extern nint GetConsoleWindow();
    [DllImport("user32.dll")] private static extern bool ShowWindow(nint window, int command);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool SetConsoleCtrlHandler(ConsoleHandler handler, bool add);
    /// <summary>
    /// Called with a null handler and false, this turns normal Ctrl+C processing back on in case it
    /// was disabled in an inherited state.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "SetConsoleCtrlHandler", SetLastError = true)] private static extern bool SetConsoleCtrlMode(nint handler, bool ignore);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool AttachConsole(uint processId);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern uint GetConsoleProcessList([Out] uint[] processes, uint count);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GenerateConsoleCtrlEvent(uint signal, uint group);

    private static async Task<int> Main()
    {
        LaunchRequest? request = null;
        Process? child = null;
        try
        {
            request = JsonSerializer.Deserialize<LaunchRequest>(await Console.In.ReadToEndAsync())
                ?? throw new InvalidDataException("Missing launch request.");
            Directory.CreateDirectory(request.RuntimeDirectory);
            // FileShare.None makes a second host using the same runtime directory fail here, which
            // leads to host-error.txt and exit code 1.
            using var hostLock = new FileStream(Path.Combine(request.RuntimeDirectory, "host.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("This host currently supports Windows.");
            // The host leaves any console it inherited and gets a new one. The child started below
            // shares that console, which lets a later Ctrl+C reach only these two processes.
            FreeConsole();
            if (!AllocConsole()) throw new Win32Exception(Marshal.GetLastWin32Error());
            ShowWindow(GetConsoleWindow(), 0);
            if (!SetConsoleCtrlMode(nint.Zero, false)) throw new Win32Exception(Marshal.GetLastWin32Error());
            if (!SetConsoleCtrlHandler(Handler, true)) throw new Win32Exception(Marshal.GetLastWin32Error());
            var startInfo = new ProcessStartInfo(request.Executable) { UseShellExecute = false, WorkingDirectory = request.WorkingDirectory };
            startInfo.Environment["SteamAppId"] = "892970";
            foreach (var argument in request.Arguments) startInfo.ArgumentList.Add(argument);
            child = Process.Start(startInfo) ?? throw new IOException("Could not start the dedicated server.");
            using var self = Process.GetCurrentProcess();
            var state = new RuntimeState(
                self.Id, self.StartTime.ToUniversalTime().Ticks, child.Id, child.StartTime.ToUniversalTime().Ticks,
                Guid.NewGuid().ToString("N"), request.Executable, request.LogPath, Environment.ProcessPath);
            var statePath = Path.Combine(request.RuntimeDirectory, "state.json");
            var temporary = statePath + ".tmp";
            // The file is written under a temporary name and then moved over the old one, so
            // readers never see a half-written state.json.
            await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(state));
            File.Move(temporary, statePath, true);
            // The stop file name carries this run's random token, so a stop file left over from an
            // earlier run cannot stop this one.
            var stop = Path.Combine(request.RuntimeDirectory, "stop-" + state.Token);
            // This flag ensures Ctrl+C is sent once. After that the loop only waits, every 250 ms,
            // for the child to exit.
            var sent = false;
            while (!child.HasExited)
            {
                if (!sent && File.Exists(stop))
                {
                    await File.AppendAllTextAsync(Path.Combine(request.RuntimeDirectory, "shutdown.log"),
                        $"{DateTimeOffset.Now:O} Stop requested for PID {child.Id}.\n");
                    SignalShutdown(child);
                    await File.AppendAllTextAsync(Path.Combine(request.RuntimeDirectory, "shutdown.log"),
                        $"{DateTimeOffset.Now:O} Ctrl+C delivered to server console; waiting for exit.\n");
                    sent = true;
                }
                await Task.Delay(250);
            }
            await File.WriteAllTextAsync(Path.Combine(request.RuntimeDirectory, "last-exit.txt"), $"{DateTimeOffset.Now:O} Exit code: {child.ExitCode}");
            if (File.Exists(stop)) File.Delete(stop);
            return child.ExitCode;
        }
        catch (Exception exception)
        {
            if (child is not null && !child.HasExited)
            {
                // If the child does not exit within two minutes, the timeout error is combined
                // with the original error instead of replacing it.
                try { SignalShutdown(child); await child.WaitForExitAsync().WaitAsync(TimeSpan.FromMinutes(2)); }
                catch (Exception shutdownException) { exception = new AggregateException(exception, shutdownException); }
            }
            if (request is not null)
            {
                // A failure to write the error file is ignored, so the exit code is still 1.
                try { await File.WriteAllTextAsync(Path.Combine(request.RuntimeDirectory, "host-error.txt"), exception.ToString()); }
                catch (IOException) { }
            }
            return 1;
        }
        finally { child?.Dispose(); }
    }

    private static void SignalShutdown(Process child)
    {
        if (child.HasExited) return;
        var occupants = new uint[64];
        // If more than 64 processes share the console, the returned count exceeds the buffer size
        // and is treated as unverified, the same as 0.
        var count = GetConsoleProcessList(occupants, (uint)occupants.Length);
        if (count == 0 || count > occupants.Length || !occupants.Take((int)count).Contains((uint)child.Id))
        {
            FreeConsole();
            if (!AttachConsole((uint)child.Id))
                throw new Win32Exception(Marshal.GetLastWin32Error(), "Could not attach to the server console for shutdown.");
            if (!SetConsoleCtrlMode(nint.Zero, false) || !SetConsoleCtrlHandler(Handler, true))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            count = GetConsoleProcessList(occupants, (uint)occupants.Length);
        }
        // Only the host and the child may share the console, because Ctrl+C goes to every process
        // attached to it.
        if (count == 0 || count > occupants.Length || occupants.Take((int)count).Any(id => id != Environment.ProcessId && id != child.Id))
            throw new IOException("Refusing to signal a console shared with an unrelated process.");
        // Event 0 is Ctrl+C, and process group 0 sends it to all processes on this console.
        if (!GenerateConsoleCtrlEvent(0, 0)) throw new Win32Exception(Marshal.GetLastWin32Error());
    }
}
