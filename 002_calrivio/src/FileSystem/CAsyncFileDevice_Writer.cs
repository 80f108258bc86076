using System;

using calrivio.Common;

namespace calrivio.FileSystem
{
    public class CAsyncFileDevice_Writer : IAsyncIoOperation_Writer
    {
        public CAsyncFileDevice_Writer(IAsyncIoDevice device)
        {
            m_pDevice = device;
        }

        /// 都是单缓存
        public bool Write(byte[] data, int nLen, IAsyncIoHandler handler)
        {
            // Creating the result also queues it on the device and wakes the reactor.
            CAsyncFileResult result = (CAsyncFileResult)m_pDevice.CreateAsyncIoResult(EMAsyncIoType.ASYN_IO_WRITE, handler);
            result.PrepareBuffer(nLen);

            CAsyncIoBuffer buff = result.GetBufferList()[0];

            // The caller's data is copied, so the caller may reuse its array as soon as Write
            // returns.
            Buffer.BlockCopy(data, 0, buff.buf, 0, nLen); //拷贝到异步写出缓冲

            result.SetOffsetBytes(((CAsyncFileDevice)m_pDevice).GetCurPos());

            IAsyncResult r = ((System.IO.FileStream)m_pDevice.GetHandle()).BeginWrite(buff.buf, 0, result.GetBufferList()[0].len, AsyncWriteCallback, result);
            return true;
        }

        public void AsyncWriteCallback(IAsyncResult ar)
        {
            CAsyncFileResult result = (CAsyncFileResult)ar.AsyncState;

            if (!ar.IsCompleted)
            {
                Help_Update.WarningLn("write data failed! error ");

                ((System.IO.FileStream)m_pDevice.GetHandle()).EndWrite(ar);

                ((System.IO.FileStream)m_pDevice.GetHandle()).Close();

                result.GetHandler().HandleIoComplete(result);
            }
            else
            {
                ((System.IO.FileStream)m_pDevice.GetHandle()).EndWrite(ar);
                result.GetHandler().HandleIoComplete(result);
            }

        }

        private IAsyncIoDevice m_pDevice;
    };

}
