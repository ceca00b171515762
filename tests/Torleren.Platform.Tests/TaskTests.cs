/*
 * Exercises the task library. A queue runs its tasks in order on one worker thread, and an
 * iterative task pauses at a yielded task and resumes afterwards. Completion callbacks run on the
 * queue given at registration, and a timer task stops firing once disposed. Each test waits on
 * events with a ten-second limit and, except the first, disposes its manager through using.
 */
using System.Collections.Generic;
using System.Threading;
using Torleren.Platform.Tasks;
using Xunit;

namespace Torleren.Platform.Tests
{
    public class TaskTests
    {
        /// <summary>
        /// Milliseconds, passed to ManualResetEventSlim.Wait.
        /// </summary>
        private const int Timeout = 10000;

        [Fact]
        public void QueueRunsTasksInOrderOnItsOwnThreadUntilTheManagerIsDisposed()
        {
            var manager = new TaskManager();
            ITaskQueue queue = manager.CreateQueue("Order");
            var order = new List<int>();
            var threads = new HashSet<Thread>();
            for (int i = 0; i < 20; i++)
            {
                int n = i;
                new Task(queue, t => { order.Add(n); threads.Add(Thread.CurrentThread); }).Enqueue();
            }

            // Blocking on a last empty task lets the twenty earlier ones finish first, given the
            // queue runs in order, before the manager is disposed.
            new Task(queue, t => { }).EnqueueAndWait();
            manager.Dispose();

            Assert.Equal(Enumerable(20), order);
            Thread worker = Assert.Single(threads);
            Assert.NotSame(Thread.CurrentThread, worker);
            Assert.False(worker.IsAlive);
        }

        [Fact]
        public void IterativeTaskResumesOnItsQueueWhenTheYieldedTaskCompletes()
        {
            using (var manager = new TaskManager())
            {
                ITaskQueue queue = manager.CreateQueue("Iterative");
                ITaskQueue other = manager.CreateQueue("Other");
                var log = new List<string>();
                var childRan = new ManualResetEventSlim();
                var done = new ManualResetEventSlim();
                Thread queueThread = null;
                // CompleteManually keeps the child from completing when its delegate returns, so
                // the iterative task stays paused until child.Complete is called below.
                Task child = new Task(other, t => { t.CompleteManually = true; childRan.Set(); });
                var iterative = new IterativeTask<int>(queue, t => Steps(t, child, log, () => queueThread = Thread.CurrentThread));
                iterative.Completed.Register(null, t => done.Set());

                iterative.Enqueue();
                Assert.True(childRan.Wait(Timeout));
                // The child has run but is not yet completed, so the iterative task must still be
                // waiting at its yield.
                Assert.False(done.IsSet);
                child.Complete();

                Assert.True(done.Wait(Timeout));
                Assert.Equal(new[] { "start", "resumed" }, log);
                Assert.Equal(42, iterative.Prop1);
                new Task(queue, t => Assert.Same(queueThread, Thread.CurrentThread)).EnqueueAndWait();
            }
        }

        [Fact]
        public void CompletionCallbacksRunOnTheQueueTheyWereRegisteredWith()
        {
            using (var manager = new TaskManager())
            {
                ITaskQueue taskQueue = manager.CreateQueue("Task");
                ITaskQueue callbackQueue = manager.CreateQueue("Callback");
                Thread callbackThread = null;
                // Records the callback queue's worker thread first, so the thread the callback
                // runs on can be compared with it.
                new Task(callbackQueue, t => callbackThread = Thread.CurrentThread).EnqueueAndWait();
                var seen = new ManualResetEventSlim();
                ITask completedTask = null;
                Thread ranOn = null;
                bool unregisteredRan = false;
                TaskCallbackMethod<ITask> unregistered = t => unregisteredRan = true;
                var task = new Task(taskQueue, t => { });
                task.Completed.Register(callbackQueue, unregistered);
                task.Completed.Register(callbackQueue, t => { completedTask = t; ranOn = Thread.CurrentThread; seen.Set(); });
                // Unregistering by the same delegate instance removes only the first callback; the
                // assertion below expects it never runs.
                task.Completed.Unregister(unregistered);

                task.Enqueue();

                Assert.True(seen.Wait(Timeout));
                Assert.Same(task, completedTask);
                Assert.Same(callbackThread, ranOn);
                Assert.False(unregisteredRan);
            }
        }

        [Fact]
        public void TimerTaskFiresOnItsQueueUntilDisposed()
        {
            using (var manager = new TaskManager())
            {
                ITaskQueue queue = manager.CreateQueue("Timer");
                int ticks = 0;
                var threeTicks = new ManualResetEventSlim();
                var timer = new TimerTask(0, 20, queue, t =>
                {
                    if (++ticks == 3)
                    {
                        threeTicks.Set();
                    }
                });

                Assert.True(threeTicks.Wait(Timeout));
                timer.Dispose();
                // Draining the queue after Dispose lets any tick already queued run before the
                // count is taken; after a 100 ms pause and a second drain the count must be
                // unchanged.
                new Task(queue, t => { }).EnqueueAndWait();
                int afterDispose = ticks;
                Thread.Sleep(100);
                new Task(queue, t => { }).EnqueueAndWait();

                Assert.Equal(afterDispose, ticks);
            }
        }

        /// <summary>
        /// Iterator body of the iterative task: code before the yield runs on the first step, and
        /// code after it runs only once the yielded child completes.
        /// </summary>
        private static IEnumerator<ITask> Steps(IterativeTask<int> task, Task child, List<string> log, System.Action onQueue)
        {
            onQueue();
            log.Add("start");
            yield return child;
            log.Add("resumed");
            task.Prop1 = 42;
        }

        /// <summary>
        /// Builds 0 through count minus one to compare with the recorded order, so 0 to 19 for a
        /// count of 20.
        /// </summary>
        private static List<int> Enumerable(int count)
        {
            var list = new List<int>();
            for (int i = 0; i < count; i++)
            {
                list.Add(i);
            }

            return list;
        }
    }
}
