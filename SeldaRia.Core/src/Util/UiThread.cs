namespace SeldaRia.Core.Util;

/// Runs work on the UI thread, for code in Core that mutates state the UI binds to.
///
/// The app sets `Post` once at startup to whatever its platform offers. Zero UI
/// references in Core — tests and headless code leave it unset and `Run` goes
/// inline, which is what those callers want anyway.
public static class UiThread {
    public static Func<Action, bool>? Post { get; set; }
    public static Func<bool>? HasAccess { get; set; }

    public static void Run(Action action)
    {
        // If `HasAccess` is unset the call is treated as off the UI thread, so the action is
        // posted whenever `Post` is set.
        if (Post is null || (HasAccess?.Invoke() ?? false))
        {
            action();
            return;
        }

        // When posting fails the action runs inline on the calling thread instead of being
        // dropped.
        if (!Post(action)) action();
    }

    public static Task RunAsync(Action action)
    {
        if (Post is null || (HasAccess?.Invoke() ?? false))
        {
            action();
            return Task.CompletedTask;
        }

        // Continuations run asynchronously, so awaiting code does not resume inside the UI
        // callback.
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var posted = Post(() =>
        {
            try
            {
                action();
                tcs.SetResult();
            }
            catch (Exception e)
            {
                tcs.SetException(e);
            }
        });

        if (!posted)
        {
            // When posting fails the action runs inline, and any exception it throws reaches the
            // caller directly rather than the task.
            action();
            tcs.TrySetResult();
        }

        return tcs.Task;
    }
}
