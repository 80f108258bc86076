/*
 * Drives CTimerManager by calling Dispatch in sleep loops and records Api.GetTickCount at each
 * OnTimer. It then checks intervals, call counts, removal, rejection of bad arguments, and
 * behaviour when the tick count wraps past int.MaxValue. The coroutine tests step
 * CoroutineManager.Instance one Update at a time and compare a log of labels with what must have
 * run after each frame. This covers nested WaitForIEnumerator children and a GAsyncOperation
 * started by CoroutinePoolExecutor.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using Xunit;

namespace calrivio.Tests.Net
{
    public class TimerCoroutineTests
    {
        private class TimerSink : ITimerHandler
        {
            /// <summary>
            /// Tick readings per timer ID, created on a timer's first call; Count gives 0 for an ID
            /// that never fired.
            /// </summary>
            public Dictionary<int, List<int>> m_ticks = new Dictionary<int, List<int>>();

            public void OnTimer(TimerInfo ti)
            {
                if (!m_ticks.ContainsKey(ti.timerId))
                {
                    m_ticks[ti.timerId] = new List<int>();
                }
                m_ticks[ti.timerId].Add(Api.GetTickCount());
            }

            public int Count(int id)
            {
                return m_ticks.ContainsKey(id) ? m_ticks[id].Count : 0;
            }
        }

        [Fact]
        public void TimersFireAtTheirIntervalsTheGivenNumberOfTimesUntilRemoved()
        {
            TestEnv.Init();
            CTimerManager timers = new CTimerManager();
            Assert.True(timers.Create());
            TimerSink sink = new TimerSink();
            int start = Api.GetTickCount();
            timers.AddTimer(sink, 1, 40, "repeat");
            Assert.True(timers.AddTimer(sink, 2, 40, 2, "twice"));
            // Timer 3 is removed before any Dispatch, so it must never fire.
            timers.AddTimer(sink, 3, 40, "removed");
            timers.RemoveTimer(sink, 3);

            int limit = start + 10000;
            while (sink.Count(1) < 5 && Api.GetTickCount() < limit)
            {
                timers.Dispatch();
                Thread.Sleep(2);
            }
            timers.RemoveTimer(sink, 1);
            // About 120 ms of further dispatching after the removal shows timer 1 gets no sixth
            // call.
            for (int i = 0; i < 10; i++)
            {
                timers.Dispatch();
                Thread.Sleep(12);
            }

            List<int> ticks = sink.m_ticks[1];
            Assert.Equal(5, ticks.Count);
            Assert.True(ticks[0] - start >= 40);
            for (int i = 1; i < ticks.Count; i++)
            {
                // Dispatch schedules from the tick read when it starts, so a reading taken inside
                // OnTimer can be one millisecond late.
                Assert.True(ticks[i] - ticks[i - 1] >= 39, "gap " + (ticks[i] - ticks[i - 1]));
            }
            // Timer 1 needed at least 200 ms for five calls, so timer 2, at the same 40 ms
            // interval, had room for more calls and stopped at its count of 2.
            Assert.Equal(2, sink.Count(2));
            Assert.Equal(0, sink.Count(3));
        }

        [Fact]
        public void TimersKeepTheirIntervalsWhenTheTickCountWraps()
        {
            TestEnv.Init();
            // The tick count starts 30 ms short of int.MaxValue, so it wraps below zero during the run.
            FieldInfo start = typeof(Api).GetField("m_startDataTimeTick", BindingFlags.NonPublic | BindingFlags.Static);
            // The offset is in DateTime ticks of 100 ns, hence 10000 per millisecond.
            start.SetValue(null, System.DateTime.Now.Ticks - (int.MaxValue - 30L) * 10000);
            try
            {
                CTimerManager timers = new CTimerManager();
                timers.Create();
                TimerSink sink = new TimerSink();
                timers.AddTimer(sink, 1, 20, "wrap");
                // The deadline uses DateTime because a tick-count deadline such as start + 5000
                // would itself overflow here.
                System.DateTime limit = System.DateTime.Now.AddSeconds(5);
                while (sink.Count(1) < 4 && System.DateTime.Now < limit)
                {
                    timers.Dispatch();
                    Thread.Sleep(2);
                }
                Assert.True(Api.GetTickCount() < 0);
                List<int> ticks = sink.m_ticks[1];
                Assert.Equal(4, ticks.Count);
                for (int i = 1; i < ticks.Count; i++)
                {
                    // The int subtraction wraps as well: a reading of 2147483640 followed by
                    // -2147483636 gives a gap of 20.
                    Assert.True(ticks[i] - ticks[i - 1] >= 19, "gap " + (ticks[i] - ticks[i - 1]));
                }
            }
            finally
            {
                // Runs even if an assertion fails, so the shifted start field does not outlast
                // this test.
                Api.Init();
            }
        }

        [Fact]
        public void TimerRulesRefuseDuplicatesAndBadCountsAndRemoveAllOfAHandler()
        {
            TestEnv.Init();
            CTimerManager timers = new CTimerManager();
            timers.Create();
            TimerSink sink = new TimerSink();
            Assert.True(timers.AddTimer(sink, 1, 20, -1, "a"));
            // The same handler and ID is refused even with another interval. Interval 0, count 0
            // and count -2 are also refused, while count -1 is accepted.
            Assert.False(timers.AddTimer(sink, 1, 30, -1, "dup"));
            Assert.False(timers.AddTimer(sink, 2, 0, -1, "no interval"));
            Assert.False(timers.AddTimer(sink, 2, 20, 0, "no calls"));
            Assert.False(timers.AddTimer(sink, 2, 20, -2, "bad count"));
            timers.RemoveTimer(sink, 1);
            // Once removed, the ID can be used again.
            Assert.True(timers.AddTimer(sink, 1, 20, -1, "again"));
            Assert.True(timers.AddTimer(sink, 2, 20, -1, "b"));
            // Without an ID, RemoveTimer drops both of the handler's timers, so about 96 ms of
            // dispatching at a 20 ms interval logs nothing.
            timers.RemoveTimer(sink);
            for (int i = 0; i < 8; i++)
            {
                timers.Dispatch();
                Thread.Sleep(12);
            }
            Assert.Empty(sink.m_ticks);
        }

        private static IEnumerator Child(List<string> log)
        {
            log.Add("c1");
            yield return null;
            log.Add("c2");
            yield return new WaitForOneFrame();
            log.Add("c3");
        }

        private static IEnumerator Parent(List<string> log)
        {
            log.Add("p1");
            yield return new WaitForOneFrame();
            log.Add("p2");
            yield return new WaitForIEnumerator(Child(log));
            log.Add("p3");
        }

        [Fact]
        public void CoroutineRunsToItsFirstYieldThenOneStepPerFrameThroughNestedEnumerators()
        {
            TestEnv.Init();
            List<string> log = new List<string>();
            CoroutineManager.Instance.Start(Parent(log));
            // Start runs Parent up to its first yield within the same call.
            Assert.Equal("p1", string.Join(",", log));
            // Frame 1 resumes Parent to p2 and starts the child at once, which runs c1 and yields
            // null. Frame 2 runs c2. In frame 3 the child ends after c3 and Parent resumes to p3
            // in the same frame. Frame 4 adds nothing.
            CoroutineManager.Instance.Update();
            Assert.Equal("p1,p2,c1", string.Join(",", log));
            CoroutineManager.Instance.Update();
            Assert.Equal("p1,p2,c1,c2", string.Join(",", log));
            CoroutineManager.Instance.Update();
            Assert.Equal("p1,p2,c1,c2,c3,p3", string.Join(",", log));
            CoroutineManager.Instance.Update();
            Assert.Equal(6, log.Count);
        }

        private class Operation : GAsyncOperation
        {
            public List<string> m_log = new List<string>();

            public bool IsDone
            {
                get { return isDone; }
            }

            protected override IEnumerator DoTask()
            {
                m_log.Add("t1");
                yield return new WaitForOneFrame();
                m_log.Add("t2");
                yield return new WaitForIEnumerator(Child(m_log));
            }
        }

        private class Request : GAsynOperation
        {
            public void Reset()
            {
                ResetRequest();
            }
        }

        [Fact]
        public void PoolExecutorRunsAnAsyncOperationUntilDoneAndRequestsKeepTheirState()
        {
            TestEnv.Init();
            Operation op = new Operation();
            new CoroutinePoolExecutor().ExcuteOperation(op);
            Assert.Equal("t1", string.Join(",", op.m_log));
            Assert.False(op.IsDone);
            int frames = 0;
            while (!op.IsDone && frames < 10)
            {
                CoroutineManager.Instance.Update();
                frames++;
            }
            // ExcuteOperation runs to t1. Frame 1 gives t2 and c1, frame 2 gives c2, and frame 3
            // gives c3 and the end of DoTask, which is when isDone turns true; hence frames == 3.
            Assert.Equal(3, frames);
            Assert.Equal("t1,t2,c1,c2,c3", string.Join(",", op.m_log));

            Request a = new Request(), b = new Request();
            // Each new request takes the next ID, and ResetRequest clears isDone.
            Assert.Equal(a.ID + 1, b.ID);
            a.isDone = true;
            a.Reset();
            Assert.False(a.isDone);
        }
    }
}
