/*
 * Task helpers that bound how long a caller waits, let a caller stop waiting on cancellation, and
 * log faults of tasks nobody awaits. WithTimeout returns a proxy task that a one-shot timer faults
 * with TimeoutException, while a continuation on the original copies its outcome to the proxy;
 * whichever comes first wins. WithCancellation races the task against the token. Neither stops the
 * underlying task, which keeps running afterwards.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NLog;

namespace SharpBayeux
{
	public static partial class TaskExtensions
	{
		static Logger _logger = LogManager.GetCurrentClassLogger();

        public static Task WithTimeout(this Task task,TimeSpan t)
        {
            // Casting to int truncates, so 2.5 ms waits 2 ms; Timeout.InfiniteTimeSpan gives -1,
            // equal to Timeout.Infinite, which returns the task unchanged.
            return WithTimeout(task, (int)t.TotalMilliseconds);
        }

		public static Task WithTimeout(this Task task, int millisecondsTimeout)
		{
			// A finished task or an infinite wait needs no proxy, so the caller gets the original
			// task back.
			if (task.IsCompleted || (millisecondsTimeout == Timeout.Infinite))
				return task;

			var tcs = new TaskCompletionSource<VoidTypeStruct>();
            if(millisecondsTimeout == 0)
            {
                //We are not going to wait for the timeout.  The task is not complete. Immediate timeout exception.
                tcs.SetException(new TimeoutException());
                return tcs.Task;
            }
			// A period of Timeout.Infinite makes the timer fire once; TrySetException is used
			// because the continuation may already have completed the proxy.
			var timer = new Timer(state =>
			{
				var taskSource = (TaskCompletionSource<VoidTypeStruct>)state;
				taskSource.TrySetException(new TimeoutException());
			}, tcs, millisecondsTimeout, Timeout.Infinite);

            task.ContinueWith(antecedent =>
			{
				// Disposing the timer once the task finishes keeps a later timeout from firing; if
				// it already fired, its exception won and the Try calls in MarshalTaskResults do
				// nothing.
				timer.Dispose();
				MarshalTaskResults(antecedent, tcs);
			}, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);

			return tcs.Task;
		}

		public static Task<T> WithTimeout<T>(this Task<T> task, TimeSpan t)
		{
            return WithTimeout(task, (int)t.TotalMilliseconds);
		}

		public static Task<T> WithTimeout<T>(this Task<T> task, int millisecondsTimeout)
		{
			if (task.IsCompleted || (millisecondsTimeout == Timeout.Infinite))
				return task;

			var tcs = new TaskCompletionSource<T>();

            if (millisecondsTimeout == 0)
            {
                //We are not going to wait for the timeout.  The task is not complete. Immediate timeout exception.
                tcs.SetException(new TimeoutException());
                return tcs.Task;
            }
			var timer = new Timer(state =>
			{
				var taskSource = (TaskCompletionSource<T>)state;
				taskSource.TrySetException(new TimeoutException());
			}, tcs, millisecondsTimeout, Timeout.Infinite);

            task.ContinueWith(antecedent =>
			{
				timer.Dispose();
				MarshalTaskResults(antecedent, tcs);
			}, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);

			return tcs.Task;
		}

        /// <summary>
        /// Copies the source's final state to the proxy: a fault passes its inner exceptions, a
        /// cancellation stays a cancellation, and success passes the result, or default(TResult)
        /// when the source is not a Task&lt;TResult&gt;, as with the non-generic overload.
        /// </summary>
        internal static void MarshalTaskResults<TResult>(Task source, TaskCompletionSource<TResult> proxy)
		{
			switch (source.Status)
			{
				case TaskStatus.Faulted:
                    proxy.TrySetException(source.Exception.InnerExceptions);
					break;
				case TaskStatus.Canceled:
                    proxy.TrySetCanceled();
                    break;
				case TaskStatus.RanToCompletion:
					var castedSource = source as Task<TResult>;
                    proxy.TrySetResult(castedSource != null ? castedSource.Result : default(TResult));
					break;
			}
		}

		public static async Task WithCancellation(this Task task, CancellationToken cancellationToken)
		{
			var tcs = new TaskCompletionSource<bool>();

            // Completing tcs when the token fires wakes WhenAny; disposing the registration
            // afterwards keeps a later cancellation from touching it.
            using (cancellationToken.Register(s => ((TaskCompletionSource<bool>)s).TrySetResult(true), tcs))
			{
				var completedTask = await Task.WhenAny(task, tcs.Task);


				if (completedTask == tcs.Task)
					throw new OperationCanceledException(cancellationToken);
			}


			await task;
		}

		public static async Task<T> WithCancellation<T>(this Task<T> task, CancellationToken cancellationToken)
		{
			var tcs = new TaskCompletionSource<bool>();

		    using (cancellationToken.Register(s => ((TaskCompletionSource<bool>) s).TrySetResult(true), tcs))
			{
				var completedTask = await Task.WhenAny(task, tcs.Task);
				if (completedTask == tcs.Task)
					throw new OperationCanceledException(cancellationToken);
			}


			return await task;
		}
		
		/// <summary>
		/// 'Fire and forget' for a task that matters.  When the task faults, every exception it carries is
		/// written to the log.
		/// </summary>
		/// <example>
		/// task.LogExceptions();
		/// </example>
		public static void LogExceptions(this Task task)
		{
			task.ContinueWith(t =>
			{
				var aggException = t.Exception.Flatten();
				foreach (var exception in aggException.InnerExceptions)
				{
					_logger.Error(exception);
				}
			}, TaskContinuationOptions.OnlyOnFaulted);
		}
	}
}
