namespace calrivio
{
    /// <summary>
    /// 定时器回调：CTimerManager.Dispatch到期时调用
    /// </summary>
    public interface ITimerHandler
    {
        void OnTimer(TimerInfo ti);
    }

    /// <summary>
    /// 定时器管理器，实现见CTimerManager
    /// </summary>
    public interface ITimerManager
    {
    }
}
