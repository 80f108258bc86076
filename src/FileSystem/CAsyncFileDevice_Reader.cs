using System;
using System.IO;
using System.Threading.Tasks;

using calrivio.Common;

namespace calrivio.FileSystem
{
    public class CAsyncFileDevice_Reader : IAsyncIoOperation_Reader
    {
        public CAsyncFileDevice_Reader(IAsyncIoDevice device)
        {
            m_pDevice = device;
        }

        public bool Read(IAsyncIoResult pResult, IAsyncIoHandler handler)
        {
            CAsyncFileResult result = (CAsyncFileResult)pResult;
            CAsyncIoBuffer buff = result.GetBufferList()[0];

            FileStream fs = (FileStream)m_pDevice.GetHandle();

            // The read lands at the continue offset inside the buffer and fills the rest of it,
            // from the result's file offset; the FileStream's own position is not used.
            TaskToAsyncResult.Begin(RandomAccess.ReadAsync(fs.SafeFileHandle,
                new Memory<byte>(buff.buf, result.GetContinueReadOffset(), buff.len - result.GetContinueReadOffset()),
                (long)result.GetOffsetBytes()).AsTask(), AsyncReadCallback, result);

            return true;
        }

        public void AsyncReadCallback(IAsyncResult ar)
        {
            CAsyncFileResult result = (CAsyncFileResult)ar.AsyncState;

            try
            {
                int bytes = TaskToAsyncResult.End<int>(ar);
                result.SetTransferredBytes(bytes);
                // Nothing more to read before the buffer is full: the file ends too early.
                if (bytes == 0)
                {
                    result.SetErrorCode(ERROR_HANDLE_EOF);
                }
            }
            catch (Exception e)
            {
                Help_Update.WarningLn("read data failed! error " + e.Message);
                result.SetErrorCode(ERROR_READ_FAULT);
            }

            result.GetHandler().HandleIoComplete(result);
        }

        private const UInt32 ERROR_HANDLE_EOF = 38;
        private const UInt32 ERROR_READ_FAULT = 30;

        private IAsyncIoDevice m_pDevice;
    };
}
