/*
 * Exercises ThreadQueue<T>: items enqueued from any thread reach OnFlush, nulls are dropped,
 * CanFlush can hold back delivery, and a MaintenanceTask time triggers OnMaintenanceTask. Dispose
 * delivers what is pending and stops further delivery. Tests built with 0 wait for the background
 * thread to deliver, while those built with 60000 drive delivery with Flush and Dispose.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Xunit;

namespace Dornebex.LogUtility.Tests
{
    public class ThreadQueueTests
    {
        /// <summary>
        /// The 30-second bound keeps a failing test from hanging forever.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

        [Fact]
        public void BackgroundThreadHandsOnItemsFromAnyThread()
        {
            ConcurrentQueue<string> flushed = new ConcurrentQueue<string>();
            ManualResetEventSlim done = new ManualResetEventSlim();
            // OnFlush runs off the test thread, so results go into a ConcurrentQueue and an event
            // signals once both items arrive. They are sorted because their arrival order is not
            // fixed.
            using (ThreadQueue<string> queue = new ThreadQueue<string>(0))
            {
                queue.OnFlush = items =>
                {
                    foreach (string item in items) flushed.Enqueue(item);
                    if (flushed.Count == 2) done.Set();
                };

                Thread producer = new Thread(() => queue.Enqueue("from another thread"));
                producer.Start();
                producer.Join();
                queue.Enqueue("from the test");

                Assert.True(done.Wait(Timeout));
            }
            Assert.Equal(new[] { "from another thread", "from the test" }, flushed.OrderBy(s => s));
        }

        [Fact]
        public void FlushDropsNullsAndWaitsForCanFlush()
        {
            List<List<string>> batches = new List<List<string>>();
            bool canFlush = false;
            // While CanFlush returns false, Flush delivers nothing and keeps the items. Once it
            // returns true, a single batch of "a" and "b" arrives without the null, and a queue
            // holding only null produces no batch.
            using (ThreadQueue<string> queue = new ThreadQueue<string>(60000) { CanFlush = () => canFlush })
            {
                queue.OnFlush = items => batches.Add(items.ToList());
                queue.Enqueue("a");
                queue.Enqueue(null);
                queue.Enqueue("b");

                queue.Flush();
                Assert.Empty(batches);

                canFlush = true;
                queue.Flush();
                Assert.Equal(new[] { "a", "b" }, Assert.Single(batches));

                queue.Enqueue(null);
                queue.Flush();
                Assert.Single(batches);
            }
        }

        [Fact]
        public void MaintenanceTaskRunsOnceItsTimeIsReached()
        {
            ManualResetEventSlim ran = new ManualResetEventSlim();
            using (ThreadQueue<string> queue = new ThreadQueue<string>(0))
            {
                // A MaintenanceTask time in the future must not run within 200 ms. A time already
                // past runs after the next enqueue.
                queue.OnMaintenanceTask = () => ran.Set();
                queue.MaintenanceTask = DateTime.UtcNow.AddHours(1);
                queue.Enqueue("wake");
                Assert.False(ran.Wait(TimeSpan.FromMilliseconds(200)));

                queue.MaintenanceTask = DateTime.UtcNow.AddSeconds(-1);
                queue.Enqueue("wake");
                Assert.True(ran.Wait(Timeout));
            }
        }

        [Fact]
        public void DisposeDrainsAndStops()
        {
            List<string> flushed = new List<string>();
            ThreadQueue<string> queue = new ThreadQueue<string>(60000);
            queue.OnFlush = items => flushed.AddRange(items);
            queue.Enqueue("last");
            // Dispose delivers the pending "last". After that, Enqueue and Flush add nothing.
            queue.Dispose();
            Assert.Equal(new[] { "last" }, flushed);

            queue.Enqueue("after");
            queue.Flush();
            Assert.Equal(new[] { "last" }, flushed);
        }
    }
}
