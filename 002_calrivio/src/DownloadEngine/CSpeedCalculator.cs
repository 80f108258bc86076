using System;

namespace calrivio.DownloadEngine
{
    public class CSpeedCalculator
    {
        /// <summary>
        /// The unit argument defaults to 1 when omitted.
        /// </summary>
        public CSpeedCalculator(uint cycle,uint unit = 1)
        {

        }

        public CSpeedCalculator(ref CSpeedCalculator calculator)
        {

        }

        ~CSpeedCalculator()
        {

        }

        public void Update(uint tickcount)
        {

        }

        public void Clean(uint start_index, uint end_index)
        {

        }

        public void AddBytes(uint bytes)
        {

        }

        /// <summary>
        /// Always returns 0, whatever bytes were added or ticks updated, so callers get no measured
        /// rate from this class.
        /// </summary>
        public UInt64 SpeedValue()
        {
            return 0;
        }

        public void Clear()
        {

        }

        private object m_SamplesPtr;
        private uint m_StartIndex;
        private uint m_EndIndex;
        private uint m_Cycle;
        private uint m_Unit;
    }
}
