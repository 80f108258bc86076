/*
 * Byte-range arithmetic for the download engine. A range is a half-open span, and range_queue
 * keeps a sorted list of disjoint, non-adjacent spans that can be merged, subtracted and
 * intersected. The task keeps its completed and undownloaded ranges as queues, and each pipe
 * shrinks its wait queue as bytes arrive.
 */
using System;
using System.Collections.Generic;

namespace calrivio.DownloadEngine
{
    /// <summary>
    /// 一段字节区间 [pos, pos + len)
    /// </summary>
    public struct range
    {
        public ulong pos;
        public ulong len;

        public range( ulong pos, ulong len )
        {
            this.pos = pos;
            this.len = len;
        }

        /// <summary>
        /// 区间的终点（不含），超出ulong时取ulong.MaxValue
        /// </summary>
        public ulong end()
        {
            // Clamps rather than wrapping. The unknown-size span range(0, ulong.MaxValue) ends at
            // ulong.MaxValue, and so does range(10, ulong.MaxValue).
            return len > ulong.MaxValue - pos ? ulong.MaxValue : pos + len;
        }
    }

    /// <summary>
    /// 字节区间的集合。内部的区间按起点排序，互不相交也不相邻
    /// </summary>
    public class range_queue
    {
        private List<range> m_Ranges;

        public range_queue()
        {
            m_Ranges = new List<range>();
        }

        /// <summary>
        /// Copies the span list, so later changes to either queue leave the other unchanged.
        /// </summary>
        public range_queue( range_queue other )
        {
            m_Ranges = new List<range>( other.m_Ranges );
        }

        /// <summary>
        /// 并入一个区间，与它相交或相邻的区间合成一个
        /// </summary>
        public void Add( range r )
        {
            if( r.len == 0 )
            {
                return;
            }

            ulong start = r.pos;
            ulong end = r.end();
            int i = 0;
            // Skips spans that end strictly before start; a span ending exactly at start is
            // adjacent and falls into the merge loop below.
            while( i < m_Ranges.Count && m_Ranges[i].end() < start )
            {
                ++i;
            }

            // Absorbs every span that overlaps or touches the new one. Example: with [0,10) and
            // [20,30) held, adding [10,20) removes both and inserts [0,30) at the position they
            // occupied.
            while( i < m_Ranges.Count && m_Ranges[i].pos <= end )
            {
                start = Math.Min( start, m_Ranges[i].pos );
                end = Math.Max( end, m_Ranges[i].end() );
                m_Ranges.RemoveAt( i );
            }

            m_Ranges.Insert( i, new range( start, end - start ) );
        }

        public void Add( range_queue queue )
        {
            // ToArray snapshots the spans first, so adding a queue to itself does not enumerate a
            // list that is being modified.
            foreach( range r in queue.m_Ranges.ToArray() )
            {
                Add( r );
            }
        }

        /// <summary>
        /// 去掉一个区间
        /// </summary>
        public void Subtract( range r )
        {
            if( r.len == 0 )
            {
                return;
            }

            ulong start = r.pos;
            ulong end = r.end();
            int i = 0;
            while( i < m_Ranges.Count )
            {
                range cur = m_Ranges[i];
                if( cur.end() <= start )
                {
                    ++i;
                    continue;
                }

                if( cur.pos >= end )
                {
                    break;
                }

                // An overlapping span is replaced by its parts outside [start, end): a left piece,
                // a right piece, both, or neither. Example: subtracting [5,8) from [0,10) leaves
                // [0,5) and [8,10).
                m_Ranges.RemoveAt( i );
                if( cur.pos < start )
                {
                    m_Ranges.Insert( i, new range( cur.pos, start - cur.pos ) );
                    ++i;
                }

                if( cur.end() > end )
                {
                    m_Ranges.Insert( i, new range( end, cur.end() - end ) );
                    ++i;
                }
            }
        }

        public void Subtract( range_queue queue )
        {
            foreach( range r in queue.m_Ranges.ToArray() )
            {
                Subtract( r );
            }
        }

        /// <summary>
        /// 只留下与queue共有的部分
        /// </summary>
        public void same( range_queue queue )
        {
            List<range> result = new List<range>();
            int i = 0;
            int j = 0;
            // Two-pointer walk over both sorted lists. Each step records the overlap of the
            // current pair, then advances the span that ends first, because it cannot overlap
            // anything later. Example: [0,10) with [5,15) gives [5,10).
            while( i < m_Ranges.Count && j < queue.m_Ranges.Count )
            {
                range a = m_Ranges[i];
                range b = queue.m_Ranges[j];
                ulong start = Math.Max( a.pos, b.pos );
                ulong end = Math.Min( a.end(), b.end() );
                if( start < end )
                {
                    result.Add( new range( start, end - start ) );
                }

                if( a.end() < b.end() )
                {
                    ++i;
                }
                else
                {
                    ++j;
                }
            }

            m_Ranges = result;
        }

        /// <summary>
        /// 把本集合与区间r共有的部分写到outResult（先清空它）
        /// </summary>
        public void same_to( range r, range_queue outResult )
        {
            // Results are appended directly rather than through Add. Clipping sorted, disjoint
            // spans keeps them sorted and disjoint.
            outResult.clear();
            ulong rEnd = r.end();
            for( int i = 0; i < m_Ranges.Count; ++i )
            {
                ulong start = Math.Max( m_Ranges[i].pos, r.pos );
                ulong end = Math.Min( m_Ranges[i].end(), rEnd );
                if( start < end )
                {
                    outResult.m_Ranges.Add( new range( start, end - start ) );
                }
            }
        }

        /// <summary>
        /// 所有区间的总长度
        /// </summary>
        public ulong all_range_length()
        {
            ulong length = 0;
            for( int i = 0; i < m_Ranges.Count; ++i )
            {
                length += m_Ranges[i].len;
            }

            return length;
        }

        public void clear()
        {
            m_Ranges.Clear();
        }
    }
}
