/*
 * Declares one stage of the update flow and the flags that can be set on it, such as the one for
 * confirming the check.
 */
namespace calrivio.Common
{
    /// <summary>
    /// 更新流程的一个阶段。引擎每次取出一个运行，阶段完成后调用NextFlow放行下一个
    /// </summary>
    public interface IUpdateFlow
    {
        bool CanExit();
        bool Run();
        void Release();
        void SetFlag(EMUpdateFlowFlag flag, bool bState);
        bool GetFlag(EMUpdateFlowFlag flag);
    }

    public enum EMUpdateFlowFlag
    {
        CheckConfirm,                               ///< 取得版本后是否继续检查并确认更新
        EM_FLOW_TIMEOUT,                            ///< 确认等待结束
    }
}
