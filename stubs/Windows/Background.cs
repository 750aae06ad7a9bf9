// Stands in for the Windows Runtime's background task model, thread pool timer and collections on this
// machine. BackgroundTaskInstance is the part the host plays: it creates one, cancels it, and waits on it.

namespace Windows.ApplicationModel.Background
{
    /// <summary>
    /// Windows defines many more cancellation reasons, but this stub has only Abort, so a handler
    /// that branches on the reason only ever sees Abort.
    /// </summary>
    public enum BackgroundTaskCancellationReason { Abort }

    public delegate void BackgroundTaskCanceledEventHandler(IBackgroundTaskInstance sender, BackgroundTaskCancellationReason reason);

    public interface IBackgroundTask
    {
        void Run(IBackgroundTaskInstance taskInstance);
    }

    public interface IBackgroundTaskInstance
    {
        object TriggerDetails { get; }
        event BackgroundTaskCanceledEventHandler Canceled;
        BackgroundTaskDeferral GetDeferral();
    }

    public sealed class BackgroundTaskDeferral
    {
        private readonly TaskCompletionSource completed;
        internal BackgroundTaskDeferral(TaskCompletionSource completed) { this.completed = completed; }
        public void Complete() => completed.TrySetResult();
    }

    public sealed class BackgroundTaskInstance : IBackgroundTaskInstance
    {
        private readonly TaskCompletionSource completed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        public BackgroundTaskInstance(object triggerDetails = null) { TriggerDetails = triggerDetails; }

        public object TriggerDetails { get; }
        public event BackgroundTaskCanceledEventHandler Canceled;
        public BackgroundTaskDeferral GetDeferral() => new BackgroundTaskDeferral(completed);

        /// <summary>Completes when the task completes its deferral.</summary>
        public Task Completion => completed.Task;

        public void Cancel(BackgroundTaskCancellationReason reason = BackgroundTaskCancellationReason.Abort) => Canceled?.Invoke(this, reason);
    }
}

namespace Windows.System.Threading
{
    public delegate void TimerElapsedHandler(ThreadPoolTimer timer);

    public sealed class ThreadPoolTimer
    {
        private readonly Timer timer;

        private ThreadPoolTimer(TimerElapsedHandler handler, TimeSpan period) { timer = new Timer(_ => handler(this), null, period, period); }

        public static ThreadPoolTimer CreatePeriodicTimer(TimerElapsedHandler handler, TimeSpan period) => new ThreadPoolTimer(handler, period);

        public void Cancel() => timer.Dispose();
    }
}

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    /// <summary>Runs posted actions one after another, off the poster's thread.</summary>
    internal sealed class EventQueue
    {
        private Task tail = Task.CompletedTask;

        internal void Post(Action action)
        {
            lock (this) tail = tail.ContinueWith(_ => action(), CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
        }
    }
}

namespace Windows.Foundation.Collections
{
    /// <summary>
    /// Unlike the Windows ValueSet, which accepts only Windows Runtime value types and throws on
    /// others, this one takes any object.
    /// </summary>
    public sealed class ValueSet : Dictionary<string, object> { }
}
