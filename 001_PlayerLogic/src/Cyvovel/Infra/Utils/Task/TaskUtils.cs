namespace Cyvovel.Infra.Utils.Task;

public static class TaskUtils
{
    /// <summary>
    /// Waits the given milliseconds; a cancelled token ends the wait with an <see cref="OperationCanceledException"/>.
    /// </summary>
    public static async System.Threading.Tasks.Task WaitAndThrowIfCancelledAsync(int milliseconds, CancellationToken token)
    {
        await System.Threading.Tasks.Task.Delay(milliseconds, token);
    }

    /// <summary>
    /// A null token waits without cancellation.
    /// </summary>
    public static System.Threading.Tasks.Task WaitAndThrowIfCancelledAsync(int milliseconds, CancellationToken? token)
    {
        return WaitAndThrowIfCancelledAsync(milliseconds, token ?? CancellationToken.None);
    }

    /// <summary>
    /// True when the exception, or one it wraps, reports a cancelled execution.
    /// </summary>
    public static bool IsExecutionCancelled(Exception exception)
    {
        for (var current = exception; current != null; current = current.InnerException)
        {
            if (current is OperationCanceledException)
            {
                return true;
            }

            if (current is AggregateException aggregate)
            {
                return aggregate.Flatten().InnerExceptions.Any(IsExecutionCancelled);
            }
        }

        return false;
    }
}
