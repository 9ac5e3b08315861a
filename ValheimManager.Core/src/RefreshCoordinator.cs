/*
 * Coalesces refresh requests so only one refresh loop runs at a time; callers arriving mid-run
 * share its task.
 */
namespace ValheimManager.Core;

public sealed class RefreshCoordinator
{
    private readonly object gate = new();
    private Task? running;
    private bool pending;

    public Task RequestAsync(Func<Task> refresh)
    {
        lock (gate)
        {
            pending = true;
            // Joins the running loop; the set flag makes it repeat with the first caller's
            // delegate.
            if (running is not null) return running;

            var completed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            running = completed.Task;
            _ = DrainAsync(refresh, completed);
            return completed.Task;
        }
    }

    private async Task DrainAsync(Func<Task> refresh, TaskCompletionSource completed)
    {
        // Lets RequestAsync release the lock before refresh starts running.
        await Task.Yield();
        while (true)
        {
            lock (gate) pending = false;
            try { await refresh(); }
            catch (Exception ex)
            {
                lock (gate)
                {
                    running = null;
                    pending = false;
                    completed.SetException(ex);
                }
                return;
            }

            lock (gate)
            {
                // A request came in during this refresh, so run again before completing.
                if (pending) continue;
                running = null;
                completed.SetResult();
                return;
            }
        }
    }
}
