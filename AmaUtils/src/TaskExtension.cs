using System;
using System.Threading.Tasks;

namespace AmaUtils
{
    /// <summary>
    /// Limits the time awaited for a task; the task itself is not cancelled.
    /// </summary>
    public static class TaskExtension
    {
        /// <summary>
        /// Throws TimeoutException when the task has not completed within the given milliseconds.
        /// </summary>
        public static async Task TimeoutAfter(this Task task, int millisecondsTimeout)
        {
            if (await Task.WhenAny(task, Task.Delay(millisecondsTimeout)) != task)
            {
                throw new TimeoutException($"Task did not complete within {millisecondsTimeout} ms.");
            }

            await task;
        }

        public static async Task<TResult> TimeoutAfter<TResult>(this Task<TResult> task, int millisecondsTimeout)
        {
            await ((Task)task).TimeoutAfter(millisecondsTimeout);
            return await task;
        }
    }
}
