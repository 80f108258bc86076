using System;
using System.Collections.Generic;

namespace calrivio.DownloadEngine
{
    /// <summary>
    /// An HTTP source of a task; its ID is the URL. It allows one pipe: CHTTPWebRequest sends no
    /// Range, so each GET brings the whole file and a second pipe would only fetch it again.
    /// </summary>
    public class CHttpResource : IDataResource
    {
        private IDispatchableTask m_Task;
        private string m_strUrl;
        private ushort m_wPort;
        private bool m_bAbandon;
        private List<IDataPipe> m_PipeList;

        public CHttpResource(IDispatchableTask task, string strUrl)
        {
            m_Task = task;
            m_strUrl = strUrl;
            m_wPort = (ushort)new Uri(strUrl).Port;
            m_bAbandon = false;
            m_PipeList = new List<IDataPipe>();
        }

        public string GetID()
        {
            return m_strUrl;
        }

        public ushort GetPort()
        {
            return m_wPort;
        }

        /// <summary>
        /// Nothing is held for the holder that lets go: the task closes the pipes itself when it
        /// stops, so leaving the connect queue or the resource manager frees nothing here.
        /// </summary>
        public void Release()
        {
        }

        /// <summary>
        /// The whole source is abandoned or not, whatever the pipe.
        /// </summary>
        public bool IsAbandon(uint pipeIndex)
        {
            return m_bAbandon;
        }

        public void Abandon(uint reason)
        {
            m_bAbandon = true;
        }

        public uint GetPipeCount()
        {
            return (uint)m_PipeList.Count;
        }

        public uint GetMaxPipeAllow()
        {
            return 1;
        }

        public IDataPipe CreatePipe()
        {
            if (GetPipeCount() >= GetMaxPipeAllow())
            {
                return null;
            }

            IDataPipe pipe = new CHttpPipe(m_Task, m_strUrl);
            m_PipeList.Add(pipe);
            return pipe;
        }

        public IDataPipe GetPipePtr(uint index)
        {
            if (index >= m_PipeList.Count)
            {
                return null;
            }

            return m_PipeList[(int)index];
        }

        public void DeletePipe(IDataPipe pipe)
        {
            m_PipeList.Remove(pipe);
        }
    }
}
