/*
 * Publish/subscribe contract for events addressed by event ID, source type and source ID. Vote
 * events reach IEventVoteSink subscribers and FireVote returns a bool, while execute events reach
 * IEventExecuteSink subscribers and FireExecute returns nothing. Subscibe and UnSubscibe each have
 * one overload per sink kind, so an object implementing both interfaces is registered for each
 * kind separately.
 */
using System;

namespace calrivio
{
    /// <summary>
    /// 事件引擎：投票事件（可否决）与执行事件的订阅、退订与发布
    /// </summary>
    public interface IEventEngine
    {
        bool Create();
        void Release();
        bool FireVote(UInt16 wEventID, Byte bSrcType, UInt32 dwSrcID, object pContext);
        void FireExecute(UInt16 wEventID, Byte bSrcType, UInt32 dwSrcID, object pContext);
        bool Subscibe(IEventVoteSink pSink, UInt16 wEventID, Byte bSrcType, UInt32 dwSrcID, string pszDesc);
        bool Subscibe(IEventExecuteSink pSink, UInt16 wEventID, Byte bSrcType, UInt32 dwSrcID, string pszDesc);
        bool UnSubscibe(IEventVoteSink pSink, UInt16 wEventID, Byte bSrcType, UInt32 dwSrcID);
        bool UnSubscibe(IEventExecuteSink pSink, UInt16 wEventID, Byte bSrcType, UInt32 dwSrcID);
        void OutputSubscibeEventStatInfo();
        void OutputAnalyseInfo();
    }

    /// <summary>
    /// 事件接收者的基接口
    /// </summary>
    public interface IEventSink
    {
    }

    /// <summary>
    /// 投票事件接收者：返回false否决事件，后面的订阅者不再收到
    /// </summary>
    public interface IEventVoteSink : IEventSink
    {
        bool OnVote(UInt16 wEventID, Byte bSrcType, UInt32 dwSrcID, object pContext);
    }

    /// <summary>
    /// 执行事件接收者
    /// </summary>
    public interface IEventExecuteSink : IEventSink
    {
        void OnExecute(UInt16 wEventID, Byte bSrcType, UInt32 dwSrcID, object pContext);
    }
}
