/*
 * Keeps up to MAX_COUNT connections in a dense array so that slots 0 to m_nCurPos-1 are always
 * occupied. NewConnection appends at m_nCurPos and stamps the connection with its slot as
 * ManagerID. DelConnection, which CConnection.Release calls, fills a freed slot with the last
 * connection. DispatchNetwork polls every occupied slot in order.
 */
namespace calrivio
{
    public class CConnectionManager : IConnectionManager
    {
        const byte MAX_COUNT = 2;	                        //允许注册的Connection个数
        byte m_nCurPos;                                     //下一个可用的位置索引
        CConnection[] m_Connections;                        //Connection的集合

        /// <summary>
        /// Private, so instances come only from the static Create.
        /// </summary>
        private CConnectionManager()
        {
            m_Connections = new CConnection[MAX_COUNT];
            m_nCurPos = 0;
        }



        #region IConnectionManager

        public IConnection NewConnection(IConnectionEventHandler eventHandler, bool bPack = true)
        {
            // Returns null once both slots are taken, or when no event handler is given.
            if (m_nCurPos >= MAX_COUNT)
            {
                TRACE.ErrorLn("NewConnection failed! m_nCurPos >= MAX_COUNT. m_nCurPos=" + m_nCurPos.ToString() + " MAX_COUNT=" + MAX_COUNT.ToString());
                return null;
            }

            if (eventHandler == null)
            {
                TRACE.ErrorLn("NewConnection failed! eventHandler == null");
                return null;
            }

            CConnection conn = new CConnection();
            if (!conn.Create(eventHandler, this, bPack))
            {
                return null;
            }

            conn.ManagerID = (sbyte)m_nCurPos;
            // The slot is stamped before the counter advances, so ManagerID always equals the
            // connection's index.
            m_Connections[m_nCurPos++] = conn;

            return conn;
        }

        public void DelConnection(byte nID)
        {
            if (nID >= MAX_COUNT)
            {
                TRACE.ErrorLn("CConnectionManager::DelConnection Invalid nID=" + nID.ToString() + ",MAX_COUNT=" + MAX_COUNT.ToString());
                return;
            }

            if (m_Connections[nID] == null)
            {
                TRACE.WarningLn("CConnectionManager::DelConnection m_Connections[nID] == null nID=" + nID.ToString());
                return;
            }


            if (nID == m_nCurPos - 1)
            {
                m_Connections[nID] = null;
            }
            else
            {
                // Swap-remove: with connections in slots 0 and 1, deleting 0 moves the second
                // connection into slot 0 and renumbers its ManagerID to 0, keeping the array free
                // of gaps.
                m_Connections[nID] = m_Connections[m_nCurPos - 1];
                m_Connections[nID].ManagerID = (sbyte)nID;
                m_Connections[m_nCurPos - 1] = null;
            }

            --m_nCurPos;
        }

        public void DispatchNetwork()
        {
            for (byte i = 0; i < m_nCurPos; i++)
            {
                if (m_Connections[i] != null)
                {
                    // The return value of Dispatch is ignored, so a disconnected connection stays
                    // registered until it is released.
                    m_Connections[i].Dispatch();
                }
            }
        }

        public static IConnectionManager Create()
        {
            return new CConnectionManager();
        }
        #endregion
    }
}
