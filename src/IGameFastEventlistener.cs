/*
 * Callback for fast events carrying an ID, a context object and three numbers.
 */
namespace calrivio
{
    /// <summary>
    /// 快速事件监听者（UI或Lua），由GameFastEvent.Set设置
    /// </summary>
    public interface IGameFastEventlistener
    {
        void OnFastEvent(uint dwEventID, object pContext, uint dwNum1, uint dwNum2, uint dwNum3);
    }
}
