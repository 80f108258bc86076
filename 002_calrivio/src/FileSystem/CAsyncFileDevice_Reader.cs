using System;
using System.IO;

using calrivio.Common;

namespace calrivio.FileSystem
{
    public class CAsyncFileDevice_Reader : IAsyncIoOperation_Reader
    {
        public CAsyncFileDevice_Reader(IAsyncIoDevice device)
        {
            m_pDevice = device;
        }

        public bool Read(IAsyncIoResult nResult, IAsyncIoHandler handler)
        {
            CAsyncFileResult result = (CAsyncFileResult)nResult;
            CAsyncIoBuffer buff = result.GetBufferList()[0];

            FileStream fs = ((FileStream)m_pDevice.GetHandle());

            // The read lands at the continue offset inside the buffer but still asks for the full
            // buffer length. The FileStream's own position decides where in the file the data
            // comes from.
            IAsyncResult r = fs.BeginRead(buff.buf, result.GetContinueReadOffset(),
                buff.len, AsyncReadCallback, result);

            return true;
        }

        public void AsyncReadCallback(IAsyncResult ar)
        {
            CAsyncFileResult result = (CAsyncFileResult)ar.AsyncState;
            CAsyncIoBuffer buff = result.GetBufferList()[0];

            FileStream fs = ((FileStream)m_pDevice.GetHandle());

            if (!ar.IsCompleted)
            {
                Help_Update.WarningLn("read data failed! error ");

                // EndRead is called on both paths, so the async operation is always completed. Its
                // byte count is not stored on the result.
                fs.EndRead(ar);

                result.GetHandler().HandleIoComplete(result);
            }
            else
            {
                fs.EndRead(ar);

                result.GetHandler().HandleIoComplete(result);
            }
        }

        private IAsyncIoDevice m_pDevice;
    };
}
