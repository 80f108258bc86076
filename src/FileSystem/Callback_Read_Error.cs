///-------------------------------------------------------------------------------------------------
// file:	FileSystem\FileSystem.CallbackObject\Callback_Read_Error.cs
//
// summary:	Implements the callback read error class
///-------------------------------------------------------------------------------------------------

namespace calrivio.FileSystem
{
    /// <summary>
    /// Carries one failed read to the file's event handler. It holds the error code in place of a
    /// buffer, and Run calls HandleReadFailed.
    /// </summary>
    class Callback_Read_Error : CallbackObject, IRunning
    {
        private object m_hHandle;
        private uint m_dwErrorCode;
        private int m_dwDataLen;
        private object m_dwUserData;
        private ulong m_Position;

        /// <summary>
        /// Unlike the read callback, the error code comes before the position here.
        /// </summary>
        public Callback_Read_Error(object file, uint dwErrorCode,ulong pos, int dwDataLen, object dwUserData)
        {
            m_hHandle = file;
            m_dwErrorCode = dwErrorCode;
            m_dwDataLen = dwDataLen;
            m_dwUserData = dwUserData;
            m_Position = pos;
        }

        public void Run()
        {
            // The direct cast requires m_hHandle to be a CAsyncFileWrapper or null. A null handle,
            // or a wrapper with no event handler, skips the report.
            var cAsyncFileWrapper = (CAsyncFileWrapper)m_hHandle;
            if (cAsyncFileWrapper != null && cAsyncFileWrapper.GetEventHandler() != null)
            {
                cAsyncFileWrapper.GetEventHandler().HandleReadFailed(cAsyncFileWrapper, m_dwErrorCode, m_Position, m_dwDataLen,
                    m_dwUserData);
            }
        }

        /// <summary>
        /// Resetting the fields drops the file and user data references. A later Run finds a null
        /// handle and does nothing.
        /// </summary>
        public void Release()
        {
            m_hHandle = null;
            m_dwErrorCode = 0;
            m_dwDataLen = 0;
            m_dwUserData = null;
            m_Position = 0;
        }
    }
}
