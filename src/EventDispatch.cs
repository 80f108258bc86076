/*
 * Routes events to handler lists keyed by an event ID and an optional sub ID, packed into one
 * 64-bit key. Listeners registered for an event without a sub ID also hear every sub-ID firing of
 * that event, after the listeners registered for that exact sub ID.
 */
using System;
using System.Collections.Generic;

namespace calrivio
{
    /// <summary>The base arguments class associated with an event. This class is extended to add additional arguments.</summary>
    public class ZEventArgs {}

    /// <summary>Dispatcher that dispatches events to an EventHandler</summary>
    public class EventDispatch<TEventArgs> where TEventArgs : ZEventArgs
    {
        public class ZEventHandler : MyEvent<TEventArgs> {}

        private Dictionary<ulong, ZEventHandler> mHandlers;

        ///<summary>Initialize an EventDispatcher</summary>
        public EventDispatch() { mHandlers = new Dictionary<ulong, ZEventHandler>(); }

        /// <summary>Register an event handler.</summary>
        public void RegEventHandler(uint eventID, MyEvent<TEventArgs>.EventFunc hander, uint? subID = null)
        {
            var key = GenerateEventKey(eventID, subID);
            ZEventHandler handler;
            if (!mHandlers.TryGetValue(key, out handler))
            {
                handler = new ZEventHandler();
                mHandlers.Add(key, handler);
            }
            handler.RemoveListener(hander);
            handler.AddListener(hander);
        }

        /// <summary>Unregister an event handler.</summary>
        public void UnRegEventHandler(uint eventID, MyEvent<TEventArgs>.EventFunc hander, uint? subID = null)
        {
            var key = GenerateEventKey(eventID, subID);
            ZEventHandler handler;
            if (mHandlers.TryGetValue(key, out handler))
            {
                handler.RemoveListener(hander);
            }
        }

        public void GenerateEvent(uint eventID, TEventArgs args = null, uint? subID = null)
        {
            var key = GenerateEventKey(eventID, subID);
            ZEventHandler handler;
            if (mHandlers.TryGetValue(key, out handler))
            {
                if (handler != null)
                {
                    handler.Invoke(args);
                }
            }

            // With a sub ID, the event also goes to the handler under the bare event ID. Without
            // one, only that bare handler runs.
            if (subID != null)
            {
                key = GenerateEventKey(eventID, null);
                if (mHandlers.TryGetValue(key, out handler))
                {
                    if (handler != null)
                    {
                        handler.Invoke(args);
                    }
                }
            }
        }

        /// <summary>Unregister all event handlers of an event. </summary>
        public void ClearEventListeners(uint eventID, uint? subID = null)
        {
            var key = GenerateEventKey(eventID, subID);
            // Removes only the entry for this exact key. Clearing with a sub ID leaves the bare
            // event's handler in place, and clearing without one leaves the sub-ID handlers.
            mHandlers.Remove(key);
        }

        /// <summary>Unregister all event handlers. </summary>
        public void ClearAllEventHandler() { mHandlers.Clear(); }

        private ulong GenerateEventKey(uint eventID, uint? subID)
        {
            if (eventID == 0)
            {
                // An event ID of zero is only logged; the key is still built and used.
                TRACE.ErrorLn("EventID cann't be zero.");
            }
            // The event ID fills the high 32 bits and the sub ID the low 32, so event 3 with sub 5
            // gives 0x0000000300000005. No sub ID leaves the low bits zero, so it shares a key
            // with sub ID 0.
            var key = ((ulong) eventID) << 32;
            if (subID != null)
            {
                key |= (ulong) subID;
            }
            return key;
        }
    }
}
