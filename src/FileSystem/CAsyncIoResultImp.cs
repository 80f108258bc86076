/*
 * Holds the state of one asynchronous IO request: its handler, device, buffer list, transferred
 * bytes, error code and operation type. Each result allocates MAX_ASYN_IO_BUFF_COUNT empty buffer
 * slots up front, and PrepareBuffer or SetBuffer decide how many are in use. GetBufferList returns
 * null when none are in use. Through their setters, the handler and the device are each set only
 * once, and a reference is taken on the first set. Release clears the buffers and gives back the
 * device reference, and an error code of zero counts as success.
 */
using System;

namespace calrivio.FileSystem
{
    public class CAsyncIoResultImp : IAsyncIoResult
    {
        public CAsyncIoResultImp()
        {
            m_pHandler = null;
            m_pDevice = null;

            // Every slot holds a buffer object from the start, so PrepareBuffer can assign slot
            // 0's array directly.
            m_BuffList = new CAsyncIoBuffer[AsynIoFrame.MAX_ASYN_IO_BUFF_COUNT];
            for (int i = 0; i < AsynIoFrame.MAX_ASYN_IO_BUFF_COUNT; ++i)
            {
                m_BuffList[i] = new CAsyncIoBuffer();
            }

            m_dwBuffCount = 0;
            m_dwTransferredBytes = 0;
            m_dwErrorCode = 0;

            m_Type = EMAsyncIoType.ASYN_IO_UNKOWN;
            m_bSimulation = false;
        }

        public CAsyncIoResultImp(EMAsyncIoType opType, IAsyncIoHandler handler)
        {
            m_pHandler = handler;

            m_pDevice = null;

            m_BuffList = new CAsyncIoBuffer[AsynIoFrame.MAX_ASYN_IO_BUFF_COUNT];
            for (int i = 0; i < AsynIoFrame.MAX_ASYN_IO_BUFF_COUNT; ++i)
            {
                m_BuffList[i] = new CAsyncIoBuffer();
            }

            m_dwBuffCount = 0;
            m_dwTransferredBytes = 0;
            m_dwErrorCode = 0;

            m_Type = opType;
            m_bSimulation = false;
        }

        ///IAsyncIoResult
        public void SetHandler(IAsyncIoHandler handler)
        {
            // A handler that is already set is kept and a second call is ignored, so the AddRef
            // below runs at most once per result.
            if (m_pHandler != null)
            {
                return;
            }

            m_pHandler = handler;
            if (m_pHandler != null)
            {
                m_pHandler.AddRef();
            }
        }
        public IAsyncIoHandler GetHandler()
        {
            return m_pHandler;
        }


        ///IAsyncIoOperation
        //缓存分配
        public void PrepareBuffer(int len)
        {
            // Arrays from an earlier preparation are dropped first, so a reused result does not
            // carry old data.
            for (int i = 0; i < m_dwBuffCount; ++i)
            {
                m_BuffList[i].buf = null;
            }

            if (len == 0)
            {
                m_dwBuffCount = 0;
                return;
            }

            // Worked case: PrepareBuffer(4096) leaves slot 0 with a 4096-byte array and len 4096,
            // and a count of 1.
            m_dwBuffCount = 1;

            m_BuffList[0].buf = new byte[len];
            m_BuffList[0].len = len;
        }

        public void SetBuffer(CAsyncIoBuffer[] pBuffList, int dwBuffCount)
        {
            // A count larger than the slot capacity is ignored entirely and leaves the current
            // buffers in place.
            if (dwBuffCount > AsynIoFrame.MAX_ASYN_IO_BUFF_COUNT)
            {
                return;
            }
            for (int i = 0; i < dwBuffCount; ++i)
            {
                // The slots take the caller's buffer objects by reference, so later changes made
                // by either side are shared.
                m_BuffList[i] = pBuffList[i];
            }

            m_dwBuffCount = dwBuffCount;
            return;
        }

        public CAsyncIoBuffer[] GetBufferList()
        {
            if (m_dwBuffCount == 0)
            {
                return null;
            }

            return m_BuffList;
        }

        public int GetBufferCount()
        {
            return m_dwBuffCount;
        }

        public int GetTransferredBytes()
        {
            return m_dwTransferredBytes;
        }

        public void SetTransferredBytes(int bytes)
        {
            m_dwTransferredBytes = bytes;
        }

        ///错误码
        public bool Success()
        {
            return m_dwErrorCode == 0;
        }

        public UInt32 GetErrorCode()
        {
            return m_dwErrorCode;
        }

        public void SetErrorCode(UInt32 err)
        {
            m_dwErrorCode = err;
        }

        //本次异步服务IO设备
        public IAsyncIoDevice GetAsyncDevice()
        {
            return m_pDevice;
        }

        public void SetAsyncDevice(IAsyncIoDevice device)
        {
            // As in SetHandler, the first device wins, so the device's reference count rises at
            // most once per result here.
            if (m_pDevice != null)
            {
                return;
            }

            m_pDevice = device;
            if (m_pDevice != null)
            {
                m_pDevice.AddRef();
            }
        }

        public EMAsyncIoType GetType()
        {
            return m_Type;
        }

        public void SetType(EMAsyncIoType op_type)
        {
            m_Type = op_type;
        }

        public virtual void Release()
        {
            for (int i = 0; i < m_dwBuffCount; ++i)
            {
                m_BuffList[i].buf = null;
            }
            m_BuffList = null;

            // The device count taken in SetAsyncDevice is given back here.
            if (m_pDevice != null)
            {
                m_pDevice.ReleaseRef();
            }
        }

        #region 数据成员

        private IAsyncIoHandler m_pHandler;
        private IAsyncIoDevice m_pDevice;

        private CAsyncIoBuffer[] m_BuffList;
        private int m_dwBuffCount;

        private int m_dwTransferredBytes;
        private UInt32 m_dwErrorCode;
        private EMAsyncIoType m_Type;
        private bool m_bSimulation;

        #endregion
    }
}
