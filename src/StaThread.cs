/*
 * Runs queued actions one at a time, in the order they were added, on a single background STA
 * thread started by the static constructor, and gives each caller a task that completes or faults
 * with its action's outcome.
 */
using System.Collections.Concurrent;

namespace Gardano;

public static class StaThread
{
    private sealed class WorkItem
    {
        public required Action Action { get; init; }
        public required TaskCompletionSource Completion { get; init; }
    }

    private static readonly BlockingCollection<WorkItem> Queue = new();

    static StaThread()
    {
        var thread = new Thread(() =>
        {
            // Blocks while the queue is empty; nothing completes the queue, so this loop runs for
            // the life of the process.
            foreach (var item in Queue.GetConsumingEnumerable())
            {
                try
                {
                    item.Action();
                    item.Completion.SetResult();
                }
                catch (Exception ex)
                {
                    item.Completion.SetException(ex);
                }
            }
        })
        {
            IsBackground = true,
            Name = "GardanoSta",
        };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    public static Task RunAsync(Action action)
    {
        var tcs = new TaskCompletionSource();
        Queue.Add(new WorkItem { Action = action, Completion = tcs });
        return tcs.Task;
    }
}
