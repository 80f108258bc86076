///-------------------------------------------------------------------------------------------------
// file:	FileSystem\FileSystem.CallbackObject\Callback_Write.cs
//
// summary:	Implements the callback write class
///-------------------------------------------------------------------------------------------------

namespace calrivio.FileSystem
{
    /// <summary>
    /// Carries one finished write to the file's event handler. Success and failure share this
    /// single class, and m_dwError tells them apart when Run is called.
    /// </summary>
    class Callback_Write : CallbackObject, IRunning
    {
        private object m_hHandle;
        /// <summary>
        /// 0 means the write succeeded, and any other value is passed to HandleWriteFailed as the
        /// error.
        /// </summary>
        private uint m_dwError;
        private int m_dwDataLen; 
        private object m_dwUserData;
        private ulong m_Position;

        public Callback_Write(object file, uint dwError, ulong pos, int dwDataLen, object dwUserData)
        {
            m_hHandle = file;
            m_dwError = dwError;
            m_dwDataLen = dwDataLen;
            m_dwUserData = dwUserData;
            m_Position = pos;
        }

        public void Run()
        {
            // The direct cast requires m_hHandle to be a CAsyncFileWrapper or null. Without a
            // wrapper or an event handler, neither outcome is reported.
            var cAsyncFileWrapper = (CAsyncFileWrapper)m_hHandle;
            if (cAsyncFileWrapper != null && cAsyncFileWrapper.GetEventHandler() != null)
            {
                // A success report carries no error code; only the failure call receives
                // m_dwError.
                if (m_dwError == 0)
                {
                    cAsyncFileWrapper.GetEventHandler().HandleWriteSuccess(cAsyncFileWrapper, m_Position, m_dwDataLen, m_dwUserData);
                }
                else
                {
                    cAsyncFileWrapper.GetEventHandler().HandleWriteFailed(cAsyncFileWrapper, m_dwError, m_Position, m_dwDataLen, 
                        m_dwUserData);
                }
            }
        }

        /// <summary>
        /// The error is reset to 0 along with the other fields. Because the handle becomes null, a
        /// later Run reports nothing, not even a spurious success.
        /// </summary>
        public void Release()
        {
            m_hHandle = null;
            m_dwError = 0;
            m_dwDataLen = 0;
            m_dwUserData = null;
            m_Position = 0;
        }
    }
}
