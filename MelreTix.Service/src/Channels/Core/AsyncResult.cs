/*
 * Tracks the completion of one asynchronous channel operation. A subclass starts its work, then
 * calls Complete exactly once with an optional exception. The caller's End waits if needed, closes
 * the wait handle and rethrows that exception. IsCompleted and the lazily made wait handle are
 * shared between the completing thread and waiters, guarded by thisLock.
 */
using System;
using System.Threading;

namespace MelreTix.Service.Channels.Core
{
    /// <summary>
    /// Base of the channel's IAsyncResult classes (the pattern of the WCF channel samples): a
    /// subclass calls Complete once, and End waits for it and rethrows its exception.
    /// </summary>
    public abstract class AsyncResult : IAsyncResult
    {
        private readonly AsyncCallback callback;
        private readonly object thisLock = new object();
        /// <summary>
        /// Null until someone asks for AsyncWaitHandle, so a result that is only ended after it
        /// completes never allocates it.
        /// </summary>
        private ManualResetEvent manualResetEvent;
        private Exception exception;
        private bool endCalled;

        protected AsyncResult(AsyncCallback callback, object state)
        {
            this.callback = callback;
            AsyncState = state;
        }

        public object AsyncState { get; private set; }
        public bool CompletedSynchronously { get; private set; }
        public bool IsCompleted { get; private set; }

        public WaitHandle AsyncWaitHandle
        {
            get
            {
                lock (thisLock)
                {
                    if (manualResetEvent == null)
                    {
                        // An event made after completion starts signaled, so a later WaitOne
                        // returns at once.
                        manualResetEvent = new ManualResetEvent(IsCompleted);
                    }
                    return manualResetEvent;
                }
            }
        }

        protected void Complete(bool completedSynchronously)
        {
            Complete(completedSynchronously, null);
        }

        protected void Complete(bool completedSynchronously, Exception exception)
        {
            if (IsCompleted)
            {
                throw new InvalidOperationException("Cannot call Complete twice.");
            }
            this.exception = exception;
            CompletedSynchronously = completedSynchronously;
            // Setting IsCompleted under the getter's lock means an event is either created already
            // set or is Set here, so no waiter misses the signal.
            lock (thisLock)
            {
                IsCompleted = true;
                if (manualResetEvent != null)
                {
                    manualResetEvent.Set();
                }
            }
            if (callback != null)
            {
                // The callback runs after the event is set, so a callback that calls End does not
                // block.
                callback(this);
            }
        }

        protected static TAsyncResult End<TAsyncResult>(IAsyncResult result) where TAsyncResult : AsyncResult
        {
            if (result == null)
            {
                throw new ArgumentNullException("result");
            }
            TAsyncResult asyncResult = result as TAsyncResult;
            if (asyncResult == null)
            {
                throw new ArgumentException("Invalid async result.", "result");
            }
            if (asyncResult.endCalled)
            {
                throw new InvalidOperationException("Async object already ended.");
            }
            // Marked before waiting, so a second End on the same result throws.
            asyncResult.endCalled = true;
            if (!asyncResult.IsCompleted)
            {
                asyncResult.AsyncWaitHandle.WaitOne();
            }
            if (asyncResult.manualResetEvent != null)
            {
                asyncResult.manualResetEvent.Close();
            }
            if (asyncResult.exception != null)
            {
                // The operation's failure surfaces on the thread that calls End.
                throw asyncResult.exception;
            }
            return asyncResult;
        }
    }
}
