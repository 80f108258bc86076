/*
 * Event hub that keeps two separate TEventEngine instances, one for vote events and one for
 * execute events, and passes each call to one of them. Sinks subscribe and unsubscribe through
 * overloads chosen by sink type, so a vote sink is registered only with the vote center and an
 * execute sink only with the execute center. Create and Release do no work.
 */
using System;

namespace calrivio
{
    public class CEventEngine : IEventEngine
    {
        private TEventEngine m_voteCenter = null;
        private TEventEngine m_executeCenter = null;

        public CEventEngine()
        {
            // Each center gets a different callback object, OnVoteObject or OnExecuteObject, which
            // is all that tells the two engines apart here.
            m_voteCenter = new TEventEngine(new OnVoteObject());
            m_executeCenter = new TEventEngine(new OnExecuteObject());
        }

        public bool Create()
        {
            return true;
        }

        public void Release()
        {
        }

        public bool FireVote(UInt16 wEventID, Byte bSrcType, UInt32 dwSrcID, object pContext)
        {
            // Only the vote path reports a result back to the caller. FireExecute throws away
            // whatever the execute center returns.
            return m_voteCenter.Fire(wEventID, bSrcType, dwSrcID, pContext);
        }

        public void FireExecute(UInt16 wEventID, Byte bSrcType, UInt32 dwSrcID, object pContext)
        {
            m_executeCenter.Fire(wEventID, bSrcType, dwSrcID, pContext);
        }

        public bool Subscibe(IEventVoteSink pSink, UInt16 wEventID, Byte bSrcType, UInt32 dwSrcID, string pszDesc)
        {
            return m_voteCenter.Subscibe(pSink, wEventID, bSrcType, dwSrcID, pszDesc);
        }

        public bool Subscibe(IEventExecuteSink pSink, UInt16 wEventID, Byte bSrcType, UInt32 dwSrcID, string pszDesc)
        {
            return m_executeCenter.Subscibe(pSink, wEventID, bSrcType, dwSrcID, pszDesc);
        }

        public bool UnSubscibe(IEventVoteSink pSink, UInt16 wEventID, Byte bSrcType, UInt32 dwSrcID)
        {
            return m_voteCenter.UnSubscibe(pSink, wEventID, bSrcType, dwSrcID);
        }

        public bool UnSubscibe(IEventExecuteSink pSink, UInt16 wEventID, Byte bSrcType, UInt32 dwSrcID)
        {
            return m_executeCenter.UnSubscibe(pSink, wEventID, bSrcType, dwSrcID);
        }

        public void OutputSubscibeEventStatInfo()
        {
            TRACE.TraceLn("-------------- Begin stat subscribe information ----------------");

            // Vote statistics are printed with false and execute statistics with true, between the
            // banner lines.
            m_voteCenter.OutputSubscibeEventStatInfo(false);
            TRACE.TraceLn("       -------------------------------------------           ");
            m_executeCenter.OutputSubscibeEventStatInfo(true);

            TRACE.TraceLn("-------------- End stat subscribe information ----------------");
        }

        public void OutputAnalyseInfo()
        {
            m_voteCenter.OutputAnalyseInfo();
            m_executeCenter.OutputAnalyseInfo();
        }
    }
}
