/*
 * Checks three dispatch paths with sinks and lambdas that append to a shared string log, so each
 * test compares the log with the exact calls and their order. CEventEngine routes fired events by
 * event ID, source type and source ID: exact-source subscribers run before source-0 ones, a false
 * vote ends a vote round, and subscriptions can be dropped from inside a callback. EventDispatch
 * and MyEvent cover handlers registered by ID and sub-ID and listeners that remove themselves
 * mid-call, and GameFastEvent covers its settable listener slot. Each test calls TestEnv.Init
 * first.
 */
using System.Collections.Generic;
using Xunit;

namespace calrivio.Tests.Net
{
    public class EventTests
    {
        /// <summary>
        /// Acts as both a vote and an execute sink; each call appends "&lt;name&gt; vote|exec
        /// &lt;event&gt;/&lt;source ID&gt; &lt;context&gt;" to a log shared with the other sinks,
        /// so one list shows the order across sinks. The logged context is the one passed to Fire,
        /// not the string given to Subscibe.
        /// </summary>
        private class Sink : IEventVoteSink, IEventExecuteSink
        {
            public List<string> m_log;
            public string m_name;
            /// <summary>
            /// The value OnVote returns; tests set it to false to make a vote round fail.
            /// </summary>
            public bool m_vote = true;

            public Sink(List<string> log, string name)
            {
                m_log = log;
                m_name = name;
            }

            public bool OnVote(ushort wEventID, byte bSrcType, uint dwSrcID, object pContext)
            {
                m_log.Add(m_name + " vote " + wEventID + "/" + dwSrcID + " " + pContext);
                return m_vote;
            }

            public void OnExecute(ushort wEventID, byte bSrcType, uint dwSrcID, object pContext)
            {
                m_log.Add(m_name + " exec " + wEventID + "/" + dwSrcID + " " + pContext);
            }
        }

        [Fact]
        public void EventEngineRunsExactSourceThenSourceZeroSubscribersAndAFalseVoteStops()
        {
            TestEnv.Init();
            List<string> log = new List<string>();
            Sink exact = new Sink(log, "exact"), any = new Sink(log, "any"), v1 = new Sink(log, "v1"), v2 = new Sink(log, "v2");
            IEventEngine engine = new CEventEngine();
            Assert.True(engine.Create());
            // The casts pick the execute or vote overload of Subscibe, since Sink implements both
            // interfaces.
            Assert.True(engine.Subscibe((IEventExecuteSink)exact, 10, 1, 7, "exact"));
            Assert.True(engine.Subscibe((IEventExecuteSink)any, 10, 1, 0, "any"));
            Assert.True(engine.Subscibe((IEventVoteSink)v1, 11, 1, 0, "v1"));
            Assert.True(engine.Subscibe((IEventVoteSink)v2, 11, 1, 0, "v2"));

            // Fires at the exact source 7, then at source 8, which only the source-0 subscriber
            // takes, then at source type 2, which matches nothing because the type must match too.
            engine.FireExecute(10, 1, 7, "a");
            engine.FireExecute(10, 1, 8, "b");
            engine.FireExecute(10, 2, 7, "c");
            Assert.Equal(new[] { "exact exec 10/7 a", "any exec 10/7 a", "any exec 10/8 b" }, log);

            log.Clear();
            // With both voters true the round asks v1 then v2 and returns true; once v1 returns
            // false the round returns false and v2 is never asked, hence only one "e" line.
            Assert.True(engine.FireVote(11, 1, 3, "d"));
            v1.m_vote = false;
            Assert.False(engine.FireVote(11, 1, 3, "e"));
            Assert.Equal(new[] { "v1 vote 11/3 d", "v2 vote 11/3 d", "v1 vote 11/3 e" }, log);

            log.Clear();
            Assert.True(engine.UnSubscibe((IEventExecuteSink)exact, 10, 1, 7));
            Assert.True(engine.UnSubscibe((IEventVoteSink)v1, 11, 1, 0));
            engine.FireExecute(10, 1, 7, "f");
            // Firing with source ID 0 reaches v2 once, not once for the exact key and again for
            // the source-0 key.
            Assert.True(engine.FireVote(11, 1, 0, "g"));
            Assert.Equal(new[] { "any exec 10/7 f", "v2 vote 11/0 g" }, log);
        }

        [Fact]
        public void EventKeysOfOtherSourcesDoNotMeetAndASinkUnsubscribingInItsCallIsDroppedAfterIt()
        {
            TestEnv.Init();
            List<string> log = new List<string>();
            Sink ev2 = new Sink(log, "ev2");
            CEventEngine engine = new CEventEngine();
            engine.Subscibe((IEventExecuteSink)ev2, 2, 0, 0, null);
            // event 1 from source 0x10000 must not reach event 2 from source 0
            engine.FireExecute(1, 0, 0x10000, "x");
            Assert.Empty(log);

            // With no m_target the sink removes itself during its own call; ev2, subscribed after
            // it, still runs for "y", and "z" reaches only ev2.
            UnsubscribingSink self = new UnsubscribingSink(engine, log);
            engine.Subscibe((IEventExecuteSink)self, 3, 1, 0, "self");
            engine.Subscibe((IEventExecuteSink)ev2, 3, 1, 0, "ev2");
            engine.FireExecute(3, 1, 0, "y");
            engine.FireExecute(3, 1, 0, "z");
            Assert.Equal(new[] { "self", "ev2 exec 3/0 y", "ev2 exec 3/0 z" }, log);

            // A sink that unsubscribes an earlier one in its call: the one after it still runs.
            log.Clear();
            Sink first = new Sink(log, "first"), last = new Sink(log, "last");
            UnsubscribingSink other = new UnsubscribingSink(engine, log) { m_target = first };
            engine.Subscibe((IEventExecuteSink)first, 4, 1, 0, "first");
            engine.Subscibe((IEventExecuteSink)other, 4, 1, 0, "other");
            engine.Subscibe((IEventExecuteSink)last, 4, 1, 0, "last");
            engine.FireExecute(4, 1, 0, "w");
            // On "v", first is already gone; other still logs and tries to remove first again, and
            // the result of that call is ignored.
            engine.FireExecute(4, 1, 0, "v");
            Assert.Equal(new[] { "first exec 4/0 w", "self", "last exec 4/0 w", "self", "last exec 4/0 v" }, log);
        }

        /// <summary>
        /// Removes m_target, or itself when m_target is null, from inside OnExecute, using the key
        /// of the event being fired; the tests subscribe and fire at source ID 0, so that key
        /// matches the subscription.
        /// </summary>
        private class UnsubscribingSink : IEventExecuteSink
        {
            private CEventEngine m_engine;
            private List<string> m_log;
            public IEventExecuteSink m_target;

            public UnsubscribingSink(CEventEngine engine, List<string> log)
            {
                m_engine = engine;
                m_log = log;
            }

            public void OnExecute(ushort wEventID, byte bSrcType, uint dwSrcID, object pContext)
            {
                m_log.Add("self");
                m_engine.UnSubscibe(m_target ?? this, wEventID, bSrcType, dwSrcID);
            }
        }

        private class Args : ZEventArgs
        {
            public int m_value;
        }

        [Fact]
        public void EventDispatchCallsSubIdThenIdHandlersAndMyEventListenersOnce()
        {
            TestEnv.Init();
            List<string> log = new List<string>();
            EventDispatch<Args> dispatch = new EventDispatch<Args>();
            MyEvent<Args>.EventFunc onAll = a => log.Add("all " + a.m_value);
            MyEvent<Args>.EventFunc onSub = a => log.Add("sub " + a.m_value);
            // onAll is registered twice for event 5, yet the log shows one "all" line per event.
            dispatch.RegEventHandler(5, onAll);
            dispatch.RegEventHandler(5, onAll);
            dispatch.RegEventHandler(5, onSub, 3);
            // Sub-ID 3 runs its handler first, then the ID-wide ones. With no sub-ID, or with
            // sub-ID 4 that has nothing under it, only onAll runs. After onSub is removed, value 4
            // reaches only onAll, and after ClearEventListeners value 5 reaches nobody.
            dispatch.GenerateEvent(5, new Args { m_value = 1 }, 3);
            dispatch.GenerateEvent(5, new Args { m_value = 2 });
            dispatch.GenerateEvent(5, new Args { m_value = 3 }, 4);
            dispatch.UnRegEventHandler(5, onSub, 3);
            dispatch.GenerateEvent(5, new Args { m_value = 4 }, 3);
            dispatch.ClearEventListeners(5);
            dispatch.GenerateEvent(5, new Args { m_value = 5 });
            Assert.Equal(new[] { "sub 1", "all 1", "all 2", "all 3", "all 4" }, log);

            log.Clear();
            MyEvent<int, string> ev = new MyEvent<int, string>();
            // first starts as null so the lambda can capture its own variable; C# rejects a lambda
            // that reads a local inside that local's own initializer.
            MyEvent<int, string>.EventFunc first = null;
            first = (n, s) => { log.Add("first " + n + s); ev.RemoveListener(first); };
            ev.AddListener(first);
            ev.AddListener((n, s) => log.Add("second " + n + s));
            ev.AddListener(first);
            // first is added twice with second between the two; during (1,"a") it removes itself
            // and still runs only once, second runs after it, and (2,"b") reaches only second.
            ev.Invoke(1, "a");
            ev.Invoke(2, "b");
            Assert.Equal(new[] { "first 1a", "second 1a", "second 2b" }, log);
        }

        private class FastListener : IGameFastEventlistener
        {
            public List<string> m_log = new List<string>();

            /// <summary>
            /// The three numbers are concatenated as text, so (1, 2, 3) logs "123", not 6.
            /// </summary>
            public void OnFastEvent(uint dwEventID, object pContext, uint dwNum1, uint dwNum2, uint dwNum3)
            {
                m_log.Add(dwEventID + " " + pContext + " " + dwNum1 + dwNum2 + dwNum3);
            }
        }

        [Fact]
        public void FastEventReachesTheSetListener()
        {
            TestEnv.Init();
            FastListener lua = new FastListener();
            GameFastEvent.Instance.Set(GameFastEvent.EMEventListener.Lua, lua);
            GameFastEvent.Instance.FireFastEvent(7, "ctx", 1, 2, 3);
            // With the slot cleared, event 8 reaches no listener, and the shared singleton is left
            // empty for other tests.
            GameFastEvent.Instance.Set(GameFastEvent.EMEventListener.Lua, null);
            GameFastEvent.Instance.FireFastEvent(8);
            Assert.Equal(new[] { "7 ctx 123" }, lua.m_log);
        }
    }
}
