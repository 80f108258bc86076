using System;

namespace calrivio.DownloadEngine
{
    /// <summary>
    /// Speed over a sliding window of cycle samples, each covering unit milliseconds of the tick
    /// count: sample i holds the bytes added while tickcount / unit was i.
    /// </summary>
    public class CSpeedCalculator
    {
        /// <summary>
        /// The unit argument defaults to 1 when omitted.
        /// </summary>
        public CSpeedCalculator(uint cycle,uint unit = 1)
        {
            m_Cycle = Math.Max(cycle, 1);
            m_Unit = Math.Max(unit, 1);
            m_SamplesPtr = new uint[m_Cycle];
            Clear();
        }

        public CSpeedCalculator(ref CSpeedCalculator calculator)
        {
            m_Cycle = calculator.m_Cycle;
            m_Unit = calculator.m_Unit;
            m_SamplesPtr = ((uint[])calculator.m_SamplesPtr).Clone();
            m_StartIndex = calculator.m_StartIndex;
            m_EndIndex = calculator.m_EndIndex;
            m_bStarted = calculator.m_bStarted;
        }

        ~CSpeedCalculator()
        {

        }

        /// <summary>
        /// Moves the window to the sample of tickcount; the samples it passes over start empty.
        /// </summary>
        public void Update(uint tickcount)
        {
            uint index = tickcount / m_Unit;
            if (!m_bStarted || index < m_EndIndex)
            {
                Clear();
                m_StartIndex = index;
                m_EndIndex = index;
                m_bStarted = true;
                return;
            }

            if (index == m_EndIndex)
            {
                return;
            }

            Clean(m_EndIndex + 1, index);
            m_EndIndex = index;
            if (m_EndIndex - m_StartIndex >= m_Cycle)
            {
                m_StartIndex = m_EndIndex - m_Cycle + 1;
            }
        }

        /// <summary>
        /// Empties the samples start_index..end_index (both included).
        /// </summary>
        public void Clean(uint start_index, uint end_index)
        {
            uint[] samples = (uint[])m_SamplesPtr;
            if (end_index - start_index >= m_Cycle)
            {
                Array.Clear(samples, 0, samples.Length);
                return;
            }

            for (uint i = start_index; i != end_index + 1; ++i)
            {
                samples[i % m_Cycle] = 0;
            }
        }

        /// <summary>
        /// Counts the bytes in the current sample.
        /// </summary>
        public void AddBytes(uint bytes)
        {
            uint[] samples = (uint[])m_SamplesPtr;
            samples[m_EndIndex % m_Cycle] += bytes;
        }

        /// <summary>
        /// Bytes per second over the samples of the window.
        /// </summary>
        public UInt64 SpeedValue()
        {
            if (!m_bStarted)
            {
                return 0;
            }

            uint[] samples = (uint[])m_SamplesPtr;
            UInt64 bytes = 0;
            for (uint i = m_StartIndex; i != m_EndIndex + 1; ++i)
            {
                bytes += samples[i % m_Cycle];
            }

            UInt64 ms = (UInt64)(m_EndIndex - m_StartIndex + 1) * m_Unit;
            return bytes * 1000 / ms;
        }

        public void Clear()
        {
            Array.Clear((uint[])m_SamplesPtr, 0, (int)m_Cycle);
            m_StartIndex = 0;
            m_EndIndex = 0;
            m_bStarted = false;
        }

        private object m_SamplesPtr;
        private uint m_StartIndex;
        private uint m_EndIndex;
        private uint m_Cycle;
        private uint m_Unit;
        private bool m_bStarted;
    }
}
