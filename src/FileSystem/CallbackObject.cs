namespace calrivio.FileSystem
{
    public interface IRunning
    {
        void Run();
    }

    /// <summary>
    /// 主线程回调: CallbackDispatcher 先 Run 再 Release
    /// </summary>
    public interface CallbackObject : IRunning
    {
        void Release();
    }

    /// <summary>
    /// 每次 DispatchCallback 都调用的工作者; HandleCallback 返回 false 表示还有活没做完
    /// </summary>
    public interface ICallbackWorker
    {
        int GetHandlePriority();
        bool HandleCallback(uint size, uint priority);
    }
}
