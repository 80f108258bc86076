/*
 * Task that runs as an enumerator and may allow cancellation.
 */
namespace calrivio
{
    /// <summary>
    /// 可在协程池中执行的操作
    /// </summary>
    public interface IRunnable
    {
        System.Collections.IEnumerator OnExcute();
        void OnCanceled();
        bool CanCancel();
    }
}
