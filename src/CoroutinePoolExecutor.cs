/*
 * Runs an IRunnable by starting its OnExcute enumerator on the shared CoroutineManager.
 */
namespace calrivio
{
    /// <summary>
    /// 协程池：操作在CoroutineManager上执行
    /// </summary>
    public class CoroutinePoolExecutor
    {
        public void ExcuteOperation(IRunnable operation)
        {
            CoroutineManager.Instance.Start(operation.OnExcute());
        }
    }
}
