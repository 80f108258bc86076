/*
 * Adds what a file operation needs to the shared I/O result: the file offset to transfer at, a
 * user object handed back in callbacks, and a count of bytes already in the buffer so that a short
 * read can resume.
 */
using System;

namespace calrivio.FileSystem
{
    public class CAsyncFileResult : CAsyncIoResultImp
    {
        public CAsyncFileResult()
        {

        }

        public CAsyncFileResult(EMAsyncIoType opType, IAsyncIoHandler handler)
            : base(opType, handler)
        {
        }


        #region 数据设置

        /// <summary>
        /// File offset where the next read or write of this result starts.
        /// </summary>
        public UInt64 GetOffsetBytes()
        {
            return m_Offset;
        }

        //字节偏移
        public void SetOffsetBytes(UInt64 offset)
        {
            m_Offset = offset;
        }

        public void SetUserData(object userData)
        {
            m_objUserData = userData;
        }

        public object GetUserData()
        {
            return m_objUserData;
        }

        /// <summary>
        /// An offset equal to the buffer length is accepted and means the buffer is full. A larger
        /// offset, or a result with no buffer, is refused and keeps the stored value.
        /// </summary>
        public bool SetContinueReadOffset(int offset)
        {
            if (GetBufferList() == null ||
                GetBufferList()[0].len < offset)
            {
                return false;
            }

            m_dwContinueReadOffset = offset;

            return true;
        }

        //获取的偏移位置（断开状态转换）
        public int GetContinueReadOffset()
        {
            return m_dwContinueReadOffset;
        }

        #endregion

        public override void Release()
        {
            base.Release();
        }

        #region 数据成员

        int m_dwContinueReadOffset;
        object m_objUserData;
        UInt64 m_Offset;

        #endregion
    }
}
