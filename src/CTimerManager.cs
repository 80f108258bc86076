/*
 * Keeps a list of repeating or counted timers and, each time Dispatch is polled, calls OnTimer on
 * the handler of every due timer with that timer's record. AddTimer appends an entry stamped with
 * the current tick. RemoveTimer only sets needRemove, and Dispatch takes flagged entries out of
 * the list on a later pass, so a removal made from inside OnTimer does not shrink the list under
 * Dispatch's loop. A timer is identified by the pair of handler and timerId. Create should run
 * before the first Dispatch so the 10 ms throttle starts from a real tick.
 */
using System;
using System.Collections.Generic;

namespace calrivio
{
    public class TimerInfo
    {
        public int timerId;		/// 计时器id
        public int interval;	/// 时间间隔(毫秒)
        /// <summary>
        /// Dispatch decrements this after each fire, and the entry is flagged for removal when it
        /// reaches zero.
        /// </summary>
        public int remainCount; /// 剩余执行次数(-1为永远执行)
    }

    /// <summary>
    /// 计时器管理类
    /// </summary>
    public class CTimerManager : ITimerManager
    {
        /// <summary>
        /// Holds the bookkeeping that callers never see; OnTimer receives the entry typed as the
        /// public TimerInfo.
        /// </summary>
        private class InterTimerInfo : TimerInfo
        {
            public ITimerHandler handler;		/// 计时器handler		
            /// <summary>
            /// Tick of the last fire, or of the add; the next fire is due once interval
            /// milliseconds have passed since it.
            /// </summary>
            public int lastCheckTick;			/// 上次检测时间tick
            public bool needRemove;				/// 是否需要被清理掉
            public string desc;					/// 计时器描述

            /// <summary>
            /// Dispatch calls this only after the entry is out of the list, so a TimerInfo
            /// reference still kept by a handler reads zeros afterwards.
            /// </summary>
            public void Clean()
            {
                timerId = 0;
                interval = 0;
                remainCount = 0;
                handler = null;
                lastCheckTick = 0;
                needRemove = false;
                desc = string.Empty;
            }
        };
        private List<InterTimerInfo> mList = null;
        private int mLastUpdateTick = 0;
        /// <summary>
        /// Incremented on each successful add and decremented when RemoveTimer flags an entry;
        /// PrintTimerInfo is the only reader.
        /// </summary>
        private uint m_dwTimerCount = 0;

        public CTimerManager()
        {
            mList = new List<InterTimerInfo>(32);
        }

		/// <summary>
		/// 初始化
		/// </summary>
		public Boolean Create()
		{
			mLastUpdateTick = Api.GetTickCount();
			return true;
		}
		/// <summary>
		/// 释放
		/// </summary>
		public void Release()
		{
			if (mList != null)
				mList.Clear();
		}
		/// <summary>
		/// 添加一个定时器
		/// </summary>
		public void AddTimer(ITimerHandler handler, int timerId, int interval, String desc)
		{
			AddTimer(handler, timerId, interval, -1, desc);
		}
		/// <summary>
		/// 添加一个定时器
		/// </summary>
		public Boolean AddTimer(ITimerHandler handler, int timerId, int interval, int callCount, String desc)
		{
			// Rejects a null handler, a non-positive interval, a callCount of zero and any count
			// below -1; for example, callCount 3 fires three times and -1 never runs out.
			if (handler == null || interval <= 0 || callCount == 0)
				return false;
			if (callCount < -1)
				return false;

            // A live entry with the same pair blocks the add. An entry already flagged does not,
            // so re-adding right after RemoveTimer succeeds even before Dispatch has purged the
            // old entry.
            for (int index = 0; index < mList.Count; ++index)
            {
                InterTimerInfo timerInfo = mList[index];
                if (!timerInfo.needRemove && timerInfo.handler == handler && timerInfo.timerId == timerId)
                {
                    TRACE.WarningLn("重复添加相同的定时器 id=" + timerId + ",interval=" + interval +",desc="+desc);
                    return false;
                } 
            }

			InterTimerInfo pInfo = new InterTimerInfo();

			pInfo.timerId = timerId;
			pInfo.handler = handler;
			pInfo.interval = interval;
			pInfo.remainCount = callCount;
			// Stamping the current tick makes the first fire come one interval after the add, not
			// on the next Dispatch.
			pInfo.lastCheckTick = Api.GetTickCount();
			pInfo.needRemove = false;
			pInfo.desc = desc;

			mList.Add(pInfo);
            m_dwTimerCount++;

			return true;
		}

		/// <summary>
		/// 删除定时器
		/// </summary>
		public void RemoveTimer(ITimerHandler handler, int timerId)
		{
            if (null == handler)
            {
                return;
            }

                // Only the first live match is flagged, and the list itself is left as it is, so a
                // call from inside OnTimer does not disturb Dispatch's indexed loop.
                foreach (InterTimerInfo pInfo in mList)
                {
                    if (!pInfo.needRemove && pInfo.timerId == timerId && pInfo.handler == handler)
                    {
                        pInfo.needRemove = true;
                        m_dwTimerCount--;
                        break;
                    }
                }          
            
		}
		/// <summary>
		/// 删除handler下的所有的定时器
		/// </summary>
		public void RemoveTimer(ITimerHandler handler)
		{
            if (null == handler)
            {
                return;
            }

                // Flags every live entry of this handler, whatever its timerId.
                foreach (InterTimerInfo pInfo in mList)
                {
                    if (!pInfo.needRemove && pInfo.handler == handler)
                    {
                        pInfo.needRemove = true;
                        m_dwTimerCount--;
                    }
                }
            
		}
        public void PrintTimerInfo()
        {            
            // Writes at error level and also lists entries that are flagged but not yet purged,
            // shown by deleteFlag.
            TRACE.ErrorLn("-------------------------------------- timerCount=" + m_dwTimerCount);
            int timerIndex = 1;
            for (int index = 0; index < mList.Count; ++index)
            {
                TRACE.ErrorLn(timerIndex + ":timerid=" + mList[index].timerId + ",desc=" + mList[index].desc + ",interval=" + mList[index].interval + ",deleteFlag=" + mList[index].needRemove);
                timerIndex++;
            }            
            TRACE.ErrorLn("--------------------------------------");
        }
		/// <summary>
		/// 分发
		/// </summary>
		public void Dispatch(uint dwTimeOut = 0)
		{
			// Ticks are compared by int subtraction. For example, with mLastUpdateTick at 5000, a
			// call at 5007 returns at once and a call at 5012 runs the pass.
			int currTick = Api.GetTickCount();
			//10毫秒之内不用重复检测
			if (currTick - mLastUpdateTick < 10)
				return;

			mLastUpdateTick = currTick;
            int nIndex = 0;
            // nCount is cached, so entries that OnTimer appends during this pass are not visited
            // unless a later removal refreshes the count from mList.Count.
            int nCount = mList.Count;
            while (nIndex < nCount)
            {
                InterTimerInfo pInfo = mList[nIndex];

                if (pInfo.needRemove)
                {
                    // nIndex is not advanced after RemoveAt, because the next entry has shifted
                    // into this slot.
                    mList.RemoveAt(nIndex);
                    pInfo.Clean();
                    nCount = mList.Count;

                    continue;
                }

                // Example: interval 100, lastCheckTick 1000 and currTick 1105 fire the timer and
                // reset lastCheckTick to 1105, so the next fire needs currTick 1205; lateness is
                // not carried over.
                if (currTick - pInfo.lastCheckTick >= pInfo.interval)
                {
                    // The handler runs before lastCheckTick and remainCount are updated, so it
                    // sees the values from before this fire.
                    pInfo.handler.OnTimer(pInfo);
                    pInfo.lastCheckTick = currTick;

                    // A count of 1 drops to 0 here and flags the entry, which a later Dispatch
                    // pass removes; -1 skips the countdown.
                    if (pInfo.remainCount != -1)
                    {
                        pInfo.remainCount--;
                        if (pInfo.remainCount <= 0)
                        {
                            pInfo.needRemove = true;
                        }
                    }
                }

                nIndex++;
            }            
		}		
    }
}
