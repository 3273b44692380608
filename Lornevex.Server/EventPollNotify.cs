namespace Lornevex.Server;

/// <summary>
/// Wakes whoever waits for the server's status to change.
/// </summary>
public class EventPollNotify
{
    private TaskCompletionSource _next = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// A task that completes at the next signal.
    /// </summary>
    public Task WaitForNewEventAsync() => Volatile.Read(ref _next).Task;

    public void SignalNewEvent()
        => Interlocked.Exchange(ref _next, new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously)).TrySetResult();
}
