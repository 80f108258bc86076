/*
 * Wraps one asynchronous file device behind open, read, write and release calls, and turns device
 * completions into callbacks queued on CallbackDispatcher. Read prepares a result with one buffer
 * of the requested size and its file offset, then hands it to the device reader. HandleIoComplete
 * reissues short reads at the advanced offset until the buffer is full. It then queues a read,
 * read-error or write callback and releases the result. No callback is queued until Open has
 * succeeded and set the handler.
 */
using System;
using System.Threading;

using calrivio.Common;

namespace calrivio.FileSystem
{
    //异步IO
    public class CAsyncFileWrapper : IAsyncFile, IAsyncIoHandler
    {
        public CAsyncFileWrapper()
        {
            // The count rises each time a short read is reissued, and Release gives one back.
            m_dwRef = 0;

            m_pDevice = null;
            m_pHandler = null;
            m_szName = null;
        }

        public IAsyncFileHandler GetEventHandler()
        {
            return this.m_pHandler;
        }

        public bool Open(string path, EMOpenMode mode, IAsyncFileHandler handler)
        {
            m_pDevice = new CAsyncFileDevice();

            // If the device cannot open the file, the wrapper is left without a device, so Size
            // returns 0 and Read and Write return false.
            if (!m_pDevice.Create(path, mode))
            {
                m_pDevice = null;
                return false;
            }

            // The handler is set only after a successful open. Until then, HandleIoComplete
            // releases every result without queuing a callback.
            this.m_pHandler = handler;

            this.m_szName = path;

            return true;
        }

        public string GetName()
        {
            return m_szName;
        }

        public UInt64 Size()
        {
            if (this.m_pDevice == null)
            {
                return 0;
            }
            return m_pDevice.GetSize();
        }

        public bool Read(UInt64 pos, Int32 expect_bytes, object userdata = null)
        {
            if (this.m_pDevice == null)
            {
                return false;
            }

            // The device position follows the request; the read itself starts at the result's
            // offset.
            m_pDevice.SeekTo(pos);

            CAsyncFileResult result = (CAsyncFileResult)m_pDevice.CreateAsyncIoResult(EMAsyncIoType.ASYN_IO_READ, this);
            if (result == null)
            {
                return false;
            }

            // A single buffer of exactly expect_bytes is filled; a count of zero leaves no buffer
            // list, so that read completes at once with no data.
            result.PrepareBuffer(expect_bytes);
            result.SetOffsetBytes(pos);
            result.SetUserData(userdata);

            // Worked case: with expect_bytes 0 no buffer is prepared, and the result completes
            // here on the calling thread. Because it carries no error, a read callback with an
            // empty array of length 0 is queued.
            if (expect_bytes == 0)
            {
                HandleIoComplete(result);
                return true;
            }

            // The return value is the reader's. The data arrives later through HandleIoComplete.
            return m_pDevice.GetReader().Read(result, this);
        }

        public bool Write(UInt64 pos, byte[] data, int len, object userdata = null)
        {
            if (this.m_pDevice == null)
            {
                return false;
            }

            m_pDevice.SeekTo(pos);

            // pos reaches the writer only through the device position set just above, because the
            // call does not pass it.
            return m_pDevice.GetWriter().Write(data, len, this, userdata);
        }

        public void Release()
        {
            if (m_pDevice != null)
            {
                // This gives back the wrapper's hold on the device. The device closes its file
                // once no pending result still holds a reference.
                m_pDevice.ReleaseRef(false);
                m_pDevice = null;
            }

            this.m_pHandler = null;

            ReleaseRef();
        }

        #region IAsyncIoHandler interface

        /// 在设备的线程做异步等待。
        /// 在当前线程做异步完成后的事件分发。
        /// MainThread 回调到调用者
        public void HandleIoComplete(IAsyncIoResult pResult)
        {
            CAsyncFileResult result = (CAsyncFileResult)pResult;

            IAsyncIoDevice pDevice = result.GetAsyncDevice();
            // With no device or no handler, the result is dropped with no callback, which is how
            // completions that arrive after Release end.
            if (pDevice == null || m_pHandler == null)
            {
                pResult.Release();
                return;
            }

            if (result.Success())
            {
                switch (result.GetType())
                {
                    case EMAsyncIoType.ASYN_IO_READ:
                        {
                            CAsyncIoBuffer[] buflist = result.GetBufferList();
                            // A read of zero bytes has no buffer list and hands over an empty array.
                            byte[] buf = buflist == null ? new byte[0] : buflist[0].buf;
                            Int32 bytes = result.GetTransferredBytes();
                            UInt64 offset = result.GetOffsetBytes();
                            object userdata = result.GetUserData();

                            Int32 continue_read_offset = result.GetContinueReadOffset();
                            // Worked case: a read into a 100-byte buffer at offset 0 returns 60
                            // bytes. Since 60 < 100 - 0, the continue offset becomes 60 and the
                            // file offset 60, and the read is reissued for the remaining 40 bytes
                            // without releasing the result.
                            if (bytes < buf.Length - continue_read_offset)
                            {
                                //继续服务
                                result.SetContinueReadOffset(continue_read_offset + bytes);

                                result.SetOffsetBytes(offset + (UInt64)bytes);
                                m_pDevice.GetReader().Read(result, this);
                                AddRef();
                                return;
                            }

                            // Detaching the buffer list before Release stops Release from clearing
                            // buf, which the callback still hands over.
                            result.SetBuffer(null, 0);

                            // Subtracting the continue offset restores the file position of the
                            // first byte. In the 100-byte case, the final pass has offset 60 and
                            // continue offset 60, so the callback reports offset 0 and all 100
                            // bytes.
                            Singleton<CallbackDispatcher>.Instance.RequestCallback(
                                new Callback_Read(this,
                                    offset - (UInt64)continue_read_offset, buf, buf.Length, userdata));
                        }
                        break;

                    case EMAsyncIoType.ASYN_IO_WRITE:
                        {
                            UInt32 err = result.GetErrorCode();
                            UInt64 pos = result.GetOffsetBytes();
                            Int32 written = result.GetTransferredBytes();
                            object userdata = result.GetUserData();

                            Singleton<CallbackDispatcher>.Instance.RequestCallback(
                                new Callback_Write(this, err, pos, written, userdata));
                        }
                        break;
                }

            }
            else
            {
                switch (result.GetType())
                {
                    case EMAsyncIoType.ASYN_IO_READ:
                        {
                            UInt32 err = result.GetErrorCode();
                            UInt64 pos = result.GetOffsetBytes();
                            Int32 transferred = result.GetTransferredBytes();
                            object userdata = result.GetUserData();

                            // A failed read reports the offset and byte count of its last attempt
                            // only, not of the whole buffer.
                            Singleton<CallbackDispatcher>.Instance.RequestCallback(
                                new Callback_Read_Error(this, err, pos, transferred, userdata));
                        }
                        break;

                    case EMAsyncIoType.ASYN_IO_WRITE:
                        {
                            UInt32 err = result.GetErrorCode();
                            UInt64 pos = result.GetOffsetBytes();
                            Int32 written = result.GetTransferredBytes();
                            object userdata = result.GetUserData();

                            Singleton<CallbackDispatcher>.Instance.RequestCallback(
                                new Callback_Write(this, err, pos, written, userdata));
                        }
                        break;
                }
            }

            // Every finished result, success or failure, ends here. Only a reissued read returns
            // early and keeps its result alive.
            pResult.Release();
        }

        #endregion

        //释放小IO
        public void ReleaseRef()
        {
            Interlocked.Decrement(ref m_dwRef);
        }

        //增加小IO
        public void AddRef()
        {
            Interlocked.Increment(ref m_dwRef);
        }

        private volatile int m_dwRef;
        private CAsyncFileDevice m_pDevice;
        private IAsyncFileHandler m_pHandler;
        private string m_szName;
    };
}
