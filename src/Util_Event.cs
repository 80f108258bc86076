/*
 * Provides listener lists that can be changed while they are being invoked. EventBase stores
 * delegates without duplicates and calls them in order, walking the list with the field curIndex
 * rather than an enumerator. A listener may therefore remove itself or others during a call
 * without skipping or repeating anyone. The MyEvent classes differ only in arity: they hold
 * Invoke's arguments in fields for the length of the call and pass them through Call.
 */
using System;
using System.Collections.Generic;

namespace calrivio
{
    public abstract class EventBase<EventFunc>
    {
        /// <summary>
        /// True only while CallAll is running, so RemoveListener knows to adjust curIndex.
        /// </summary>
        private bool bCalling = false; 

        protected List<EventFunc> allFuncs = new List<EventFunc>();

        private int curIndex = 0;

        protected abstract void Call(EventFunc f);

        public void AddListener(EventFunc func)
        {
            // avoid duplicate listening   
            if (allFuncs.Contains(func))
                return;

            allFuncs.Add(func);
        }

        public void RemoveListener(EventFunc func)
        {
            if (bCalling)
            {
                int index = allFuncs.IndexOf(func);
                if (index != -1)
                {
                    allFuncs.RemoveAt(index);

                    // Example: with listeners A, B and C, while B runs curIndex is already 2. If B
                    // removes A, index 0 is below 2, so curIndex drops to 1 and C, now at index 1,
                    // is still called next.
                    if (index < curIndex)
                    {
                        curIndex--;
                    }
                }
            }
            else
            {
                if (!allFuncs.Contains(func))
                    return;

                allFuncs.Remove(func);
            }
        }

        public void RemoveAllListeners()
        {
            allFuncs.Clear();
        }

        protected void CallAll()
        {
            bCalling = true;   // set flag, indicating being start to call all functin   

            curIndex = 0;

            // Count is read on every pass, so a listener added during the call is appended and
            // also runs in this pass.
            while (curIndex < allFuncs.Count)
            {
                Call(allFuncs[curIndex++]);
            }

            bCalling = false;  // reset flag   
        }
    }

    public class MyEvent : EventBase<MyEvent.EventFunc>
    {
        public delegate void EventFunc();

        public void Invoke()
        {
            CallAll();
        }

        protected override void Call(EventFunc f)
        {
            f();
        }
    }

    public class MyEvent<T1> : EventBase<MyEvent<T1>.EventFunc>
    {
        public delegate void EventFunc(T1 arg1);

        T1 arg1;

        public void Invoke(T1 arg1)
        {
            this.arg1 = arg1;

            CallAll();

            // Resetting the stored argument afterwards keeps the event from holding a reference to
            // it between calls.
            this.arg1 = default(T1);
        }

        protected override void Call(EventFunc f)
        {
            f(arg1);
        }
    }

    public class MyEvent<T1, T2> : EventBase<MyEvent<T1, T2>.EventFunc>
    {
        public delegate void EventFunc(T1 arg1, T2 arg2);

        T1 arg1;
        T2 arg2;

        public void Invoke(T1 arg1, T2 arg2)
        {
            this.arg1 = arg1;
            this.arg2 = arg2;

            CallAll();

            this.arg1 = default(T1);
            this.arg2 = default(T2);
        }

        protected override void Call(EventFunc f)
        {
            f(arg1, arg2);
        }
    }

    public class MyEvent<T1, T2, T3> : EventBase<MyEvent<T1, T2, T3>.EventFunc>
    {
        public delegate void EventFunc(T1 arg1, T2 arg2, T3 arg3);

        T1 arg1;
        T2 arg2;
        T3 arg3;

        public void Invoke(T1 arg1, T2 arg2, T3 arg3)
        {
            this.arg1 = arg1;
            this.arg2 = arg2;
            this.arg3 = arg3;

            CallAll();

            this.arg1 = default(T1);
            this.arg2 = default(T2);
            this.arg3 = default(T3);

        }

        protected override void Call(EventFunc f)
        {
            f(arg1, arg2, arg3);
        }
    }
}
