/*
 * A producer–consumer queue built from two lists. Add appends to the front list under CMutex,
 * while Get drains the back list without the lock and swaps the lists under the same mutex once
 * the back list is empty. m_nCount holds the total across both lists through interlocked updates,
 * and Count and Get read it without locking.
 */
using System.Collections.Generic;
using System.Threading;

namespace calrivio.FileSystem
{
    /// <summary>
    /// 生产者、消费者队列
    /// </summary>
    public class CSwappingList<T> // 互斥队列
    {
        public CSwappingList()
        {
            m_frontList = new List<T>();
            m_backList = new List<T>();
            m_frontMutex = new CMutex();
            m_nCount = 0;
        }
        ~CSwappingList()
        {
            if (m_frontList != null)
            {
                m_frontList.Clear();
            }
            if (m_backList != null)
            {
                m_backList.Clear();
            }
        }
		/// <summary>
		/// 生产者,添加
		/// </summary>
		/// <param name="obj"></param>
		/// <returns>队列成员</returns>
        public int Add(T obj)
        {
            Interlocked.Increment(ref m_nCount);
            m_frontMutex.Lock();
            m_frontList.Add(obj);
            m_frontMutex.Unlock();
            // Returns the front list's size, read after the lock is released, rather than the
            // total in m_nCount.
            return m_frontList.Count;
        }

		/// <summary>
		/// 消费者,获取
		/// </summary>
		/// <param name="obj"></param>
		/// <returns>没有获取到返回false</returns>
        public bool Get(out T obj)
        {
            // m_nCount rises before the item reaches the list, so Get can see a positive count
            // while both lists are still empty; the second Count check below then returns false.
            if (m_nCount <= 0)
            {
                obj = default(T);
                return false;
            }

            // Warns at most once per 10000 ticks while more than 1000 items wait. s_last_trace is
            // static, so the limit is shared by all queues of the same T.
            if (m_nCount > 1000 && Api.GetTickCount() - s_last_trace > 10000)
            {
                s_last_trace = Api.GetTickCount();
                calrivio.Common.Help_Update.WarningLn("The queues that packet blocking" + m_nCount.ToString());
            }

            if (m_backList == null)
            {
                TRACE.ErrorLn("CSwappingList Get:m_backList==null");
                obj = default(T);
                return false;
            }

            // Calls to Get must not overlap, because m_backList is read and shrunk here outside
            // the lock; only Swap takes the lock.
            if (m_backList.Count <= 0)
            {
                Swap();
            }

            if (m_backList.Count <= 0)
            {
                obj = default(T);
                return false;
            }

            try
            {
                Interlocked.Decrement(ref m_nCount);
            }
            catch(System.Exception e)
            {
                TRACE.ErrorLn("CSwappingList Get:"+e.Message);
            }

            obj = m_backList[0];
            try
            {
                m_backList.RemoveAt(0);
            }
            catch (System.Exception e)
            {
                TRACE.ErrorLn("CSwappingList RemoveAt:"+e.Message);
                obj = default(T);
                return false;
            }

            return true;
        }

		/// <summary>
		/// 队列大小
		/// </summary>
        public int Count()
        {
            return m_nCount;
        }

		/// <summary>
		/// 清除队列
		/// </summary>
        public void Clear()
        {
            m_backList.Clear();
            m_frontList.Clear();
            m_nCount = 0;
        }

        /// <summary>
        /// Producers touch m_frontList only under the lock, so swapping the references under that
        /// lock hands everything added so far to the consumer.
        /// </summary>
        private void Swap()
        {
            m_frontMutex.Lock();
            List<T> temp = m_backList;
            m_backList = m_frontList;
            m_frontList = temp;
            m_frontMutex.Unlock();
        }

        private List<T> m_frontList;
        private List<T> m_backList;
        private CMutex m_frontMutex;// 添加前端队列时的互斥锁
        private int m_nCount;// 队列实际大小
        static int s_last_trace;
    }

    /// <summary>
    /// 互斥锁 (不可重入; Unlock 可在另一线程, 协程跨帧持有也可)
    /// </summary>
    public class CMutex
    {
        /// <summary>
        /// With a maximum count of 1, an Unlock without a matching Lock throws
        /// SemaphoreFullException.
        /// </summary>
        private SemaphoreSlim m_sem = new SemaphoreSlim(1, 1);
        public CMutex()
        {
        }
        ~CMutex()
        {
        }
        public void Lock()
        {
            m_sem.Wait();
        }
        public void Unlock()
        {
            m_sem.Release();
        }
    }
}
