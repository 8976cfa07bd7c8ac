/*
 * Collects items from any thread and hands them in batches to OnFlush on a lowest-priority
 * background thread. Enqueue adds an item under a write lock and signals the event. The worker
 * wakes on that signal or every 5 seconds, optionally sleeps delayFlush ms so more items gather,
 * then calls Flush. Flush drains the queue under the lock, drops null items, and calls OnFlush
 * outside the lock. Dispose flushes once, sets isDisposed, wakes the worker and waits up to 2
 * seconds for it to exit.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;

namespace Dornebex.LogUtility
{
    [DebuggerStepThrough]
    public class ThreadQueue<T> : IDisposable
    {
        private Thread thread;
        private readonly ReaderWriterLockSlim rwQueue;
        private readonly Queue<T> queue;
        private readonly AutoResetEvent threadLock;
        /// <summary>
        /// Volatile so the worker loop sees the flag that Dispose sets from another thread.
        /// </summary>
        private volatile bool isDisposed;
        /// <summary>
        /// Milliseconds the worker waits after waking before it flushes; 0 or less flushes at once.
        /// </summary>
        private readonly int delayFlush;
        public Action<IEnumerable<T>> OnFlush { get; set; }
        public Func<bool> CanFlush { get; set; }

        private bool ignoreDelayFlush = false;

        public Action OnMaintenanceTask { get; set; }
        public DateTime? MaintenanceTask { get; set; }

        public ThreadQueue(int delayFlush)
        {
            this.delayFlush = delayFlush;
            rwQueue = new ReaderWriterLockSlim();
            queue = new Queue<T>();
            threadLock = new AutoResetEvent(false);
            thread = new Thread(ThreadRun) { Priority = ThreadPriority.Lowest, IsBackground = true };
            thread.Start();
        }

        private void ThreadRun()
        {
            try
            {
                while (!isDisposed)
                {
                    // The 5000 ms timeout makes the loop run Flush and the maintenance check at
                    // least that often, even when nothing is enqueued.
                    threadLock.WaitOne(5000);
                    if (isDisposed) break;
                    // With delayFlush 200, the first Enqueue wakes the worker, which then sleeps
                    // 200 ms, so items arriving in that window go out in the same batch.
                    if (delayFlush > 0 && !ignoreDelayFlush) Thread.Sleep(delayFlush);
                    ignoreDelayFlush = false;
                    Flush();
                    // Runs after a flush once UtcNow reaches MaintenanceTask; the time is not
                    // cleared here, so the callback repeats on each pass until the property
                    // changes.
                    if (OnMaintenanceTask != null && MaintenanceTask.HasValue && DateTime.UtcNow >= MaintenanceTask.Value)
                    {
                        OnMaintenanceTask?.Invoke();
                    }
                }
            }
            finally
            {
                // Nulling the field is what Dispose's wait loop polls to learn the worker has
                // ended.
                thread = null;
            }
        }

        public void Enqueue(T data)
        {
            rwQueue.EnterWriteLock();
            try
            {
                queue.Enqueue(data);
                threadLock.Set();
            }
            finally
            {
                rwQueue.ExitWriteLock();
            }
        }

        public void Dispose()
        {
            Flush();
            isDisposed = true;
            threadLock.Set();
            // The wait is bounded: if the worker has not ended after 2 s, Dispose returns anyway.
            var timeout = DateTime.UtcNow.AddMilliseconds(2000);
            while (thread != null && DateTime.UtcNow < timeout)
            {
                Thread.Sleep(50);
            }
        }

        public void Flush()
        {
            // When CanFlush says no, the items stay queued for a later pass.
            if (CanFlush != null && !CanFlush())
            {
                return;
            }
            List<T> list = null;
            rwQueue.EnterWriteLock();
            try
            {
                // Dispose's own Flush runs before isDisposed is set, so it still drains; calls
                // after disposal return here.
                if (isDisposed) return;
                T[] datas = queue.ToArray();
                queue.Clear();
                // The queue is empty now, so a signal left by items already taken is cleared to
                // avoid an extra empty pass.
                threadLock.Reset();
                foreach (T data in datas)
                {
                    if (data != null)
                    {
                        // Created lazily, so an empty queue or all-null items never reach OnFlush.
                        if (list == null) list = new List<T>();
                        list.Add(data);
                    }
                }
            }
            finally
            {
                rwQueue.ExitWriteLock();
            }
            if (list != null && list.Count > 0)
            {
                try
                {
                    // Called outside the lock so a slow handler does not block Enqueue callers;
                    // exceptions are discarded so the worker loop keeps running.
                    OnFlush?.Invoke(list);
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
