/*
 * Writes a caller's bytes to the device's file asynchronously. Write copies them into a new result
 * whose file offset is the device's current position, then starts a positional write.
 * AsyncWriteCallback records the outcome and passes the result on to its handler.
 */
using System;
using System.IO;
using System.Threading.Tasks;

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
        public bool Write(byte[] data, int nLen, IAsyncIoHandler handler, object userdata = null)
        {
            CAsyncFileResult result = (CAsyncFileResult)m_pDevice.CreateAsyncIoResult(EMAsyncIoType.ASYN_IO_WRITE, handler);
            result.PrepareBuffer(nLen);

            CAsyncIoBuffer buff = result.GetBufferList()[0];

            // The caller's data is copied, so the caller may reuse its array as soon as Write
            // returns.
            Buffer.BlockCopy(data, 0, buff.buf, 0, nLen); //拷贝到异步写出缓冲

            // The offset comes from the position set by SeekTo, so the device position must be set
            // before each call.
            result.SetOffsetBytes(((CAsyncFileDevice)m_pDevice).GetCurPos());
            result.SetUserData(userdata);

            // Written at the result's file offset; the FileStream's own position is not used.
            TaskToAsyncResult.Begin(RandomAccess.WriteAsync(((FileStream)m_pDevice.GetHandle()).SafeFileHandle,
                new ReadOnlyMemory<byte>(buff.buf, 0, buff.len), (long)result.GetOffsetBytes()).AsTask(), AsyncWriteCallback, result);
            return true;
        }

        public void AsyncWriteCallback(IAsyncResult ar)
        {
            CAsyncFileResult result = (CAsyncFileResult)ar.AsyncState;

            try
            {
                TaskToAsyncResult.End(ar);
                // The write task reports no byte count, so a completed write is counted as the
                // whole buffer length.
                result.SetTransferredBytes(result.GetBufferList()[0].len);
            }
            catch (Exception e)
            {
                Help_Update.WarningLn("write data failed! error " + e.Message);
                result.SetErrorCode(ERROR_WRITE_FAULT);
            }

            // The handler is called on success and failure alike, straight from the completion
            // callback rather than through the reactor.
            result.GetHandler().HandleIoComplete(result);

        }

        private const UInt32 ERROR_WRITE_FAULT = 29;

        private IAsyncIoDevice m_pDevice;
    };

}
