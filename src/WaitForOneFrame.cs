namespace calrivio
{
    /// <summary>
    /// 协程中yield它表示等到下一帧再继续
    /// </summary>
    public class WaitForOneFrame
    {
    }
}
