// Stand-in for the WinRT foundation types (Windows.Foundation) and the await / AsTask support
// that System.Runtime.WindowsRuntime gives on Windows. Only what the program calls; every
// operation here wraps a .NET Task.
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Windows.Foundation
{
    public enum AsyncStatus { Started = 0, Completed = 1, Canceled = 2, Error = 3 }

    public delegate void AsyncOperationCompletedHandler<T>(IAsyncOperation<T> asyncInfo, AsyncStatus asyncStatus);

    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    public interface IAsyncOperation<T>
    {
        AsyncOperationCompletedHandler<T> Completed { set; }
        AsyncStatus Status { get; }
        T GetResults();
    }

    /// <summary>An operation over a Task; a handler set after the end is called at once, as in WinRT.</summary>
    public class AsyncOp<T> : IAsyncOperation<T>
    {
        readonly object gate = new object();
        AsyncOperationCompletedHandler<T> completed;
        public readonly Task<T> Task;

        public AsyncOp(Task<T> task)
        {
            Task = task;
            task.ContinueWith(delegate { Fire(); }, TaskContinuationOptions.ExecuteSynchronously);
        }

        public static AsyncOp<T> Done(T value) { return new AsyncOp<T>(System.Threading.Tasks.Task.FromResult(value)); }

        /// <summary>
        /// Setting Completed a second time just replaces the handler here. WinRT allows only one
        /// assignment and throws on the second.
        /// </summary>
        public AsyncOperationCompletedHandler<T> Completed
        {
            set { lock (gate) completed = value; if (Task.IsCompleted) Fire(); }
        }

        public AsyncStatus Status
        {
            get { return Task.IsCanceled ? AsyncStatus.Canceled : Task.IsFaulted ? AsyncStatus.Error : Task.IsCompleted ? AsyncStatus.Completed : AsyncStatus.Started; }
        }

        public T GetResults() { return Task.GetAwaiter().GetResult(); }

        void Fire()
        {
            AsyncOperationCompletedHandler<T> handler;
            lock (gate) { handler = completed; completed = null; }
            if (handler != null) handler(this, Status);
        }
    }

    public sealed class Deferral
    {
        readonly Action done;
        public Deferral(Action done) { this.done = done; }
        public void Complete() { if (done != null) done(); }
    }
}

namespace System
{
    using global::Windows.Foundation;

    public static class WindowsRuntimeSystemExtensions
    {
        public static Task<T> AsTask<T>(this IAsyncOperation<T> operation)
        {
            var own = operation as AsyncOp<T>;
            if (own != null) return own.Task;
            var source = new TaskCompletionSource<T>();
            operation.Completed = delegate(IAsyncOperation<T> info, AsyncStatus status)
            {
                if (status == AsyncStatus.Completed) source.TrySetResult(info.GetResults());
                else if (status == AsyncStatus.Canceled) source.TrySetCanceled();
                else { try { info.GetResults(); source.TrySetException(new InvalidOperationException(status.ToString())); } catch (Exception error) { source.TrySetException(error); } }
            };
            return source.Task;
        }

        public static TaskAwaiter<T> GetAwaiter<T>(this IAsyncOperation<T> operation)
        {
            return operation.AsTask().GetAwaiter();
        }
    }
}
