// Stand-in for the Windows Runtime foundation types (Windows.Foundation, Windows.Foundation.Metadata)
// and the System.Runtime.WindowsRuntime helpers that await them; only the members this product calls.
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    /// <summary>
    /// A running stack operation; await it or turn it into a Task with AsTask.
    /// </summary>
    public interface IAsyncOperation<TResult>
    {
    }

    internal class AsyncOperation<TResult> : IAsyncOperation<TResult>
    {
        internal AsyncOperation(Task<TResult> task)
        {
            Task = task;
        }

        internal Task<TResult> Task { get; }
    }

    internal static class AsyncOperation
    {
        internal static IAsyncOperation<TResult> FromResult<TResult>(TResult result)
        {
            return new AsyncOperation<TResult>(Task.FromResult(result));
        }

        internal static IAsyncOperation<TResult> FromTask<TResult>(Task<TResult> task)
        {
            return new AsyncOperation<TResult>(task);
        }
    }

    /// <summary>
    /// Lets an event handler finish its answer after it has returned.
    /// </summary>
    public sealed class Deferral
    {
        private readonly TaskCompletionSource<bool> completed = new TaskCompletionSource<bool>();

        internal Task Completed => completed.Task;

        public void Complete()
        {
            completed.TrySetResult(true);
        }
    }
}

namespace Windows.Foundation.Metadata
{
    public static class ApiInformation
    {
        /// <summary>
        /// The stack here implements the universal API contract up to version 10.
        /// </summary>
        public static bool IsApiContractPresent(string contractName, ushort majorVersion)
        {
            return contractName == "Windows.Foundation.UniversalApiContract" && majorVersion <= 10;
        }
    }
}

namespace System
{
    /// <summary>
    /// Awaiting and AsTask for stack operations.
    /// </summary>
    public static class WindowsRuntimeSystemExtensions
    {
        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source)
        {
            return ((AsyncOperation<TResult>)source).Task;
        }

        public static TaskAwaiter<TResult> GetAwaiter<TResult>(this IAsyncOperation<TResult> source)
        {
            return source.AsTask().GetAwaiter();
        }
    }
}
