/*
 * Tests the main-thread CallbackDispatcher, which runs and releases queued CallbackObjects within
 * a time budget and then calls its registered ICallbackWorkers, along with CReactor polling, the
 * CSwappingList and producer_consumer_queue_ex hand-off queues under concurrent producers, and
 * lock release in Compress.Decompress. A single Notice class plays every role and appends to a
 * shared log, so each test asserts the order in which calls arrive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using calrivio.FileSystem;
using Xunit;

namespace calrivio.Tests.FileSystem
{
    /// <summary>
    /// The main-thread callback queue, its workers, the reactor and the thread hand-off queues.
    /// </summary>
    public class DispatchTests
    {
        private class Notice : CallbackObject, ICallbackWorker, IEventHandler
        {
            public List<string> m_log;
            public string m_name;
            public int m_sleep;
            public int m_priority;
            /// <summary>
            /// HandleCallback returns this value; false tells the dispatcher the worker still has
            /// work left.
            /// </summary>
            public bool m_done = true;
            /// <summary>
            /// When set, the worker removes itself from inside its own callback.
            /// </summary>
            public CallbackDispatcher m_removeFrom;

            public void Run()
            {
                m_log.Add("run " + m_name);
                Thread.Sleep(m_sleep);
            }

            public void Release()
            {
                m_log.Add("release " + m_name);
            }

            public int GetHandlePriority()
            {
                return m_priority;
            }

            public void OnEvent()
            {
                m_log.Add("event " + m_name);
            }

            public bool HandleCallback(uint size, uint priority)
            {
                m_log.Add(m_name + " " + priority);
                if (m_removeFrom != null)
                {
                    m_removeFrom.RemoveCallbackWorker(this);
                }
                return m_done;
            }
        }

        [Fact]
        public void DispatchRunsQueuedNoticesWithinTheBudgetThenTheWorkers()
        {
            TestEnv.Init();
            CallbackDispatcher d = new CallbackDispatcher();
            List<string> log = new List<string>();
            d.RequestCallback(new Notice { m_log = log, m_name = "a" });
            // A null request is accepted and produces no log entry.
            d.RequestCallback(null);
            d.RequestCallback(new Notice { m_log = log, m_name = "b", m_sleep = 200 });
            d.RequestCallback(new Notice { m_log = log, m_name = "c" });
            Notice w1 = new Notice { m_log = log, m_name = "w1" };
            // The priority-1 worker is called before the priority-0 ones and is logged with 128,
            // while they are logged with 10.
            Notice w2 = new Notice { m_log = log, m_name = "w2", m_priority = 1, m_done = false };
            Notice w3 = new Notice { m_log = log, m_name = "w3" };
            d.AddCallbackWorker(w1);
            d.AddCallbackWorker(w2);
            d.AddCallbackWorker(w3);
            w3.m_removeFrom = d;

            // the slow notice uses up the 100 ms budget; a worker has work left
            Assert.False(d.DispatchCallback(100));
            Assert.Equal(new[] { "run a", "release a", "run b", "release b", "w2 128", "w1 10", "w3 10" }, log);
            log.Clear();
            d.RemoveCallbackWorker(w2);
            // Only w1 remains, because w3 removed itself and w2 was removed; c runs now, and the
            // call returns true.
            Assert.True(d.DispatchCallback(20));
            Assert.Equal(new[] { "run c", "release c", "w1 10" }, log);
        }

        [Fact]
        public void ReactorPollsRegisteredHandlersAndWaitsNoLongerThanAsked()
        {
            TestEnv.Init();
            CReactor r = new CReactor();
            Assert.True(r.Create());
            List<string> log = new List<string>();
            Notice h = new Notice { m_log = log, m_name = "h" };
            Assert.True(r.RegisterEventHandler(h));
            // One poll calls the registered handler's OnEvent once.
            Assert.True(r.HandleEvents(1000));
            r.UnRegisterEventHandler(h);
            Assert.True(r.HandleEvents(1000));
            // nothing pending: the wait ends after its time
            Thread idle = new Thread(() => r.HandleEvents(20));
            idle.IsBackground = true;
            idle.Start();
            // Join's 5 s limit bounds the 20 ms wait, so a wait that never returns fails the test.
            Assert.True(idle.Join(5000));
            Assert.Equal(new[] { "event h" }, log);
        }

        [Fact]
        public void QueuesFilledFromOtherThreadsLoseNothing()
        {
            TestEnv.Init();
            // P producers each add the values 0 to N-1 to both the list and the queue.
            const int P = 2, N = 100000;
            // a lost item needs two threads in the list at once: repeat for a while
            int limit = Environment.TickCount + 2000;
            // At least three rounds, continuing until 2 s have passed.
            for (int round = 0; round < 3 || Environment.TickCount < limit; round++)
            {
                CSwappingList<int> list = new CSwappingList<int>();
                producer_consumer_queue_ex<int> queue = new producer_consumer_queue_ex<int>();
                ManualResetEventSlim go = new ManualResetEventSlim();
                Thread[] producers = new Thread[P];
                for (int t = 0; t < P; t++)
                {
                    producers[t] = new Thread(() =>
                    {
                        go.Wait();
                        for (int i = 0; i < N; i++)
                        {
                            // the consumer keeps up: the lists stay short and swap often
                            while (list.Count() > 200 && go.IsSet)
                            {
                                // The wait stops once go is reset, so producers can still finish
                                // if the consumer gives up.
                                Thread.SpinWait(20);
                            }
                            list.Add(i);
                            queue.push_ex(i);
                        }
                    });
                    producers[t].Start();
                }
                go.Set();
                long sumList = 0, sumQueue = 0;
                int got = 0;
                int wait = Environment.TickCount + 15000;
                // 2 × 2 × 100000 = 400000 items in total, with a 15 s cap.
                while (got < 2 * P * N && Environment.TickCount < wait)
                {
                    int v = 0;
                    if (list.Get(out v))
                    {
                        sumList += v;
                        got++;
                    }
                    if (queue.pop_ex(ref v))
                    {
                        sumQueue += v;
                        got++;
                    }
                }
                // lost items leave the count up: let the producers end
                go.Reset();
                foreach (Thread p in producers)
                {
                    p.Join();
                }
                Assert.Equal(2 * P * N, got);
                // Each producer's sum is N(N-1)/2 = 4,999,950,000, which exceeds the int range,
                // hence the long cast.
                Assert.Equal(P * (long)N * (N - 1) / 2, sumList);
                Assert.Equal(sumList, sumQueue);
            }
        }

        [Fact]
        public void QueuesCountNothingAfterClearAndTakeALongBacklog()
        {
            TestEnv.Init();
            CSwappingList<int> list = new CSwappingList<int>();
            list.Add(1);
            list.Add(2);
            // After Clear the count is 0, and a later Add is the only item Get returns.
            list.Clear();
            Assert.Equal(0, list.Count());
            list.Add(3);
            int v;
            Assert.True(list.Get(out v));
            Assert.Equal(3, v);
            Assert.False(list.Get(out v));

            // the backlog warning (over 2048 waiting) fires only 10 s after the host's start
            typeof(Api).GetField("m_startDataTimeTick", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, DateTime.Now.Ticks - 11 * TimeSpan.TicksPerSecond);
            producer_consumer_queue_ex<List<int>> queue = new producer_consumer_queue_ex<List<int>>();
            // 2050 items is more than the 2048 threshold; each push still succeeds, and all are
            // counted.
            for (int i = 0; i < 2050; i++)
            {
                Assert.True(queue.push_ex(new List<int>()));
            }
            Assert.Equal(2050u, queue.count());
        }

        [Fact]
        public void DecompressLetsGoOfItsLock()
        {
            TestEnv.Init();
            Compress c = new Compress();
            MemoryStream packed = new MemoryStream();
            // 100 zero bytes are compressed with type 2.
            Assert.True(c.Docompress(packed, new MemoryStream(new byte[100]), 2));
            Assert.True(c.Decompress(new MemoryStream(), packed, 2));
            // This second decompress runs on another thread; finishing within 5 s shows the first
            // call let go of its lock.
            Thread other = new Thread(() => c.Decompress(new MemoryStream(), packed, 2));
            other.IsBackground = true;
            other.Start();
            Assert.True(other.Join(5000));
        }
    }
}
