/*
 * Defines the message payload the engine fires to the UI and the enums that identify the event;
 * Program subscribes with these ids and treats an MBT_OK message as a request to confirm.
 */
namespace calrivio.Common
{
    /// <summary>
    /// 交给界面显示的更新消息，作为FireExecute的上下文发出
    /// </summary>
    public struct SUpdateMessage
    {
        public EMMessageType Type;
        public string szMessage;
        public string szUrl;
        public bool bQuit;                          ///< 确认后关闭游戏
        public bool bLoc;                           ///< URL在本地取得
    }

    /// <summary>
    /// 消息的显示方式
    /// </summary>
    public enum EMMessageType
    {
        EMMessageType_Message,
        EMMessageType_ReStart,
        EMMessageType_MessageBox_ReStart,
        MBT_OK,
        MBT_YESNO,
        OK_CANCEL,
    }

    /// <summary>
    /// 更新消息事件的源类型（FireExecute的bSrcType）
    /// </summary>
    public enum UltNetUpdateEvent : byte
    {
        MessageUpdate = 26,
    }

    /// <summary>
    /// Byte-typed because it travels as FireExecute's bSrcType; Program subscribes to it under
    /// event id 1.
    /// </summary>
    public enum UpdateMessageType : byte
    {
        SHOW_CONFIRM_ERROR_MESSAGE = 27,
    }

    /// <summary>
    /// 更新消息事件的事件id（FireExecute的wEventID）
    /// </summary>
    public enum Net_Event_MsgId : ushort
    {
        Net_MsgID_Client_R = 1,
    }
}
