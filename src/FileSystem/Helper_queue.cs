/*
 * Provides a linked-list FIFO that hands items from one thread to another without locks. A variant
 * adds spin flags so that several producers, or several consumers, can share one queue. push
 * touches only the tail and pop only the head, with a dummy head node between them. count is the
 * difference of two counters that only grow.
 */
using System;
using System.Collections.Generic;
using calrivio.Common;

namespace calrivio.FileSystem
{
    class producer_consumer_queue<T>
    {


        public class NODE
        {
            public T data;
            public NODE next;
        };
        /// <summary>
        /// m_pHead always points at a dummy node, and the first real item is m_pHead.next. pop
        /// makes the popped node the new dummy, so that item stays referenced by the node until the
        /// next pop.
        /// </summary>
        NODE m_pHead;
        NODE m_pTail;
        volatile UInt32 m_nPushCount;
        volatile UInt32 m_nPopCount;
        /// <summary>
        /// Shared by all queues of the same T; it spaces backlog messages at least 10000 ticks
        /// apart.
        /// </summary>
        static UInt32 s_dwTick;


        public producer_consumer_queue()
        {
            m_nPushCount = 0;
            m_nPopCount = 0;
            m_pHead = new NODE();
            m_pHead.next = null;
            m_pTail = m_pHead;
        }

        ~producer_consumer_queue()
        {
            T val = default(T);
            while (pop(ref val))
            {

            }
            if (m_pHead != null)
            {
                m_pHead = null;
                m_pTail = null;
            }
        }
        /** 加入节点.
         *
         *  @param data 要加入的节点数据
         */
        public void push(T data)
        {
            NODE node = new NODE();

            node.data = data;
            node.next = null;

            m_pTail.next = node;
            m_pTail = node;
            m_nPushCount++;

            // A backlog above 2048 items logs a warning, or an error above 10000, at most once per
            // 10000 ticks. Example: 12000 pending items log an error, while 3000 log a warning.
            if (m_nPushCount - m_nPopCount > 2048 && Api.GetTickCount() - s_dwTick > 10000)
            {
                s_dwTick = (UInt32)Api.GetTickCount();
                UInt32 nTotalCount = m_nPushCount - m_nPopCount;
                if (nTotalCount > 10000)
                {
                    Help_Update.ErrorLn("Queue busying, count=" + nTotalCount.ToString() + " type=" + typeof(T).Name);
                }
                else
                {
                    Help_Update.WarningLn("Queue busying, count=" + nTotalCount.ToString() + " type=" + typeof(T).Name);
                }

            }
        }

        public bool pop(ref T data)
        {
            if (m_pHead.next != null)
            {
                m_nPopCount++;

                m_pHead = m_pHead.next;

                data = m_pHead.data;
                return true;
            }
            return false;
        }
        public UInt32 count()
        {
            // Unsigned subtraction stays correct after either counter wraps, as long as fewer than
            // 2^32 items are pending.
            return m_nPushCount - m_nPopCount;
        }

        public Boolean setName(String pstrName)
        {
            return false;
        }

        public String getName()
        {
            return "";
        }
    }

    class producer_consumer_queue_ex<T> : producer_consumer_queue<T>
    {
        /// <summary>
        /// Spin flags, 0 when free and 1 when held. m_nWriteBlock serializes producers and
        /// m_nReadBlock serializes consumers, so one producer and one consumer can still work at
        /// the same time.
        /// </summary>
        int m_nReadBlock;
        int m_nWriteBlock;
        public producer_consumer_queue_ex()
        {
            m_nReadBlock = 0;
            m_nWriteBlock = 0;
        }

        public bool push_ex(T data)
        {
            if (acquire_write_permission())
            {
                try
                {
                    push(data);
                }
                finally
                {
                    release_write_permission();
                }
                return true;
            }
            else
            {
                return false;
            }
        }

        public bool pop_ex(ref T data)
        {
            // An empty queue returns false without taking the read flag.
            if (count() == 0)
            {
                return false;
            }
            if (acquire_read_permission())
            {
                bool ret = pop(ref data);

                release_read_permission();
                return ret;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Sets the flag from 0 to 1 atomically, sleeping 1 ms between tries; it waits until it
        /// succeeds, so it always returns true.
        /// </summary>
        public bool acquire_read_permission()
        {
            while (System.Threading.Interlocked.CompareExchange(ref m_nReadBlock, 1, 0) != 0) System.Threading.Thread.Sleep(1);
            return true;

        }
        public void release_read_permission()
        {
            System.Threading.Volatile.Write(ref m_nReadBlock, 0);
        }
        public bool acquire_write_permission()
        {
            while (System.Threading.Interlocked.CompareExchange(ref m_nWriteBlock, 1, 0) != 0) System.Threading.Thread.Sleep(1);
            return true;

        }
        public void release_write_permission()
        {
            System.Threading.Volatile.Write(ref m_nWriteBlock, 0);
        }
    }
}
