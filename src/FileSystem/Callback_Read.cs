///-------------------------------------------------------------------------------------------------
// file:	FileSystem\FileSystem.CallbackObject\Callback_Read.cs
//
// summary:	Implements the callback read class
///-------------------------------------------------------------------------------------------------

namespace calrivio.FileSystem
{
    /// <summary>
    /// Carries one finished read to the file's event handler. Run passes on the position, buffer,
    /// length and user data, and Release drops them.
    /// </summary>
    public class Callback_Read : CallbackObject, IRunning
    {
        private object m_hHandle;
        private byte[] m_pData;
        private int m_dwDataLen;
        private object m_dwUserData;
        private ulong m_Position;

        /// <summary>
        /// file must be a CAsyncFileWrapper or null, because Run casts it directly.
        /// </summary>
        public Callback_Read(object file, ulong pos, byte[] pData, int dwDataLen, object dwUserData)
        {
            m_hHandle = file;
            m_pData = pData;
            m_dwDataLen = dwDataLen;
            m_dwUserData = dwUserData;
            m_Position = pos;
        }

        public void Run()
        {
            // A null handle casts to null, so the call is skipped, as it is when the wrapper has
            // no event handler.
            var cAsyncFileWrapper = (CAsyncFileWrapper)m_hHandle;
            if (cAsyncFileWrapper != null && cAsyncFileWrapper.GetEventHandler() != null)
            {
                cAsyncFileWrapper.GetEventHandler().HandleReadSuccess(cAsyncFileWrapper, m_Position, m_pData,
                    m_dwDataLen, m_dwUserData);
            }
        }

        /// <summary>
        /// Clearing the fields drops the references to the buffer and the user data. Any Run after
        /// this does nothing, because the handle is null.
        /// </summary>
        public void Release()
        {
            m_hHandle = null;
            m_pData = null;
            m_dwDataLen = 0;
            m_dwUserData = null;
            m_Position = 0;
        }
    }
}
